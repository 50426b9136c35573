/*
 * Resolves a reporting row's certificate and key paths into signing material and into an RSA key
 * for decrypting replies. A certificate path ending in .pfx or .p12 is used directly with the row
 * passphrase. Otherwise, a PEM RSA private key and the certificate are packed into a temporary
 * PKCS#12 file, and a PfxLease wraps it and deletes it on Dispose. Reply decryption loads the PFX
 * through X509Certificate2, or converts the PEM key into a .NET RSA object. Both PEM paths share
 * ReadPrivateKeyFromPem.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using FatcaNilReporter.Domain;
using Org.BouncyCastle.OpenSsl;

namespace FatcaNilReporter.Crypto
{
    /// <summary>
    /// For signing: produce a PFX path (the PFX itself, or PEM converted to a temporary PFX).
    /// For decrypting responses: load the RSA private key.
    /// </summary>
    public static class FfiSigningCredentials
    {
        /// <summary>
        /// Carries a PFX path and its password to the signer; when deleteOnDispose is set,
        /// disposing removes the file, so callers must dispose after signing.
        /// </summary>
        public sealed class PfxLease : IDisposable
        {
            public string PfxPath { get; }
            public string Password { get; }
            private readonly bool _deleteOnDispose;

            public PfxLease(string pfxPath, string password, bool deleteOnDispose)
            {
                PfxPath = pfxPath ?? throw new ArgumentNullException(nameof(pfxPath));
                // A null password is stored as an empty string, so consumers never see null.
                Password = password ?? "";
                _deleteOnDispose = deleteOnDispose;
            }

            public void Dispose()
            {
                if (_deleteOnDispose && File.Exists(PfxPath))
                {
                    // Delete errors are swallowed so that a locked or vanished file does not make
                    // Dispose throw.
                    try { File.Delete(PfxPath); } catch { }
                }
            }
        }

        /// <summary>
        /// Supplies the passphrase to the BouncyCastle PemReader when decrypting an encrypted PEM
        /// key.
        /// </summary>
        private sealed class PasswordFinder : IPasswordFinder
        {
            private readonly char[] _pw;

            public PasswordFinder(string s)
            {
                _pw = s.ToCharArray();
            }

            public char[] GetPassword()
            {
                return _pw;
            }
        }

        /// <summary>
        /// If already PFX/P12, returns that file with existing password. Otherwise PEM + certificate file → temporary PFX (require: certificate file is PFX/P12, or private key file is PEM).
        /// </summary>
        public static PfxLease CreatePfxLeaseForSigning(FatcaReportingRow row)
        {
            if (row == null)
                throw new ArgumentNullException(nameof(row));

            string cert = row.FfiCertificatePath.Trim();
            if (string.IsNullOrEmpty(cert) || !File.Exists(cert))
                throw new FileNotFoundException("ffi_certificate_path is invalid or missing", cert);

            // The extension is lowercased so that "ffi.P12" gives ".p12" and takes the direct PFX
            // branch.
            string ext = Path.GetExtension(cert).ToLowerInvariant();
            if (ext == ".pfx" || ext == ".p12")
            {
                // The file belongs to the row's configuration, so the lease must not delete it.
                return new PfxLease(cert, row.FfiPrivateKeyPassphrase ?? "", deleteOnDispose: false);
            }

            string key = row.FfiPrivateKeyPath.Trim();
            if (string.IsNullOrEmpty(key) || !File.Exists(key))
                throw new FileNotFoundException("When FFI certificate is not PFX, ffi_private_key_path must be valid", key);

            string pw = row.FfiPrivateKeyPassphrase ?? "";
            var priv = ReadPrivateKeyFromPem(key, pw);
            // Only RSA keys with CRT components pass; an EC or DSA key in the PEM throws here
            // before any file is written.
            if (!(priv is Org.BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters))
                throw new NotSupportedException("Only RSA private keys (PEM) are supported.");

            var parser = new Org.BouncyCastle.X509.X509CertificateParser();
            Org.BouncyCastle.X509.X509Certificate c;
            using (var fs = File.OpenRead(cert))
                c = parser.ReadCertificate(fs);

            var storeOut = new Org.BouncyCastle.Pkcs.Pkcs12Store();
            const string alias = "ffi";
            var entry = new Org.BouncyCastle.Pkcs.X509CertificateEntry(c);
            // Stores the key under the alias "ffi" with a one-certificate chain, which is the
            // certificate read from cert.
            storeOut.SetKeyEntry(alias, new Org.BouncyCastle.Pkcs.AsymmetricKeyEntry(priv), new[] { entry });
            // With no passphrase, a random 32-hex-digit GUID becomes the PFX password, so the
            // temporary file is never saved without one; the lease returns it to the signer.
            string out_pwd = string.IsNullOrEmpty(pw)
                ? Guid.NewGuid().ToString("N")
                : pw;
            using (var outStream = new MemoryStream())
            {
                var random = new Org.BouncyCastle.Security.SecureRandom();
                storeOut.Save(outStream, out_pwd.ToCharArray(), random);
                // A GUID in the file name keeps concurrent leases from colliding in the temp
                // directory.
                string tempPath = Path.Combine(Path.GetTempPath(), "fatca_nil_sign_" + Guid.NewGuid().ToString("N") + ".pfx");
                File.WriteAllBytes(tempPath, outStream.ToArray());
                // deleteOnDispose is true because this file exists only for this lease.
                return new PfxLease(tempPath, out_pwd, true);
            }
        }

        private static Org.BouncyCastle.Crypto.AsymmetricKeyParameter ReadPrivateKeyFromPem(string pemPath, string password)
        {
            using (var t = File.OpenText(pemPath))
            {
                // An empty password passes no finder, so the PEM is read as an unencrypted key.
                var reader = new PemReader(t, string.IsNullOrEmpty(password) ? (IPasswordFinder)null : new PasswordFinder(password));
                object o = reader.ReadObject();
                if (o == null)
                    throw new InvalidOperationException("No key in PEM: " + pemPath);
                // For a key-pair object, only its private half is needed.
                if (o is Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair p)
                    return p.Private;
                if (o is Org.BouncyCastle.Crypto.AsymmetricKeyParameter k)
                    return k;
                throw new NotSupportedException("Unsupported PEM object type: " + o.GetType().Name);
            }
        }

        /// <summary>
        /// For unpacking the reply: same idea as signing — PFX with its password, or PEM private key (password optional).
        /// </summary>
        public static RSA LoadRsaForReplyUnpack(FatcaReportingRow row)
        {
            if (row == null)
                throw new ArgumentNullException(nameof(row));
            string cert = row.FfiCertificatePath.Trim();
            if (string.IsNullOrEmpty(cert) || !File.Exists(cert))
                throw new FileNotFoundException("ffi_certificate_path is invalid or missing", cert);

            string ext = Path.GetExtension(cert).ToLowerInvariant();
            if (ext == ".pfx" || ext == ".p12")
            {
                string pwd = row.FfiPrivateKeyPassphrase ?? "";
                // GetRSAPrivateKey returns null when the PFX holds no RSA private key, and the
                // next line turns that into an exception.
                var k = new X509Certificate2(cert, pwd, X509KeyStorageFlags.Exportable).GetRSAPrivateKey();
                if (k == null)
                    throw new InvalidOperationException("No RSA private key in PFX");
                return k;
            }

            string key = row.FfiPrivateKeyPath.Trim();
            if (string.IsNullOrEmpty(key) || !File.Exists(key))
                throw new FileNotFoundException("Reading reply requires a valid ffi_private_key_path (PEM)", key);
            // The same row passphrase serves as the PEM password, and an empty one means an
            // unencrypted key.
            return LoadRsaPrivateKeyFromPem(key, row.FfiPrivateKeyPassphrase ?? "");
        }

        /// <summary>
        /// Converts a BouncyCastle RSA CRT key into a new .NET RSA instance that the caller owns
        /// and should dispose.
        /// </summary>
        public static RSA LoadRsaPrivateKeyFromPem(string pemPath, string password)
        {
            var pk = ReadPrivateKeyFromPem(pemPath, password ?? "");
            if (!(pk is Org.BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters rp))
                throw new NotSupportedException("Private key is not RSA");
            // DotNetUtilities maps the modulus, exponents, primes and CRT coefficients into
            // RSAParameters for ImportParameters.
            var rsaParams = Org.BouncyCastle.Security.DotNetUtilities.ToRSAParameters(rp);
            var r = RSA.Create();
            r.ImportParameters(rsaParams);
            return r;
        }
    }
}
