/*
 * Starts the WinForms application. A static constructor hooks an assembly resolver that loads
 * missing libraries from a lib folder. Main then registers the code-page encodings so that legacy
 * .xls files can be decoded, and checks that the workbook at AppPaths.ExcelPath exists. It loads
 * the workbook through FatcaReportingRepository and only then opens MainForm with the loaded
 * table. A missing or unreadable workbook shows an error box and exits without opening any window.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using ExcelDataReader;
using FatcaNilReporter.Domain;
using FatcaNilReporter.Repo;

namespace FatcaNilReporter
{
    internal static class Program
    {
        /// <summary>
        /// This runs before Main, so the resolver is already registered when Main first touches
        /// ExcelDataReader or repository types.
        /// </summary>
        static Program()
        {
            // 从本机 lib\ 加载第三方库
            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssemblyFromLib;
        }

        [STAThread]
        private static void Main()
        {
            // This must happen before any workbook is read; without it, code-page text in .xls
            // files cannot be decoded.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            if (!File.Exists(AppPaths.ExcelPath))
            {
                MessageBox.Show(
                    $"Could not find \"fatca_reporting_entity.xlsx\" next to the application executable.\nPath:\n{AppPaths.ExcelPath}",
                    "fatca_reporting_entity.xlsx error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return;
            }

            FatcaReportingTable table;
            try
            {
                table = FatcaReportingRepository.Load(AppPaths.ExcelPath);
            }
            catch (Exception ex)
            {
                // Only the exception message is shown, and returning here ends the process because
                // Application.Run is never reached.
                MessageBox.Show(ex.Message, "fatca_reporting_entity.xlsx error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            Application.Run(new MainForm(table));
        }

        /// <summary>
        /// Returns null so the runtime reports its normal load failure in three cases: satellite
        /// requests for a specific culture, a missing lib\&lt;Name&gt;.dll, and any exception while
        /// resolving. Otherwise it loads the DLL from the lib folder under the application base
        /// directory.
        /// </summary>
        private static Assembly? ResolveAssemblyFromLib(object? sender, ResolveEventArgs args)
        {
            try
            {
                var requested = new AssemblyName(args.Name);
                if (!string.IsNullOrEmpty(requested.CultureName) &&
                    !string.Equals(requested.CultureName, "neutral", StringComparison.OrdinalIgnoreCase))
                    return null;

                var path = Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "lib",
                    requested.Name + ".dll");
                if (!File.Exists(path))
                    return null;

                return Assembly.LoadFrom(Path.GetFullPath(path));
            }
            catch
            {
                return null;
            }
        }
    }
}
