using System;
using System.IO;
using FatcaNilReporter.Domain;
using FatcaNilReporter.Nil;
using FatcaNilReporter.Packaging;
using FatcaNilReporter.Repo;

namespace FatcaNilReporter.Tests
{
    /// <summary>The shipped sample sheet and certificates, as the program finds them beside its executable.</summary>
    internal static class Sample
    {
        // The sheet's key and certificate paths are relative to the working folder, which is the
        // output folder when the program is started as the README says.
        static Sample() => Directory.SetCurrentDirectory(AppPaths.ExeDirectory);

        public static FatcaReportingTable Table => FatcaReportingRepository.Load(AppPaths.ExcelPath);

        /// <summary>Entity 1: PEM key; its IRS certificate is its own, so its packages read back as replies.</summary>
        public static FatcaReportingRow Pem => Table.RowsInOrder[0];

        /// <summary>Entity 2: legacy PFX; its IRS certificate is the stand-in.</summary>
        public static FatcaReportingRow Pfx => Table.RowsInOrder[1];

        public static string NewFolder()
        {
            var dir = Path.Combine(Path.GetTempPath(), "fatca_tests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>What "Generate package" does for a new message: the unsigned payload in a job folder, then the package.</summary>
        public static string NewMessagePackage(FatcaReportingRow row, string jobFolder)
        {
            var giin = row.Giin.Trim();
            var xml = FatcaNilPayloadBuilder.BuildPayloadXml(row, "MSG-1", giin + ".FI-1", giin + ".NIL-1",
                DateTimeOffset.UtcNow, "FATCA1", null, null, null);
            var unsignedPath = Path.Combine(jobFolder, giin + "_Payload_unsigned.xml");
            File.WriteAllText(unsignedPath, xml);
            return FatcaIdesPackageBuilder.BuildFromUnsignedXmlAndPack(unsignedPath, jobFolder, row, int.Parse(row.TaxYear), false, null);
        }
    }
}
