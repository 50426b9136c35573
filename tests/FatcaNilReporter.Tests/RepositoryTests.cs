/*
 * Loads the shipped sheet and two broken sheets from the Data folder beside the executable. Checks
 * row order, the GIIN lookup and the InvalidDataException messages.
 */
using System.IO;
using System.Linq;
using FatcaNilReporter.Repo;
using Xunit;

namespace FatcaNilReporter.Tests
{
    public class RepositoryTests
    {
        [Fact]
        public void ShippedSheetLoadsRowsInSheetOrderWithCaseInsensitiveLookup()
        {
            var table = Sample.Table;

            Assert.Equal(new[] { "A1B2C3.00001.ME.702", "D4E5F6.00002.SL.344" }, table.RowsInOrder.Select(r => r.Giin));
            // The lowercase key finds the very same row object, so the lookup ignores case and
            // holds the rows themselves.
            var row = table.ByGiin["a1b2c3.00001.me.702"];
            Assert.Same(table.RowsInOrder[0], row);
            Assert.Equal("2025", row.TaxYear);
            Assert.Equal("certs/entity1_ffi_key.pem", row.FfiPrivateKeyPath);
            // Empty cells read back as "".
            Assert.Equal("", table.RowsInOrder[1].MessageWarning);
        }

        [Fact]
        public void SheetWithoutAHeaderColumnFailsNamingIt()
        {
            var ex = Assert.Throws<InvalidDataException>(() => FatcaReportingRepository.Load(Path.Combine(AppPaths.ExeDirectory, "Data", "missing_header.xlsx")));
            // The message names the missing column in quotes.
            Assert.Contains("\"tax_year\"", ex.Message);
        }

        [Fact]
        public void SheetWithARepeatedGiinFails()
        {
            var ex = Assert.Throws<InvalidDataException>(() => FatcaReportingRepository.Load(Path.Combine(AppPaths.ExeDirectory, "Data", "duplicate_giin.xlsx")));
            Assert.Contains("Duplicate giin", ex.Message);
        }
    }
}
