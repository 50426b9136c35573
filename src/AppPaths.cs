using System;
using System.IO;
using System.Reflection;

namespace FatcaNilReporter
{
    /// <summary>Shared paths next to the executable.</summary>
    public static class AppPaths
    {
        /// <summary>
        /// File name looked up directly beside the executable; relocating the executable means
        /// moving the spreadsheet with it.
        /// </summary>
        public const string ExcelFileName = "fatca_reporting_entity.xlsx";

        /// <summary>Payload and package ZIPs are written under <c>data/&lt;GIIN&gt;/…</c> beside the executable.</summary>
        public const string DataDirectoryName = "data";

        /// <summary>Folder documented as the parent of <c>data/</c> — directory containing this assembly.</summary>
        public static string ExeDirectory =>
            Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? Environment.CurrentDirectory;

        /// <summary>Full path to <c>fatca_reporting_entity.xlsx</c>.</summary>
        public static string ExcelPath => Path.Combine(ExeDirectory, ExcelFileName);

        /// <summary>Root folder for generated message output (<c>data/&lt;GIIN&gt;/</c>…).</summary>
        public static string PackageOutputBaseDirectory =>
            Path.Combine(ExeDirectory, DataDirectoryName);

        /// <summary>
        /// Safe to call repeatedly; CreateDirectory does nothing when the folder already exists and
        /// also creates missing parents.
        /// </summary>
        public static void EnsureDataDirectory()
        {
            Directory.CreateDirectory(PackageOutputBaseDirectory);
        }
    }
}
