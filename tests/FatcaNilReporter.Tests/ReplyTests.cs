using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using FatcaNilReporter.Crypto;
using FatcaNilReporter.Ides;
using FatcaNilReporter.Unpkg;
using Xunit;

namespace FatcaNilReporter.Tests
{
    public class ReplyTests
    {
        [Fact]
        public void PackageOfTheSelfAddressedEntityUnpacksToTheVerifiedSignedPayload()
        {
            var row = Sample.Pem;
            var dir = Sample.NewFolder();
            var pkg = Sample.NewMessagePackage(row, Sample.NewFolder(), out _);

            using var key = FfiSigningCredentials.LoadRsaForReplyUnpack(row);
            var result = FatcaIdesReplyUnpacker.Unpack(pkg, Path.Combine(dir, "work"), Path.Combine(dir, "out"), key, false, null);

            Assert.Equal(row.Giin + "_Payload.xml", Path.GetFileName(result.PayloadXmlPath));
            Assert.Contains("<Signature", result.PayloadXmlUtf8);
            Assert.Contains(">MSG-1<", result.PayloadXmlUtf8);
        }

        [Fact]
        public void AlteredReplyFailsVerificationUnlessSkippedAndAnotherEntitysKeyFails()
        {
            var dir = Sample.NewFolder();
            var pkg = Sample.NewMessagePackage(Sample.Pem, Sample.NewFolder(), out _);
            using var key = FfiSigningCredentials.LoadRsaForReplyUnpack(Sample.Pem);

            // Unpack once, alter the signed XML, and pack it again the way the builder does.
            var first = FatcaIdesReplyUnpacker.Unpack(pkg, Path.Combine(dir, "w1"), Path.Combine(dir, "o1"), key, false, null);
            File.WriteAllText(first.PayloadXmlPath, first.PayloadXmlUtf8.Replace(">MSG-1<", ">MSG-2<"));
            var altered = Path.Combine(dir, "altered.zip");
            var keyFile = Path.Combine(dir, "w1", "000000.00000.TA.840_Key");
            var payloadFile = Path.Combine(dir, "w1", Sample.Pem.Giin + "_Payload");
            var inner = Path.Combine(dir, "inner.zip");
            ZipManager.CreateArchive(first.PayloadXmlPath, inner);
            ReEncrypt(inner, payloadFile, key.Decrypt(File.ReadAllBytes(keyFile), RSAEncryptionPadding.Pkcs1));
            using (var zip = ZipFile.Open(altered, ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(keyFile, Path.GetFileName(keyFile));
                zip.CreateEntryFromFile(payloadFile, Path.GetFileName(payloadFile));
            }

            Assert.Throws<SecurityException>(() => FatcaIdesReplyUnpacker.Unpack(altered, Path.Combine(dir, "w2"), Path.Combine(dir, "o2"), key, false, null));
            var skipped = FatcaIdesReplyUnpacker.Unpack(altered, Path.Combine(dir, "w3"), Path.Combine(dir, "o3"), key, true, null);
            Assert.Contains(">MSG-2<", skipped.PayloadXmlUtf8);

            using var otherKey = FfiSigningCredentials.LoadRsaForReplyUnpack(Sample.Pfx);
            Assert.ThrowsAny<CryptographicException>(() => FatcaIdesReplyUnpacker.Unpack(pkg, Path.Combine(dir, "w4"), Path.Combine(dir, "o4"), otherKey, false, null));
        }

        /// <summary>AES-256-CBC with the key and IV that the reply's _Key holds, as the package builder encrypts.</summary>
        private static void ReEncrypt(string plainFile, string cipherFile, byte[] keyAndIv)
        {
            using var aes = Aes.Create();
            aes.Key = keyAndIv.Take(32).ToArray();
            aes.IV = keyAndIv.Skip(32).ToArray();
            using var enc = aes.CreateEncryptor();
            var plain = File.ReadAllBytes(plainFile);
            File.WriteAllBytes(cipherFile, enc.TransformFinalBlock(plain, 0, plain.Length));
        }
    }
}
