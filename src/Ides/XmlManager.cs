using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace FatcaNilReporter.Ides
{
    /// <summary>
    /// XML digital signatures for IDES: the payload document is wrapped in an enveloping
    /// <c>Signature</c> (exclusive C14N, RSA-SHA256, SHA-256 digest of <c>Object Id="FATCA"</c>).
    /// </summary>
    public static class XmlManager
    {
        private const string ObjectId = "FATCA";

        /// <summary>
        /// Signs <paramref name="xml"/> with the PFX key and returns the signed document as UTF-8
        /// bytes; the signer's certificate goes into <c>KeyInfo</c>. Only
        /// <see cref="XmlSignatureType.Enveloping"/> is supported. The signature is built in memory,
        /// so <paramref name="workDirectory"/> is not written to.
        /// </summary>
        public static byte[] Sign(
            XmlSignatureType signatureType,
            byte[] xml,
            string pfxPath,
            string pfxPassword,
            string workDirectory,
            bool preserveWhitespace)
        {
            if (signatureType != XmlSignatureType.Enveloping)
                throw new NotSupportedException("Only enveloping signatures are supported.");

            var doc = new XmlDocument { PreserveWhitespace = preserveWhitespace };
            using (var ms = new MemoryStream(xml))
                doc.Load(ms);

            var cert = new X509Certificate2(pfxPath, pfxPassword);
            using var key = cert.GetRSAPrivateKey();
            if (key == null)
                throw new InvalidOperationException("No RSA private key in " + pfxPath);

            var signed = new SignedXml { SigningKey = key };
            signed.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
            signed.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;
            signed.AddObject(new DataObject { Id = ObjectId, Data = doc.SelectNodes("/*") });

            var reference = new Reference("#" + ObjectId) { DigestMethod = SignedXml.XmlDsigSHA256Url };
            reference.AddTransform(new XmlDsigExcC14NTransform());
            signed.AddReference(reference);

            signed.KeyInfo = new KeyInfo();
            signed.KeyInfo.AddClause(new KeyInfoX509Data(cert));
            signed.ComputeSignature();

            var result = new XmlDocument { PreserveWhitespace = true };
            result.AppendChild(result.CreateXmlDeclaration("1.0", "UTF-8", null));
            result.AppendChild(result.ImportNode(signed.GetXml(), true));
            using (var outStream = new MemoryStream())
            {
                using (var w = XmlWriter.Create(outStream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
                    result.Save(w);
                return outStream.ToArray();
            }
        }

        /// <summary>
        /// True when the file's enveloping signature verifies with the certificate in its
        /// <c>KeyInfo</c>; false when it holds no signature or does not verify.
        /// </summary>
        public static bool CheckSignature(string xmlPath)
        {
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.Load(xmlPath);

            var nodes = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            if (nodes.Count == 0)
                return false;

            var signed = new SignedXml(doc);
            signed.LoadXml((XmlElement)nodes[0]);
            return signed.CheckSignature();
        }
    }
}
