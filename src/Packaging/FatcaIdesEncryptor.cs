/*
 * Encrypts a file for a receiver in two steps. First it streams the file through AES-256-CBC with
 * PKCS7 padding, using a freshly generated random key and IV, and writes the result to the
 * ciphertext file. Then it puts the 32-byte key and the 16-byte IV into one 48-byte block and
 * encrypts that block with the receiver certificate's RSA public key. The ciphertext file is
 * written before the key file, so if the RSA step throws, the ciphertext file is left on disk with
 * no key file beside it.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace FatcaNilReporter.Packaging
{
    /// <summary>
    /// IDES-style hybrid: AES-256-CBC encrypts the file bytes; RSA (PKCS#1 v1.5 via RSACryptoServiceProvider) encrypts the 48-byte key material (AES-256 key || IV) into the key file.
    /// </summary>
    internal static class FatcaIdesEncryptor
    {
        private const int BufSize = 16384;

        public static void EncryptZipWithRandomAesAndRsaKeyFile(
            string zippedSignedPlainTextFile,
            string cipherTextOutFile,
            string encryptedAesKeyOutFile,
            X509Certificate2 receiverCertificate)
        {
            if (zippedSignedPlainTextFile == null)
                throw new ArgumentNullException(nameof(zippedSignedPlainTextFile));
            if (cipherTextOutFile == null)
                throw new ArgumentNullException(nameof(cipherTextOutFile));
            if (encryptedAesKeyOutFile == null)
                throw new ArgumentNullException(nameof(encryptedAesKeyOutFile));
            if (receiverCertificate == null)
                throw new ArgumentNullException(nameof(receiverCertificate));

            using var aes = Aes.Create();
            aes.KeySize = 256;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.GenerateKey();
            aes.GenerateIV();

            // Disposing the CryptoStream at the end of this block flushes the final padded block;
            // for example, a 100-byte input becomes 112 bytes of ciphertext. Reading aes.Key below
            // only works for as long as the aes instance itself is not disposed.
            using (var encryptor = aes.CreateEncryptor(aes.Key, aes.IV))
            using (var inData = File.OpenRead(zippedSignedPlainTextFile))
            using (var outData = File.Create(cipherTextOutFile))
            using (var cs = new CryptoStream(outData, encryptor, CryptoStreamMode.Write))
            {
                var buffer = new byte[BufSize];
                int n;
                while ((n = inData.Read(buffer, 0, buffer.Length)) != 0)
                    cs.Write(buffer, 0, n);
            }

            // Bytes 0–31 hold the AES key and bytes 32–47 hold the IV, the same split that
            // FatcaIdesReplyUnpacker applies after RSA decryption.
            var keyAndIv = new byte[48];
            Buffer.BlockCopy(aes.Key, 0, keyAndIv, 0, 32);
            Buffer.BlockCopy(aes.IV, 0, keyAndIv, 32, 16);

            // The cast yields null for keys that are not exposed as RSACryptoServiceProvider, and
            // that case is rejected instead of being encrypted another way.
            var rsa = receiverCertificate.PublicKey.Key as RSACryptoServiceProvider;
            if (rsa == null)
                throw new InvalidOperationException("Certificate public key is not RSACryptoServiceProvider; use an X.509 with RSA.");
            // Passing fOAEP false selects PKCS#1 v1.5 padding, which is what the unpacker's
            // RSAEncryptionPadding.Pkcs1 decrypt expects.
            var encrypted = rsa.Encrypt(keyAndIv, fOAEP: false);
            File.WriteAllBytes(encryptedAesKeyOutFile, encrypted);
        }
    }
}
