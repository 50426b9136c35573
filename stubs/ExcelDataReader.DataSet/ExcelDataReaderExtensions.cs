// Stand-in for the NuGet package ExcelDataReader.DataSet, which the NuGet registry here does not
// serve. It holds only what FatcaReportingRepository calls: AsDataSet with ConfigureDataTable and
// UseHeaderRow. Each sheet is read through IExcelDataReader into one DataTable of the DataSet.
using System;
using System.Data;

namespace ExcelDataReader
{
    /// <summary>Settings for <see cref="ExcelDataReaderExtensions.AsDataSet"/>.</summary>
    public class ExcelDataSetConfiguration
    {
        /// <summary>Called once per sheet, before the sheet is read.</summary>
        public Func<IExcelDataReader, ExcelDataTableConfiguration>? ConfigureDataTable { get; set; }
    }

    /// <summary>Settings for one sheet's table.</summary>
    public class ExcelDataTableConfiguration
    {
        /// <summary>When true, the first row names the columns instead of becoming a data row.</summary>
        public bool UseHeaderRow { get; set; }
    }

    public static class ExcelDataReaderExtensions
    {
        /// <summary>Reads every sheet into a table of its own; cells keep the reader's values, empty cells are DBNull.</summary>
        public static DataSet AsDataSet(this IExcelDataReader self, ExcelDataSetConfiguration? configuration = null)
        {
            var ds = new DataSet();
            do
            {
                var headerRow = configuration?.ConfigureDataTable?.Invoke(self)?.UseHeaderRow ?? false;
                var table = new DataTable(self.Name);
                while (self.Read())
                {
                    while (table.Columns.Count < self.FieldCount)
                        table.Columns.Add(headerRow ? Convert.ToString(self.GetValue(table.Columns.Count)) : null, typeof(object));
                    if (headerRow)
                    {
                        headerRow = false;
                        continue;
                    }

                    var row = table.NewRow();
                    for (int i = 0; i < self.FieldCount; i++)
                        row[i] = self.GetValue(i) ?? DBNull.Value;
                    table.Rows.Add(row);
                }

                ds.Tables.Add(table);
            } while (self.NextResult());

            return ds;
        }
    }
}
