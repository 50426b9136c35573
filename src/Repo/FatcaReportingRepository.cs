/*
 * Reads the first worksheet of an .xls or .xlsx workbook and treats row 1 as a header row. Headers
 * are matched to columns by name, ignoring case, and every name in RequiredHeaders must be
 * present. Each later row becomes a FatcaReportingRow. Rows with a blank giin are skipped and a
 * repeated giin aborts the load. The result keeps the rows in sheet order, offers a lookup keyed
 * by giin, and records the workbook's folder.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using ExcelDataReader;
using FatcaNilReporter.Domain;

namespace FatcaNilReporter.Repo;

/// <summary>
/// 从 Excel 文件加载行，并按 giin 列建立索引以便查询。
/// 支持 .xls 与 .xlsx。
/// </summary>
public static class FatcaReportingRepository
{
    public const string DefaultFileName = "fatca_reporting_entity.xls";

    // 第 1 行表头必须包含的列名
    private static readonly string[] RequiredHeaders =
    {
        "giin", "fi_name", "res_country_code", "address_country_code", "address_free", "filer_category",
        "transmitting_country", "receiving_country", "message_type", "reporting_period", "message_warning", "message_contact",
        "tax_year", "fatca_entity_receiver_id", "fatca_ent_communication_type_cd",
        "ffi_private_key_path", "ffi_private_key_passphrase", "ffi_certificate_path", "irs_certificate_path",
        "record_label", "notes"
    };

    /// <summary>
    /// A null, blank or nonexistent path throws FileNotFoundException. Any extension other than
    /// .xls or .xlsx, compared case-insensitively, throws NotSupportedException.
    /// </summary>
    public static FatcaReportingTable Load(string excelPath)
    {
        if (string.IsNullOrWhiteSpace(excelPath) || !File.Exists(excelPath))
            throw new FileNotFoundException("Excel file not found", excelPath);

        var ext = Path.GetExtension(excelPath).ToLowerInvariant();
        if (ext == ".xlsx")
            return LoadXlsx(excelPath);
        if (ext == ".xls")
            return LoadXls(excelPath);
        throw new NotSupportedException("Only .xls and .xlsx are supported.");
    }

    private static FatcaReportingTable LoadXlsx(string path)
    {
        return LoadByExcelDataReader(path);
    }

    private static FatcaReportingTable LoadXls(string path)
    {
        return LoadByExcelDataReader(path);
    }

    private static FatcaReportingTable LoadByExcelDataReader(string path)
    {
        using var fs = File.OpenRead(path);
        using var reader = ExcelReaderFactory.CreateReader(fs);
        // UseHeaderRow is false, so the header stays as data row 0 and is mapped by the code below
        // rather than by the library.
        var ds = reader.AsDataSet(new ExcelDataSetConfiguration
        {
            ConfigureDataTable = _ => new ExcelDataTableConfiguration { UseHeaderRow = false }
        });
        if (ds.Tables.Count == 0)
            throw new InvalidDataException("Worksheet is empty");
        var t = ds.Tables[0];
        if (t.Rows.Count < 1)
            throw new InvalidDataException("No header row");

        // Maps header text to a 1-based column number, which Cell turns back into 0-based. Blank
        // header cells are ignored, and if the same name appears twice the rightmost column wins.
        var col = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int c = 0; c < t.Columns.Count; c++)
        {
            var v = t.Rows[0][c];
            var h = v == null || v == DBNull.Value ? "" : Convert.ToString(v, CultureInfo.InvariantCulture)!.Trim();
            if (h.Length > 0)
                col[h] = c + 1;
        }

        // Fails on the first missing required header, before any data row is read.
        ValidateHeaders(col);

        var list = new List<FatcaReportingRow>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var byGiin = new Dictionary<string, FatcaReportingRow>(StringComparer.OrdinalIgnoreCase);

        // Starts at 1 to skip the header row.
        for (int r = 1; r < t.Rows.Count; r++)
        {
            var row = ReadRowFromDataTable(t, r, col);
            var giin = row.Giin.Trim();
            if (giin.Length == 0)
                continue;

            // The comparison ignores case, so "AB12" and "ab12" count as duplicates, and the whole
            // load fails instead of keeping either row.
            if (!seen.Add(giin))
                throw new InvalidDataException("Duplicate giin value: " + giin);

            list.Add(row);
            byGiin[giin] = row;
        }

        // Falls back to "." when the full path has no parent directory.
        var dir = Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".";
        return new FatcaReportingTable(list, byGiin, dir);
    }

    private static void ValidateHeaders(Dictionary<string, int> headerMap)
    {
        foreach (var need in RequiredHeaders)
        {
            if (!headerMap.ContainsKey(need))
                throw new InvalidDataException($"Row 1 is missing header column \"{need}\"");
        }
    }

    private static FatcaReportingRow ReadRowFromDataTable(DataTable t, int rowIndex, Dictionary<string, int> col)
    {
        // Empty cells become "", date cells become yyyy-MM-dd text, and other values use invariant
        // formatting and are trimmed. For example, the number 2.5 becomes "2.5" whatever the
        // machine's locale.
        string Cell(string h)
        {
            int ci = col[h] - 1;
            var v = t.Rows[rowIndex][ci];
            if (v == null || v == DBNull.Value)
                return "";
            if (v is DateTime dt)
                return dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return Convert.ToString(v, CultureInfo.InvariantCulture)?.Trim() ?? "";
        }

        // The arguments are positional, so this order alone decides which column feeds which field
        // of the row.
        return new FatcaReportingRow(
            Cell("giin"), Cell("fi_name"), Cell("res_country_code"), Cell("address_country_code"),
            Cell("address_free"), Cell("filer_category"), Cell("transmitting_country"), Cell("receiving_country"),
            Cell("message_type"), Cell("reporting_period"), Cell("message_warning"), Cell("message_contact"),
            Cell("tax_year"), Cell("fatca_entity_receiver_id"), Cell("fatca_ent_communication_type_cd"),
            Cell("ffi_private_key_path"), Cell("ffi_private_key_passphrase"), Cell("ffi_certificate_path"),
            Cell("irs_certificate_path"), Cell("record_label"), Cell("notes"));
    }
}

/// <summary>按原顺序与按 giin 索引的行，以及 Excel 文件所在目录。</summary>
public sealed class FatcaReportingTable
{
    /// <summary>
    /// Stores the given collections as they are; the repository supplies the row list and the giin
    /// lookup, both built from the same rows.
    /// </summary>
    public FatcaReportingTable(
        IReadOnlyList<FatcaReportingRow> rowsInOrder,
        IReadOnlyDictionary<string, FatcaReportingRow> byGiin,
        string xlsParentDirectory)
    {
        RowsInOrder = rowsInOrder;
        ByGiin = byGiin;
        XlsParentDirectory = xlsParentDirectory;
    }

    public IReadOnlyList<FatcaReportingRow> RowsInOrder { get; }

    public IReadOnlyDictionary<string, FatcaReportingRow> ByGiin { get; }

    public string XlsParentDirectory { get; }
}
