/*
 * Checks end to end that a new-message IDES package holds exactly the key, payload and metadata
 * entries, and that its metadata names the package file and marks it as not a revision. It also
 * checks that an enveloping XML signature verifies on an untouched payload but not after one value
 * is altered. Sample supplies the rows, fresh folders and packages.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using FatcaNilReporter.Ides;
using FatcaNilReporter.Nil;
using Xunit;

namespace FatcaNilReporter.Tests
{
    public class PackageTests
    {
        [Theory]
        [InlineData(0)] // PEM key and certificate, turned into a temporary PFX for signing
        [InlineData(1)] // PFX used as it is
        public void PackageHoldsKeyPayloadAndMetadataNamingItself(int entity)
        {
            // Rows 0 and 1 of the sample table differ in key format, as the InlineData notes say,
            // so both signing paths are exercised.
            var row = Sample.Table.RowsInOrder[entity];
            var pkg = Sample.NewMessagePackage(row, Sample.NewFolder());

            using (var zip = ZipFile.OpenRead(pkg))
            {
                // Assert.Equal on sequences also checks order, so the key entry must come first
                // and the metadata last.
                Assert.Equal(
                    new[] { "000000.00000.TA.840_Key", row.Giin + "_Payload", row.Giin + "_Metadata.xml" },
                    zip.Entries.Select(e => e.FullName));
                var meta = new XmlDocument();
                using (var s = zip.GetEntry(row.Giin + "_Metadata.xml")!.Open())
                    meta.Load(s);
                var root = meta.DocumentElement!;
                // SenderFileId must equal the zip's own file name, so the metadata and the package
                // file name have to agree.
                Assert.Equal(Path.GetFileName(pkg), root["SenderFileId"]!.InnerText);
                Assert.Equal("2025", root["TaxYear"]!.InnerText);
                Assert.Equal("false", root["FileRevisionInd"]!.InnerText);
            }
        }

        [Fact]
        public void SignedPayloadVerifiesAndFailsOnceAValueChanges()
        {
            var row = Sample.Pfx;
            var dir = Sample.NewFolder();
            var unsigned = Encoding.UTF8.GetBytes(
                FatcaNilPayloadBuilder.BuildPayloadXml(row, "MSG", "FI", "NIL", DateTimeOffset.UtcNow, "FATCA1", null, null, null));

            var signed = XmlManager.Sign(XmlSignatureType.Enveloping, unsigned, row.FfiCertificatePath, row.FfiPrivateKeyPassphrase, dir, true);
            var path = Path.Combine(dir, "signed.xml");
            File.WriteAllBytes(path, signed);
            Assert.True(XmlManager.CheckSignature(path));

            // Changing one character of the MessageRefId text, from MSG to MSH, must be enough to
            // break verification.
            File.WriteAllText(path, File.ReadAllText(path).Replace(">MSG<", ">MSH<"));
            Assert.False(XmlManager.CheckSignature(path));
        }
    }
}
