/*
 * Reads an IRS reply for one entity. The user picks a GIIN from the loaded table, and each Unpack
 * click looks up that row, loads its key, and hands the ZIP to FatcaIdesReplyUnpacker with fresh
 * work and output folders. Progress lines from the unpacker arrive through Log into a box that
 * keeps growing across runs. On success the payload's path and pretty-printed XML are shown. Any
 * failure is logged and shown in a message box, and the form stays open for another try.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using FatcaNilReporter.Crypto;
using FatcaNilReporter.Domain;
using FatcaNilReporter.Repo;
using FatcaNilReporter.Unpkg;

namespace FatcaNilReporter.Dialogs
{
    /// <summary>
    /// Unpacks an IRS reply ZIP with the FFI private key of the chosen entity, verifies its
    /// signature unless told to skip, and shows the notification XML.
    /// </summary>
    public sealed class FatcaReplyUnpackForm : Form
    {
        private readonly string _replyZipPath;
        private readonly FatcaReportingTable _table;

        /// <summary>
        /// DropDownList allows only GIINs from the table, listed in the table's row order.
        /// </summary>
        private readonly ComboBox _giinCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 360 };
        private readonly CheckBox _skipSignature = new CheckBox { Text = "Skip signature verification", AutoSize = true };
        private readonly TextBox _log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Top, Height = 200 };
        private readonly TextBox _xmlPath = new TextBox { ReadOnly = true, Dock = DockStyle.Top };
        private readonly TextBox _xml = FatcaGeneratePayloadForm.XmlViewer();

        /// <summary>
        /// A null currentRow leaves nothing selected, so Unpack fails until a GIIN is picked.
        /// </summary>
        public FatcaReplyUnpackForm(string replyZipPath, FatcaReportingTable table, FatcaReportingRow? currentRow)
        {
            _replyZipPath = replyZipPath ?? throw new ArgumentNullException(nameof(replyZipPath));
            _table = table ?? throw new ArgumentNullException(nameof(table));
            Text = "Read reply";
            ClientSize = new Size(900, 720);
            StartPosition = FormStartPosition.CenterParent;

            foreach (var r in _table.RowsInOrder)
                _giinCombo.Items.Add(r.Giin);
            if (currentRow != null)
                _giinCombo.SelectedItem = currentRow.Giin;

            var btnUnpack = new Button { Text = "Unpack" };
            var btnClose = new Button { Text = "Close" };
            btnUnpack.Click += (_, _) => OnUnpack();
            btnClose.Click += (_, _) => Close();
            UiButtonStyle.Apply(btnUnpack);
            UiButtonStyle.Apply(btnClose);

            // The two columns fill left to right in pairs, and the empty label in the third pair
            // keeps the checkbox in the value column.
            var top = new TableLayoutPanel { ColumnCount = 2, Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8) };
            top.Controls.Add(new Label { Text = "Reply ZIP", AutoSize = true, Anchor = AnchorStyles.Left });
            top.Controls.Add(new TextBox { Text = replyZipPath, ReadOnly = true, Width = 700 });
            top.Controls.Add(new Label { Text = "GIIN (its FFI key opens the reply)", AutoSize = true, Anchor = AnchorStyles.Left });
            top.Controls.Add(_giinCombo);
            top.Controls.Add(new Label());
            top.Controls.Add(_skipSignature);

            // Docked last-added first: the log on top, the XML's path under it, the XML filling the rest.
            var output = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 0, 8, 0) };
            output.Controls.Add(_xml);
            output.Controls.Add(_xmlPath);
            output.Controls.Add(_log);

            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(8) };
            bottom.Controls.Add(btnUnpack);
            bottom.Controls.Add(btnClose);

            // Bottom and top are added after the output panel, so they are docked first and the
            // output fills the space between them.
            Controls.Add(output);
            Controls.Add(top);
            Controls.Add(bottom);
        }

        private void Log(string line) => _log.AppendText(line + Environment.NewLine);

        private void OnUnpack()
        {
            // These are cleared before anything can fail, so an error never leaves an earlier
            // result on screen.
            _xml.Clear();
            _xmlPath.Clear();
            try
            {
                // No selection becomes "", and any GIIN the table does not hold ends here with the
                // select message, which is caught below.
                var giin = _giinCombo.SelectedItem?.ToString()?.Trim() ?? "";
                if (!_table.ByGiin.TryGetValue(giin, out var row))
                    throw new InvalidOperationException("Please select a GIIN.");

                // New work and output folders beside the ZIP, named after it, for every run.
                var dir = Path.GetDirectoryName(Path.GetFullPath(_replyZipPath)) ?? ".";
                // The UTC stamp down to milliseconds gives each run its own _work and _out folders
                // beside the ZIP, named after the ZIP's file name.
                var name = Path.GetFileNameWithoutExtension(_replyZipPath) + "_" +
                           DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmssfff'Z'", CultureInfo.InvariantCulture);

                // The key is disposed when OnUnpack returns, after the unpacker is done with it.
                using var key = FfiSigningCredentials.LoadRsaForReplyUnpack(row);
                var result = FatcaIdesReplyUnpacker.Unpack(
                    _replyZipPath,
                    Path.Combine(dir, name + "_work"),
                    Path.Combine(dir, name + "_out"),
                    key,
                    _skipSignature.Checked,
                    Log);

                _xmlPath.Text = result.PayloadXmlPath;
                _xml.Text = XmlFormatting.PrettyPrint(result.PayloadXmlUtf8);
            }
            catch (Exception ex)
            {
                Log("Error: " + ex.Message);
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
