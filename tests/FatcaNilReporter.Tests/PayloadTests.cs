/*
 * Tests the NIL payload builder against the field extractor and the expected-map builder. A new
 * payload must read back field by field, and the optional Warning and Contact elements must vanish
 * when the row lacks them. An amend built from an earlier job folder must copy that folder's IDs
 * into the Corr fields. The locator must reject folders that do not hold exactly one unsigned
 * payload.
 */
using System;
using System.IO;
using FatcaNilReporter.Nil;
using Xunit;

namespace FatcaNilReporter.Tests
{
    public class PayloadTests
    {
        /// <summary>
        /// A fixed +08:00 offset lets the Timestamp check prove the conversion to UTC: 03:04:05
        /// local time becomes 19:04:05 on the previous day.
        /// </summary>
        private static readonly DateTimeOffset At = new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.FromHours(8));

        [Fact]
        public void NewPayloadReadsBackAsTheRowAndTheGivenIds()
        {
            var row = Sample.Pem;
            var xml = FatcaNilPayloadBuilder.BuildPayloadXml(row, "MSG", "DOC-FI", "DOC-NIL", At, "FATCA1", null, null, null);
            var m = FatcaUnsignedPayloadFields.ExtractFromXml(xml);

            // The GIIN is expected both as the sending company and as the FI's TIN.
            Assert.Equal(row.Giin, m["SendingCompanyIN"]);
            Assert.Equal(row.Giin, m["TIN"]);
            Assert.Equal(row.FiName, m["Name"]);
            Assert.Equal(row.AddressFree, m["AddressFree"]);
            Assert.Equal(row.AddressCountryCode, m["AddressCountryCode"]);
            Assert.Equal(row.FilerCategory, m["FilerCategory"]);
            Assert.Equal(row.ReportingPeriod, m["ReportingPeriod"]);
            Assert.Equal(row.MessageWarning, m["Warning"]);
            Assert.Equal(row.MessageContact, m["Contact"]);
            Assert.Equal("MSG", m["MessageRefId"]);
            Assert.Equal("2026-01-01T19:04:05", m["Timestamp"]);
            Assert.Equal("DOC-FI", m["DocRefId_ReportingFI"]);
            Assert.Equal("DOC-NIL", m["DocRefId_NilReport"]);
            Assert.Equal("FATCA1", m["DocTypeIndic_NilReport"]);
            Assert.Equal("yes", m["NoAccountToReport"]);
            // A new message carries no correction references, so no element name containing Corr
            // may appear.
            Assert.DoesNotContain("Corr", xml);
        }

        [Fact]
        public void WarningAndContactAppearOnlyWhenTheRowHasThem()
        {
            // Relies on Sample.Pfx having neither a warning nor a contact value.
            var xml = FatcaNilPayloadBuilder.BuildPayloadXml(Sample.Pfx, "MSG", "A", "B", At, "FATCA1", null, null, null);

            Assert.DoesNotContain("Warning", xml);
            Assert.DoesNotContain("Contact", xml);
        }

        [Fact]
        public void AmendOfAJobFolderCarriesTheEarlierIdsAsCorrIds()
        {
            var row = Sample.Pem;
            var job = Sample.NewFolder();
            Sample.NewMessagePackage(row, job);

            // Reads the IDs back from the unsigned payload that Sample wrote into the job folder,
            // so the test follows what was actually packaged.
            var previous = FatcaUnsignedPayloadFields.ExtractFromXml(File.ReadAllText(FatcaUnsignedPayloadLocator.FindUnsignedPayloadXml(job)));
            var expected = FatcaUnsignedPayloadFields.BuildExpectedMap(row, "MSG-2", "FI-2", "NIL-2", At, "FATCA4",
                previous["MessageRefId"], previous["DocRefId_ReportingFI"], previous["DocRefId_NilReport"]);

            Assert.Equal("MSG-1", expected["CorrMessageRefId"]);
            // The Corr DocRefIds are expected as the GIIN, a dot and the earlier suffix, while
            // CorrMessageRefId is the bare earlier MessageRefId.
            Assert.Equal(row.Giin + ".FI-1", expected["CorrDocRefId_ReportingFI"]);
            Assert.Equal(row.Giin + ".NIL-1", expected["CorrDocRefId_NilReport"]);
            Assert.Equal("FATCA4", expected["DocTypeIndic_ReportingFI"]);
            Assert.Equal("MSG-2", expected["MessageRefId"]);
        }

        [Fact]
        public void LocatorRefusesAFolderWithNoOrTwoUnsignedPayloads()
        {
            var dir = Sample.NewFolder();
            // An empty folder fails with a message that names the missing file pattern.
            Assert.Contains("No *_Payload_unsigned.xml", Assert.Throws<ArgumentException>(() => FatcaUnsignedPayloadLocator.FindUnsignedPayloadXml(dir)).Message);

            File.WriteAllText(Path.Combine(dir, "A_Payload_unsigned.xml"), "<a/>");
            File.WriteAllText(Path.Combine(dir, "B_Payload_unsigned.xml"), "<a/>");
            // Two matching files are refused as well, and the message reports the count as (2).
            Assert.Contains("(2)", Assert.Throws<ArgumentException>(() => FatcaUnsignedPayloadLocator.FindUnsignedPayloadXml(dir)).Message);
        }
    }
}
