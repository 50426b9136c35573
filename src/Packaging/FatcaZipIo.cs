using System;
using System.IO;
using System.IO.Compression;

namespace FatcaNilReporter.Packaging
{
    /// <summary>
    /// Build/rename helpers for the IDES zip archives (flat entries such as
    /// <c>&lt;giin&gt;_Key</c>, <c>&lt;giin&gt;_Payload</c>, <c>&lt;giin&gt;_Metadata.xml</c>).
    /// </summary>
    internal static class FatcaZipIo
    {
        /// <summary>Creates <paramref name="outputZipPath"/> containing the given files as flat entries (entry name = file name).</summary>
        public static void CreateZipFromFiles(string[] absoluteInputFiles, string outputZipPath)
        {
            // Null or empty input throws before the output file is opened, so an existing file at
            // the output path is left untouched.
            if (absoluteInputFiles == null || absoluteInputFiles.Length == 0)
                throw new ArgumentException("inFiles cannot be empty", nameof(absoluteInputFiles));

            // FileMode.Create truncates any existing file, including the empty placeholder
            // reserved by GetPkgFileName.
            using (FileStream fs = new FileStream(outputZipPath, FileMode.Create, FileAccess.Write, FileShare.None))
            using (ZipArchive archive = new ZipArchive(fs, ZipArchiveMode.Create))
            {
                foreach (string f in absoluteInputFiles)
                {
                    // A missing file throws after earlier entries were already written, leaving a
                    // partial archive at outputZipPath.
                    if (f == null || !File.Exists(f))
                        throw new FileNotFoundException("Missing file for zip", f);

                    // Entries are flat: any folder part of the input path is dropped.
                    string entryName = Path.GetFileName(f);
                    ZipArchiveEntry entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
                    using (Stream dst = entry.Open())
                    using (Stream src = File.OpenRead(f))
                        src.CopyTo(dst, 81920);
                }
            }
        }

        /// <summary>
        /// Renames zip entries <paramref name="oldEntryNames"/> → <paramref name="newEntryNames"/>
        /// by rewriting the archive.
        /// </summary>
        public static void RenameZipEntries(string zipFilePath, string[] oldEntryNames, string[] newEntryNames)
        {
            if (oldEntryNames.Length != newEntryNames.Length)
                throw new ArgumentException("old/new entry name arrays have different lengths");

            // The temp file sits in the same folder as the zip, so the final File.Move stays on
            // one volume.
            string tempPath = Path.Combine(Path.GetDirectoryName(zipFilePath) ?? ".", Path.GetRandomFileName() + ".zip.tmp");

            try
            {
                using (FileStream inFs = File.OpenRead(zipFilePath))
                using (ZipArchive inArchive = new ZipArchive(inFs, ZipArchiveMode.Read))
                using (FileStream outFs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                using (ZipArchive outArchive = new ZipArchive(outFs, ZipArchiveMode.Create))
                {
                    foreach (ZipArchiveEntry e in inArchive.Entries)
                    {
                        // Name is only the file-name part, so every entry written back is flat,
                        // whether renamed or not. Matching ignores case, and the first matching
                        // old name wins.
                        string currentName = e.Name;
                        string targetName = currentName;
                        for (int i = 0; i < oldEntryNames.Length; i++)
                        {
                            if (string.Equals(oldEntryNames[i], currentName, StringComparison.OrdinalIgnoreCase))
                            {
                                targetName = newEntryNames[i];
                                break;
                            }
                        }

                        // Directory entries have empty Name; skip them (we only write flat file entries).
                        if (string.IsNullOrEmpty(e.Name)) continue;

                        ZipArchiveEntry newEntry = outArchive.CreateEntry(targetName, CompressionLevel.Optimal);
                        using (Stream src = e.Open())
                        using (Stream dst = newEntry.Open())
                            src.CopyTo(dst);
                    }
                }

                // On .NET Framework, File.Move fails if the target exists, so the original is
                // deleted first.
                File.Delete(zipFilePath);
                File.Move(tempPath, zipFilePath);
            }
            catch
            {
                // If the failure happens before the delete, the original zip is untouched and only
                // the temp file is removed. After the delete, the temp file is the only copy and stays.
                if (File.Exists(tempPath) && File.Exists(zipFilePath))
                {
                    try { File.Delete(tempPath); } catch { /* cleanup */ }
                }
                throw;
            }
        }
    }
}
