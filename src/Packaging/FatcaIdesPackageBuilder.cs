using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using FatcaNilReporter.Crypto;
using FatcaNilReporter.Domain;
using FatcaNilReporter.Ides;

namespace FatcaNilReporter.Packaging
{
    /// <summary>
    /// Builds the IDES **submission package** (<c>*.zip</c>) as the final artifact:
    /// <para>
    /// <b>Unsigned XML → Signature → Zip inner → Encrypt (AES+RSA) → Build IDES outer zip (metadata, key, <c>Payload</c>)</b>
    /// </para>
    /// Entry names:
    /// <list type="bullet">
    ///   <item><description><c>&lt;giin&gt;_Payload_inner.zip</c> → <c>&lt;giin&gt;_Payload.xml</c> (signed XML zipped inside)</description></item>
    ///   <item><description>AES + RSA(receiver) → <c>&lt;giin&gt;_Payload</c> and <c>&lt;receiverGiin&gt;_Key</c>.</description></item>
    ///   <item><description>Outer <c>*.zip</c> = <c>&lt;receiverGiin&gt;_Key</c>, <c>&lt;giin&gt;_Payload</c>, <c>&lt;giin&gt;_Metadata.xml</c></description></item>
    /// </list>
    /// <para>
    /// The signer identity is sourced from the reporting row
    /// (<see cref="FfiSigningCredentials.CreatePfxLeaseForSigning"/>).
    /// </para>
    /// </summary>
    public sealed class FatcaIdesPackageBuilder
    {
        private const string FileFormatXml = "XML";
        private const string BinaryNone = "NONE";

