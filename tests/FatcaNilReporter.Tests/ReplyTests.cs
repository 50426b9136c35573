/*
 * Round-trips packages through the reply unpacker. A package addressed to the entity's own
 * certificate decrypts with its RSA key and yields the signed payload. An altered and re-encrypted
 * payload fails the signature check unless verification is skipped, and another entity's key
 * cannot decrypt the package. The altered package is rebuilt with the same zip and encryption
 * helpers that the builder uses.
 */
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using FatcaNilReporter.Crypto;
using FatcaNilReporter.Ides;
using FatcaNilReporter.Packaging;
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
            // The package sits in its own folder apart from dir, so the unpack work and output
            // folders never mix with the package's files.
            var pkg = Sample.NewMessagePackage(row, Sample.NewFolder());

            using var key = FfiSigningCredentials.LoadRsaForReplyUnpack(row);
            // The false argument keeps signature verification on; the second test passes true in
            // the same position to skip it.
            var result = FatcaIdesReplyUnpacker.Unpack(pkg, Path.Combine(dir, "work"), Path.Combine(dir, "out"), key, false, null);

            Assert.Equal(row.Giin + "_Payload.xml", Path.GetFileName(result.PayloadXmlPath));
            Assert.Contains("<Signature", result.PayloadXmlUtf8);
            Assert.Contains(">MSG-1<", result.PayloadXmlUtf8);
        }

        [Fact]
        public void AlteredReplyFailsVerificationUnlessSkippedAndAnotherEntitysKeyFails()
        {
            var dir = Sample.NewFolder();
            var pkg = Sample.NewMessagePackage(Sample.Pem, Sample.NewFolder());
            using var key = FfiSigningCredentials.LoadRsaForReplyUnpack(Sample.Pem);

            // Unpack once, alter the signed XML, and pack it again with the builder's own zip and encryption.
            var first = FatcaIdesReplyUnpacker.Unpack(pkg, Path.Combine(dir, "w1"), Path.Combine(dir, "o1"), key, false, null);
            // MSG-1 is the MessageRefId that Sample gives new packages. Swapping it keeps the XML
            // well-formed but breaks the signature.
            File.WriteAllText(first.PayloadXmlPath, first.PayloadXmlUtf8.Replace(">MSG-1<", ">MSG-2<"));
            var inner = Path.Combine(dir, "inner.zip");
            var payloadFile = Path.Combine(dir, Sample.Pem.Giin + "_Payload");
            var keyFile = Path.Combine(dir, "000000.00000.TA.840_Key");
            var altered = Path.Combine(dir, "altered.zip");
            ZipManager.CreateArchive(first.PayloadXmlPath, inner);
            // Encrypting to the entity's own IRS certificate keeps the altered package decryptable
            // with the same key.
            FatcaIdesEncryptor.EncryptZipWithRandomAesAndRsaKeyFile(inner, payloadFile, keyFile, new X509Certificate2(Sample.Pem.IrsCertificatePath));
            // Adds the key file first and the payload second, the same entry order the package
            // test expects.
            FatcaZipIo.CreateZipFromFiles(new[] { keyFile, payloadFile }, altered);

            // Decryption succeeds here, so the SecurityException comes from the signature check
            // and not from the key.
            Assert.Throws<SecurityException>(() => FatcaIdesReplyUnpacker.Unpack(altered, Path.Combine(dir, "w2"), Path.Combine(dir, "o2"), key, false, null));
            var skipped = FatcaIdesReplyUnpacker.Unpack(altered, Path.Combine(dir, "w3"), Path.Combine(dir, "o3"), key, true, null);
            Assert.Contains(">MSG-2<", skipped.PayloadXmlUtf8);

            using var otherKey = FfiSigningCredentials.LoadRsaForReplyUnpack(Sample.Pfx);
            // Sample.Pfx's key does not match the certificate the package was encrypted to, so
            // unwrapping fails with a CryptographicException or a subclass of it.
            Assert.ThrowsAny<CryptographicException>(() => FatcaIdesReplyUnpacker.Unpack(pkg, Path.Combine(dir, "w4"), Path.Combine(dir, "o4"), otherKey, false, null));
        }
    }
}
