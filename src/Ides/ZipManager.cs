using System.IO;
using System.IO.Compression;

namespace FatcaNilReporter.Ides
{
    /// <summary>ZIP helper for the signed payload.</summary>
    public static class ZipManager
    {
        /// <summary>
        /// Writes <paramref name="zipPath"/> holding <paramref name="file"/> as its one entry, named
        /// after the file; an existing file at that path is replaced.
        /// </summary>
        public static void CreateArchive(string file, string zipPath)
        {
            using var archive = new ZipArchive(File.Create(zipPath), ZipArchiveMode.Create);
            archive.CreateEntryFromFile(file, Path.GetFileName(file), CompressionLevel.Optimal);
        }
    }
}