        /// <summary>
        /// Signs the unsigned Payload, zips it, encrypts it (AES+RSA) and assembles the final
        /// IDES submission package.
        /// </summary>
        /// <param name="unsignedXmlPayloadPath">The unsigned <c>&lt;giin&gt;_Payload_unsigned.xml</c>.</param>
        /// <param name="workDirectory">Directory for the intermediate <c>*_Payload.xml</c>, <c>*_Payload_inner.zip</c>, <c>*_Key</c>/<c>*_Payload</c>/<c>*_Metadata.xml</c> files.</param>
        /// <param name="row">Row whose signer columns resolve the signer certificate; GIIN is used for file naming.</param>
        /// <param name="taxyear">Tax year for <c>TaxYear</c> in the IDES metadata.</param>
        /// <param name="fileRevisionInd"><see langword="true"/> for a resend/correction.</param>
        /// <param name="finalIdesZipPath">
        /// Optional exact path for the final IDES package ZIP; it must be inside <paramref name="workDirectory"/>.
        /// If <see langword="null"/>, a unique name <c>YYYYMMDD'T'HHmmssfff'Z'_&lt;giin&gt;.zip</c> is created under <paramref name="workDirectory"/>.
        /// </param>
        /// <returns>Full path to the created IDES package <c>*.zip</c>.</returns>
        public static string BuildFromUnsignedXmlAndPack(
            string unsignedXmlPayloadPath,
            string workDirectory,
            FatcaReportingRow row,
            int taxyear,
            bool fileRevisionInd,
            string finalIdesZipPath = null)
        {
            if (string.IsNullOrWhiteSpace(unsignedXmlPayloadPath) || !File.Exists(unsignedXmlPayloadPath))
                throw new FileNotFoundException("Unsigned Payload not found", unsignedXmlPayloadPath);

            if (string.IsNullOrWhiteSpace(workDirectory))
                throw new ArgumentException("workDirectory cannot be empty", nameof(workDirectory));

            if (row == null)
                throw new ArgumentNullException(nameof(row));

            // Throws if Giin is null. The trimmed value names the Payload, inner zip and Metadata
            // files, and it is FATCAEntitySenderId.
            string senderGiin = row.Giin.Trim();

            // Ends with exactly one separator. For example, both "C:\jobs" and "C:\jobs\\" become
            // "C:\jobs\".
            string workDirN = workDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

            // Ensure the intermediate directory exists before leasing the signer credentials.
            Directory.CreateDirectory(workDirN);

            // The lease is disposed when this block exits, whether by return or exception. PfxPath
            // and Password are used only inside it.
            using (FfiSigningCredentials.PfxLease signerCredentials = FfiSigningCredentials.CreatePfxLeaseForSigning(row))
            {
                // The receiver id fills FATCAEntityReceiverId and names the _Key file and entry.
                string receiverGiin = row.FatcaEntityReceiverId.Trim();

                // ----- Sign (signatureType="Enveloping") and zip the Payload inside the package -----
                byte[] payloadBytes = File.ReadAllBytes(unsignedXmlPayloadPath);

                byte[] signedBytes = XmlManager.Sign(
                    XmlSignatureType.Enveloping,
                    payloadBytes,
                    signerCredentials.PfxPath,
                    signerCredentials.Password,
                    workDirN,
                    true);

                // The signed XML gets the final entry name so the inner zip entry matches it.
                string signedXmlPath = Path.Combine(workDirN, senderGiin + "_Payload.xml");
                File.WriteAllBytes(signedXmlPath, signedBytes);

                string innerZip = Path.Combine(workDirN, senderGiin + "_Payload_inner.zip");
                ZipManager.CreateArchive(signedXmlPath, innerZip);

                // Normalize inner entry name to <giin>_Payload.xml inside the inner zip.
                string innerEntry = Path.GetFileName(signedXmlPath);
                // The rewrite matches on the file-name part, ignoring case, and drops any folder
                // part of every entry. The inner zip therefore ends up holding the flat entry
                // <giin>_Payload.xml.
                FatcaZipIo.RenameZipEntries(innerZip, new[] { innerEntry }, new[] { senderGiin + "_Payload.xml" });

                // Once zipped, the signed XML is no longer needed. A failed delete is ignored so
                // it cannot abort packaging, but the file may then remain in the work folder.
                try { File.Delete(signedXmlPath); } catch { /* ignore */ }

                // ----- Encrypt (AES + RSA) + build outer IDES zip -----
                string pkgFile;
                if (!string.IsNullOrWhiteSpace(finalIdesZipPath))
                {
                    // The caller's path must sit directly in workDirectory, not in a subfolder.
                    // Full paths are compared, ignoring case. For example, work "C:\jobs" accepts
                    // "C:\jobs\a.zip" but rejects "C:\jobs\out\a.zip".
                    pkgFile = Path.GetFullPath(finalIdesZipPath);
                    string workFull = Path.GetFullPath(workDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                    string dir = Path.GetFullPath(Path.GetDirectoryName(pkgFile) ?? "");
                    if (!string.Equals(dir, workFull, StringComparison.OrdinalIgnoreCase))
                        throw new ArgumentException("finalIdesZipPath must live in workDirectory.", nameof(finalIdesZipPath));
                }
                else
                {
                    // This creates an empty placeholder that reserves the name. CreateZipFromFiles
                    // later overwrites it in place.
                    pkgFile = GetPkgFileName(workDirN, senderGiin);
                }

                // SenderFileId is the package file name including ".zip". Renaming the package
                // after this point makes it differ from the metadata.
                string senderFileId = Path.GetFileName(pkgFile);
                string metaPath = Path.Combine(workDirN, senderGiin + "_Metadata.xml");
                FatcaMetadataWriter.WriteSenderFileMetadata(
                    metaPath,
                    senderGiin,
                    receiverGiin,
                    string.IsNullOrWhiteSpace(row.FatcaEntCommunicationTypeCd) ? "RPT" : row.FatcaEntCommunicationTypeCd.Trim(),
                    senderFileId,
                    FileFormatXml,
                    BinaryNone,
                    taxyear,
                    fileRevisionInd);

                // Receiver certificate = the certificate carrying the IRS public key used
                // to RSA-wrap the AES session key (consumed by the *_Key entry).
                string certPath = row.IrsCertificatePath.Trim();
                // Checked after trimming, so a whitespace-only cell counts as missing.
                if (string.IsNullOrEmpty(certPath) || !File.Exists(certPath))
                    throw new FileNotFoundException("irs_certificate_path in Excel is invalid or missing", certPath);

                X509Certificate2 receiverCert = new X509Certificate2(certPath);

                string resFile = Path.Combine(workDirN, senderGiin + "_Payload");
                string resKey = Path.Combine(workDirN, receiverGiin + "_Key");

                // This writes the encrypted inner zip to resFile and the wrapped AES key to
                // resKey. Both must exist before the outer zip is built.
                FatcaIdesEncryptor.EncryptZipWithRandomAesAndRsaKeyFile(innerZip, resFile, resKey, receiverCert);

                // The plain inner zip is deleted once encrypted. A failed delete is ignored.
                try { File.Delete(innerZip); } catch { /* ignore */ }

                // Entries are added in this order: key, payload, metadata.
                FatcaZipIo.CreateZipFromFiles(new[] { resKey, resFile, metaPath }, pkgFile);

                string keyEntry = Path.GetFileName(resKey);
                string payloadEntry = Path.GetFileName(resFile);
                string metaEntry = Path.GetFileName(metaPath);
                // Matching ignores case, so the outer entries end up with exactly these names and
                // casings.
                FatcaZipIo.RenameZipEntries(pkgFile, new[] { keyEntry, payloadEntry, metaEntry },
                                            new[] { receiverGiin + "_Key", senderGiin + "_Payload", senderGiin + "_Metadata.xml" });

                // The _Key, _Payload and _Metadata.xml files are not deleted here and stay in the
                // work folder next to the package.
                return pkgFile;
            }
        }

        /// <summary>
        /// Unique package file name: <c>&lt;UTC timestamp&gt;_&lt;senderGIIN&gt;.zip</c>.
        /// </summary>
        public static string GetPkgFileName(string folder, string senderGiin)
        {
            if (!folder.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                folder = folder + Path.DirectorySeparatorChar;

            // Up to 10 tries, 100 ms apart, so about one second in all. The timestamp has
            // millisecond resolution, so a retry nearly always yields a new name.
            for (int attempt = 0; attempt < 10; attempt++)
            {
                // UTC in the form: 8 date digits, 'T', 9 time digits including milliseconds, then
                // 'Z'.
                string ts = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmssfff'Z'", CultureInfo.InvariantCulture);
                string name = ts + "_" + senderGiin + ".zip";
                string candidate = Path.Combine(folder, name);
                if (!File.Exists(candidate))
                {
                    File.WriteAllBytes(candidate, Array.Empty<byte>());
                    return candidate;
                }
                Thread.Sleep(100);
            }

            // Reached only when every candidate name in the loop already existed.
            throw new IOException("Could not generate a unique package file name");
        }
    }
}
