/*
 * Unpacks an IDES reply package in stages. It extracts the outer ZIP into a work directory and
 * RSA-decrypts the *_Key file with the FFI private key into a 32-byte AES key and a 16-byte IV. It
 * then decrypts the payload file with AES-CBC, trying several byte layouts, and saves the
 * plaintext as payload_decrypted.zip. That inner ZIP is extracted into an xml subfolder, where one
 * notification XML is chosen and, unless skipped, its signature is checked by
 * XmlManager.CheckSignature. Each stage throws when its input is missing or invalid, and progress
 * messages go to the optional log callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using FatcaNilReporter.Ides;

namespace FatcaNilReporter.Unpkg
{
    /// <summary>
    /// 解包 IDES 回执 ZIP。
    /// </summary>
    public static class FatcaIdesReplyUnpacker
    {
        /// <summary>
        /// Checked first by ChooseNotificationPayloadXml; if no file has this name, the looser name
        /// rules apply.
        /// </summary>
        public const string PreferredPayloadXmlName = "000000.00000.TA.840_Payload.xml";

        /// <summary>
        /// Holds the path of the chosen notification XML and its full text read as UTF-8.
        /// </summary>
        public sealed class Result
        {
            public string PayloadXmlPath { get; set; }
            public string PayloadXmlUtf8 { get; set; }
        }

        /// <summary>
        /// 1) 解压外层 → 2) FFI 私钥 RSA PKCS#1 对 *_Key 解密得 AES32+IV16 → 3) AES-CBC 解密 *_Payload → 4) 解内层 ZIP → 5) 验签
        /// </summary>
        public static Result Unpack(
            string outerZipPath,
            string workDirectory,
            string outputDirectory,
            RSA ffiPrivateKey,
            bool skipSignatureVerify,
            Action<string>? log)
        {
            // Lets every step log without checking whether a callback was supplied.
            void Log(string s) => log?.Invoke(s);

            Log("Step 1: Extract reply ZIP → " + workDirectory);
            Directory.CreateDirectory(workDirectory);
            // Extraction rejects any entry whose resolved path leaves the work directory.
            UnzipSafe(outerZipPath, workDirectory);

            Log("Step 2: Find *_Key and decrypt with FFI private key (RSA PKCS#1)");
            var keyPath = FindKeyFile(workDirectory);
            if (keyPath == null)
                throw new IOException("No *_Key file found");

            var encKey = File.ReadAllBytes(keyPath);
            var keyMaterial = ffiPrivateKey.Decrypt(encKey, RSAEncryptionPadding.Pkcs1);
            // Anything other than 48 bytes cannot be split into key and IV, so it is rejected
            // here.
            if (keyMaterial.Length != 48)
                throw new CryptographicException("Decrypted _Key length is not 48 bytes: " + keyMaterial.Length);

            var aesKey = new byte[32];
            var iv = new byte[16];
            // The split is key first and IV last, the same order FatcaIdesEncryptor writes.
            Buffer.BlockCopy(keyMaterial, 0, aesKey, 0, 32);
            Buffer.BlockCopy(keyMaterial, 32, iv, 0, 16);
            Log("Step 2: Got 32-byte AES key + 16-byte IV");

            Log("Step 3: Find _Payload and decrypt with AES-CBC");
            var payloadPath = FindPayloadFile(workDirectory);
            if (payloadPath == null)
                throw new IOException("No _Payload file found");

            var enc = File.ReadAllBytes(payloadPath);
            var plain = DecryptPayload(enc, aesKey, iv);
            Log("Step 3: Decryption done, plaintext length " + plain.Length + " bytes");

            Directory.CreateDirectory(outputDirectory);
            // The plaintext is saved before the ZIP check, so it can still be inspected if it does
            // not turn out to be a ZIP.
            File.WriteAllBytes(Path.Combine(outputDirectory, "payload_decrypted.zip"), plain);

            // 0x50 0x4B are the ASCII letters "PK" that start a ZIP file; this only logs a
            // warning, and the extraction that follows is what fails on non-ZIP data.
            if (plain.Length < 2 || plain[0] != 0x50 || plain[1] != 0x4B)
                Log("Warning: first two bytes of plaintext are not PK (ZIP magic)");

            var xmlDir = Path.Combine(outputDirectory, "xml");
            Directory.CreateDirectory(xmlDir);
            Log("Step 4: Extract inner ZIP → " + xmlDir);
            UnzipBytes(plain, xmlDir);

            var payloadXml = ChooseNotificationPayloadXml(xmlDir, log);
            if (string.IsNullOrEmpty(payloadXml) || !File.Exists(payloadXml))
                throw new IOException("No notification Payload XML found");

            // The text is read before verification but returned only when verification passes or
            // is skipped.
            var utf8 = File.ReadAllText(payloadXml, Encoding.UTF8);

            if (!skipSignatureVerify)
            {
                Log("Step 5: Verify XML digital signature (Enveloping)");
                if (!XmlManager.CheckSignature(payloadXml))
                    throw new System.Security.SecurityException("XML digital signature verification failed");
                Log("Step 5: Signature verification passed");
            }
            else
            {
                Log("Step 5: Signature verification skipped");
            }

            Log("Unpack complete. Notification XML: " + payloadXml);
            return new Result
            {
                PayloadXmlPath = payloadXml,
                PayloadXmlUtf8 = utf8
            };
        }

        /// <summary>
        /// Looks only at top-level files and returns the first whose name ends with "_Key", matched
        /// case-sensitively. With several matches, the one returned depends on the order
        /// Directory.GetFiles lists them.
        /// </summary>
        private static string? FindKeyFile(string directory)
        {
            foreach (var f in Directory.GetFiles(directory))
            {
                var name = Path.GetFileName(f);
                if (!name.EndsWith("_Key", StringComparison.Ordinal))
                    continue;
                if (name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                    continue;
                return f;
            }
            return null;
        }

        /// <summary>
        /// Skips .xml and .zip files, any name containing "_Key", and a file named exactly "Key".
        /// It then returns the first name containing "Payload", matched case-sensitively; for
        /// example, "000000.00000.TA.840_Payload" is picked and "000000.00000.TA.840_Key" is not.
        /// </summary>
        private static string? FindPayloadFile(string directory)
        {
            foreach (var f in Directory.GetFiles(directory))
            {
                var name = Path.GetFileName(f);
                if (name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (name.IndexOf("_Key", StringComparison.Ordinal) >= 0)
                    continue;
                if (string.Equals(name, "Key", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (name.IndexOf("_Payload", StringComparison.Ordinal) >= 0 ||
                    (name.IndexOf("Payload", StringComparison.Ordinal) >= 0 &&
                     name.IndexOf("_Key", StringComparison.Ordinal) < 0))
                    return f;
            }
            return null;
        }

        /// <summary>
        /// 支持三种布局：origSize(long) + IV(16) + 密文；IV(16) + 密文；或整体为密文、IV 取自 _Key
        /// </summary>
        private static byte[] DecryptPayload(byte[] payloadData, byte[] aesKey32, byte[] ivFromKey16)
        {
            // Fewer than 16 bytes cannot hold even one AES block.
            if (payloadData.Length < 16)
                throw new ArgumentException("Payload file too short");

            // Each layout that fits the length adds one decryption; the first result that starts
            // with the ZIP "PK" bytes is returned.
            var candidates = new List<byte[]>();

            // 格式 A：开头 8 字节原始长度（先试 LE 后试 BE）+ IV(16) + 密文
            if (payloadData.Length >= 24 && (payloadData.Length - 24) % 16 == 0)
            {
                var iv = new byte[16];
                Buffer.BlockCopy(payloadData, 8, iv, 0, 16);
                var ciphertext = new byte[payloadData.Length - 24];
                Buffer.BlockCopy(payloadData, 24, ciphertext, 0, ciphertext.Length);
                // Little-endian is tried first. The first reading that falls between 0 and the
                // ciphertext length is used and the other byte order is not tried; if neither
                // fits, layout A adds no candidate.
                foreach (var littleEndian in new[] { true, false })
                {
                    long origSize = ReadInt64(payloadData, 0, littleEndian);
                    if (origSize >= 0 && origSize <= ciphertext.Length)
                    {
                        // The cast cannot overflow because origSize has just been bounded by the
                        // ciphertext length.
                        candidates.Add(DecryptOne(aesKey32, iv, ciphertext, (int)origSize));
                        break;
                    }
                }
            }

            // 格式 B：IV(16) + 密文
            if ((payloadData.Length - 16) % 16 == 0)
            {
                var iv = new byte[16];
                Buffer.BlockCopy(payloadData, 0, iv, 0, 16);
                var ciphertext = new byte[payloadData.Length - 16];
                Buffer.BlockCopy(payloadData, 16, ciphertext, 0, ciphertext.Length);
                candidates.Add(DecryptOne(aesKey32, iv, ciphertext, null));
            }

            // 格式 C：整体为密文，IV 取自 _Key
            if (payloadData.Length % 16 == 0)
            {
                // Cloned so the Aes instance does not share the caller's IV array.
                candidates.Add(DecryptOne(aesKey32, (byte[])ivFromKey16.Clone(), payloadData, null));
            }

            if (candidates.Count == 0)
                throw new ArgumentException("Payload length cannot be parsed as AES-CBC block-aligned");

            foreach (var c in candidates)
            {
                if (c.Length >= 2 && c[0] == 0x50 && c[1] == 0x4B)
                    return c;
            }
            // When no candidate starts with "PK", the first one is returned: the layout A result
            // if there is one, otherwise layout B.
            return candidates[0];
        }

        /// <summary>
        /// The little-endian branch reads in the host's byte order through BitConverter; the other
        /// branch reverses the 8 bytes first.
        /// </summary>
        private static long ReadInt64(byte[] buf, int offset, bool littleEndian)
        {
            if (littleEndian)
                return BitConverter.ToInt64(buf, offset);
            var b = new byte[8];
            Buffer.BlockCopy(buf, offset, b, 0, 8);
            Array.Reverse(b);
            return BitConverter.ToInt64(b, 0);
        }

        private static byte[] DecryptOne(byte[] aesKey, byte[] iv, byte[] ciphertext, int? origSize)
        {
            using var aes = Aes.Create();
            aes.Key = aesKey;
            aes.IV = iv;
            aes.Mode = CipherMode.CBC;
            // With no padding, a wrong layout produces garbage instead of a padding exception.
            // Callers only pass block-aligned ciphertext, and trimming is done afterwards by
            // origSize or StripPkcs7OrSpaces.
            aes.Padding = PaddingMode.None;

            using var dec = aes.CreateDecryptor();
            var raw = dec.TransformFinalBlock(ciphertext, 0, ciphertext.Length);

            if (origSize.HasValue)
            {
                if (origSize.Value > raw.Length)
                    throw new CryptographicException("origSize exceeds decrypted buffer");
                var trimmed = new byte[origSize.Value];
                Buffer.BlockCopy(raw, 0, trimmed, 0, origSize.Value);
                return trimmed;
            }

            return StripPkcs7OrSpaces(raw);
        }

        /// <summary>
        /// If the last byte is between 1 and 16 and the last that-many bytes all equal it, they are
        /// removed as PKCS7 padding; for example, a block ending 03 03 03 loses 3 bytes. Otherwise
        /// trailing ASCII spaces are trimmed, and the input comes back unchanged when neither
        /// applies.
        /// </summary>
        private static byte[] StripPkcs7OrSpaces(byte[] dec)
        {
            if (dec.Length == 0)
                return dec;
            int pad = dec[dec.Length - 1];
            if (pad >= 1 && pad <= 16)
            {
                bool ok = true;
                for (int i = 0; i < pad; i++)
                {
                    if (dec[dec.Length - 1 - i] != pad) { ok = false; break; }
                }
                if (ok)
                {
                    var trimmed = new byte[dec.Length - pad];
                    Buffer.BlockCopy(dec, 0, trimmed, 0, trimmed.Length);
                    return trimmed;
                }
            }
            int end = dec.Length;
            while (end > 0 && dec[end - 1] == (byte)' ')
                end--;
            if (end == dec.Length)
                return dec;
            var t = new byte[end];
            Buffer.BlockCopy(dec, 0, t, 0, end);
            return t;
        }

        /// <summary>
        /// Each entry's full output path must lie under destDir, or be destDir itself, compared
        /// case-insensitively. An entry such as "../x.txt" resolves outside and throws. Directory
        /// entries are created, and file entries overwrite any existing file of the same name.
        /// </summary>
        private static void UnzipSafe(string zipFile, string destDir)
        {
            var rootFull = Path.GetFullPath(destDir);
            var rootWithSep = rootFull + Path.DirectorySeparatorChar;
            using var archive = ZipFile.OpenRead(zipFile);
            foreach (var entry in archive.Entries)
            {
                var relative = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                var outPath = Path.GetFullPath(Path.Combine(destDir, relative));
                if (!outPath.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(outPath.TrimEnd(Path.DirectorySeparatorChar), rootWithSep.TrimEnd(Path.DirectorySeparatorChar),
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException("Invalid ZIP path: " + entry.FullName);
                }
                if (string.IsNullOrEmpty(entry.Name) && entry.FullName.EndsWith("/"))
                {
                    Directory.CreateDirectory(outPath);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(outPath) ?? destDir);
                using var inStream = entry.Open();
                using var fileOut = File.Create(outPath);
                inStream.CopyTo(fileOut);
            }
        }

        /// <summary>
        /// Works like UnzipSafe but on in-memory bytes, and accepts an entry only if its path
        /// starts with the root plus a separator.
        /// </summary>
        private static void UnzipBytes(byte[] zipBytes, string destDir)
        {
            var rootFull = Path.GetFullPath(destDir);
            var rootWithSep = rootFull + Path.DirectorySeparatorChar;
            using var ms = new MemoryStream(zipBytes);
            using var archive = new ZipArchive(ms, ZipArchiveMode.Read);
            foreach (var entry in archive.Entries)
            {
                var relative = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                var outPath = Path.GetFullPath(Path.Combine(destDir, relative));
                if (!outPath.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Invalid ZIP path: " + entry.FullName);
                if (string.IsNullOrEmpty(entry.Name) && entry.FullName.EndsWith("/"))
                {
                    Directory.CreateDirectory(outPath);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(outPath) ?? destDir);
                using var inStream = entry.Open();
                using var fileOut = File.Create(outPath);
                inStream.CopyTo(fileOut);
            }
        }

        /// <summary>
        /// 优先 000000.00000.TA.840_Payload.xml；否则首个含 Payload 的 XML，再否则首个 XML
        /// </summary>
        private static string? ChooseNotificationPayloadXml(string xmlDir, Action<string>? log)
        {
            // Selection order is the preferred name, then the first top-level .xml whose name
            // contains "Payload" (case-sensitive), then the first top-level .xml. It returns null
            // when xmlDir holds no .xml file at its top level.
            var preferred = Path.Combine(xmlDir, PreferredPayloadXmlName);
            if (File.Exists(preferred))
            {
                log?.Invoke("Selected notification XML: " + PreferredPayloadXmlName);
                return preferred;
            }

            var payloads = new List<string>();
            var xmls = new List<string>();
            foreach (var f in Directory.GetFiles(xmlDir))
            {
                var fn = Path.GetFileName(f);
                if (!fn.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                    continue;
                xmls.Add(f);
                if (fn.EndsWith("_Payload.xml", StringComparison.Ordinal) ||
                    (fn.IndexOf("Payload", StringComparison.Ordinal) >= 0 &&
                     fn.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)))
                {
                    payloads.Add(f);
                }
            }

            if (payloads.Count > 0)
            {
                var chosen = payloads[0];
                log?.Invoke("Selected notification XML: " + Path.GetFileName(chosen));
                return chosen;
            }
            if (xmls.Count > 0)
            {
                var chosen = xmls[0];
                log?.Invoke("Selected XML: " + Path.GetFileName(chosen));
                return chosen;
            }
            return null;
        }
    }
}
