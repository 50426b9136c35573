/*
 * Displays a pretty-printed unsigned payload next to its message and document reference IDs, and
 * turns the box's current text into an IDES package inside a fresh job folder. The constructor
 * fixes the row and the correction flag. OnGenerate later reads both together with the text box,
 * which the edit button may have made writable. The tax year is parsed before anything touches
 * disk. Any failure while creating the folder, writing the file or packaging is shown in a message
 * box instead of being thrown.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;
using FatcaNilReporter.Domain;
using FatcaNilReporter.Packaging;

namespace FatcaNilReporter.Dialogs
{
    /// <summary>
    /// Shows a generated unsigned payload with its IDs, and turns it into an IDES package in a new
    /// job folder <c>data/&lt;GIIN&gt;/&lt;UTC timestamp&gt;/</c>.
    /// </summary>
    public sealed class FatcaGeneratePayloadForm : Form
    {
        /// <summary>
        /// Supplies the GIIN and tax year for the job folder and is passed whole to the package
        /// builder; it is never null, because the constructor throws otherwise.
        /// </summary>
        private readonly FatcaReportingRow _row;

        /// <summary>
        /// Amend and void hide the edit button; their payloads correct an earlier message, so the
        /// package metadata carries FileRevisionInd true.
        /// </summary>
        private readonly bool _isCorrection;

        /// <summary>
        /// Starts read-only from XmlViewer; only the edit button's click makes it writable, and
        /// nothing sets it back to read-only.
        /// </summary>
        private readonly TextBox _xmlBox = XmlViewer();

        /// <summary>Read-only monospace box filling its parent, for XML; the reply dialog uses it too.</summary>
        internal static TextBox XmlViewer() => new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            Dock = DockStyle.Fill,
            Font = new Font(FontFamily.GenericMonospace, 9f)
        };

        private readonly Button _btnEditXml = new Button { Text = "Edit XML" };
        private readonly Button _btnGenerate = new Button { Text = "Generate package" };
        private readonly Button _btnClose = new Button { Text = "Close" };

        /// <summary>
        /// Builds the layout once. The three ID values are only displayed, never stored, so
        /// OnGenerate packages whatever text the box holds rather than these IDs.
        /// </summary>
        public FatcaGeneratePayloadForm(
            FatcaReportingRow row,
            string xml,
            string messageRefId,
            string docRefIdReportingFi,
            string docRefIdNilReport,
            bool hideEncryptedEditButtons,
            string formTitle)
        {
            _row = row ?? throw new ArgumentNullException(nameof(row));
            // The same flag that hides the edit button marks the package as a revision, so a
            // correction payload cannot be hand-edited in this dialog.
            _isCorrection = hideEncryptedEditButtons;
            Text = formTitle;
            ClientSize = new Size(900, 700);
            StartPosition = FormStartPosition.CenterParent;

            var ids = new TableLayoutPanel { ColumnCount = 2, Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8) };
            // Each call adds a label and then a text box, so the two-column table fills row by row
            // in call order.
            void IdRow(string label, string value)
            {
                ids.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
                ids.Controls.Add(new TextBox { Text = value, ReadOnly = true, Width = 560 });
            }
            IdRow("MessageRefId", messageRefId);
            IdRow("DocRefId (ReportingFI)", docRefIdReportingFi);
            IdRow("DocRefId (NilReport)", docRefIdNilReport);

            // Formatting happens once here, so the pretty-printed form, not the original string,
            // is what OnGenerate writes and later signs.
            _xmlBox.Text = XmlFormatting.PrettyPrint(xml);

            _btnEditXml.Visible = !hideEncryptedEditButtons;
            _btnEditXml.Click += (_, _) => _xmlBox.ReadOnly = false;
            _btnGenerate.Click += (_, _) => OnGenerate();
            _btnClose.Click += (_, _) => Close();

            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(8) };
            foreach (var b in new[] { _btnEditXml, _btnGenerate, _btnClose })
            {
                UiButtonStyle.Apply(b);
                bottom.Controls.Add(b);
            }

            var xmlPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
            xmlPanel.Controls.Add(_xmlBox);

            // Docked controls are laid out in reverse order of addition, so the fill panel added
            // first gets the space left over after the top ID table and the bottom button bar.
            Controls.Add(xmlPanel);
            Controls.Add(ids);
            Controls.Add(bottom);
        }

        private void OnGenerate()
        {
            // Checked before any folder is created, so a non-numeric tax_year such as "20x5"
            // leaves no empty job folder behind.
            if (!int.TryParse(_row.TaxYear.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var taxYear))
            {
                MessageBox.Show(this, "tax_year is not a number: \"" + _row.TaxYear + "\"", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            try
            {
                var giin = _row.Giin.Trim();
                // The UTC stamp has an eight-digit date, a 'T', time down to milliseconds and a
                // trailing 'Z', so two clicks even a second apart land in different folders under
                // the same GIIN.
                var jobFolder = Path.Combine(AppPaths.PackageOutputBaseDirectory, giin,
                    DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmssfff'Z'", CultureInfo.InvariantCulture));
                Directory.CreateDirectory(jobFolder);

                // The box's text is what gets signed, so an edited payload is packaged as edited.
                var unsignedPath = Path.Combine(jobFolder, giin + "_Payload_unsigned.xml");
                // UTF8Encoding(false) writes no byte-order mark, so the file begins directly with
                // the XML text.
                File.WriteAllText(unsignedPath, _xmlBox.Text, new UTF8Encoding(false));

                // The builder reads the payload from unsignedPath, so the file must be written
                // first; the value it returns is shown to the user as the created package.
                var pkg = FatcaIdesPackageBuilder.BuildFromUnsignedXmlAndPack(unsignedPath, jobFolder, _row, taxYear, _isCorrection, null);
                MessageBox.Show(this, "IDES package created:\n" + pkg, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Only the exception message is shown, and the job folder with whatever was
                // already written stays in place.
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
