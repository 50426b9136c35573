/*
 * Shows one reporting-entity row from the workbook, chosen by GIIN, in read-only boxes, and starts
 * the new, amend, void and read-reply flows. The constructor fills the GIIN combo from the loaded
 * table, builds a two-column layout and leaves nothing selected. Every selection change goes
 * through OnGiinSelectionChanged, which resets the generated-ID display and either copies the
 * matching row into the boxes through ApplyRow, setting _currentRow, or clears them. New message
 * builds payload XML with fresh uppercase GUID-based IDs and opens a generation dialog. Amend and
 * void first read the reference IDs from an earlier unsigned payload in a job folder, show a field
 * diff for confirmation, then build a payload that points back at those IDs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using FatcaNilReporter.Dialogs;
using FatcaNilReporter.Domain;
using FatcaNilReporter.Logging;
using FatcaNilReporter.Nil;
using FatcaNilReporter.Repo;

namespace FatcaNilReporter
{
    /// <summary>
    /// Main window; all flows read the selected GIIN from the combo and the entity data from
    /// _currentRow, so both must agree before any flow starts.
    /// </summary>
    public sealed class MainForm : Form
    {
        /// <summary>Public help page for FATCA Nil Reporter.</summary>
        private const string HelpUrl = "https://docs.example/fatcanilreporter-help.html";

        /// <summary>Constant UI hint; actual ref IDs are always regenerated on new message, amend, or void.</summary>
        public const string AutoGenerateLabel = "AutoGenerate";

        /// <summary>
        /// Replaced as a whole by OnRefreshFromExcel; the combo items and _currentRow are rebuilt
        /// from the new table afterwards, never patched in place.
        /// </summary>
        private FatcaReportingTable _table;

        /// <summary>Selected row for <see cref="OnNewReport"/> (<c>null</c> until GIIN is chosen / Refresh from Excel).</summary>
        private FatcaReportingRow _currentRow;

        /// <summary>
        /// True only while refresh rebuilds the combo, so Items.Clear and re-selection do not each
        /// trigger OnGiinSelectionChanged; refresh then calls it once itself.
        /// </summary>
        private bool _suppressGiinComboEvents;

        /// <summary>Last values generated for the message XML.</summary>
        private string _lastMessageRefId = "";
        /// <summary>
        /// Like _lastMessageRefId, these are emptied on every GIIN change and overwritten with the
        /// IDs used by the most recent new, amend or void payload.
        /// </summary>
        private string _lastDocRefIdReportingFi = "";
        private string _lastDocRefIdNilReport = "";
        private string _lastSenderFileId = "";

        /// <summary>
        /// Writes to fatca_nil.log beside the executable; created in the constructor before any
        /// handler can run.
        /// </summary>
        private readonly SimpleFileLogger _log;

        /// <summary>
        /// DropDownList blocks free typing, so SelectedItem is either one of the GIIN strings added
        /// from the table or null.
        /// </summary>
        private readonly ComboBox _giinCombo = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 360
        };

        /// <summary>
        /// Placed beside the combo in the form body rather than in the bottom button bar.
        /// </summary>
        private readonly Button _btnRefresh = new Button { Text = "Refresh" };
        private readonly Button _btnNewReport = new Button { Text = "New message" };
        private readonly Button _btnModifyReport = new Button { Text = "Amend message" };
        private readonly Button _btnDeleteReport = new Button { Text = "Void message" };
        private readonly Button _btnReadReply = new Button { Text = "Read reply" };
        private readonly Button _btnHelp = new Button { Text = "Help" };
        private readonly Button _btnClose = new Button { Text = "Close" };

        private static TextBox ReadOnlyBox(int approximateWidthChars)
        {
            // About 9 pixels per character, capped at 720: 48 gives 432, 4 gives 36, while 90
            // would give 810 and is cut to 720.
            var w = Math.Min(approximateWidthChars * 9, 720);
            // Read-only boxes still let the user select and copy text; the Control back colour
            // makes them look non-editable.
            return new TextBox { ReadOnly = true, Width = w, BackColor = SystemColors.Control };
        }

        /// <summary>
        /// Each box mirrors one column of the selected row; ApplyRow fills them and
        /// ClearExcelBackedFields empties them.
        /// </summary>
        private readonly TextBox _fiName = ReadOnlyBox(48);
        private readonly TextBox _resCountryCode = ReadOnlyBox(4);
        private readonly TextBox _addressCountryCode = ReadOnlyBox(4);
        private readonly TextBox _addressFree = ReadOnlyBox(48);
        private readonly TextBox _filerCategory = ReadOnlyBox(16);
        private readonly TextBox _transmittingCountry = ReadOnlyBox(4);
        private readonly TextBox _receivingCountry = ReadOnlyBox(4);
        private readonly TextBox _messageType = ReadOnlyBox(8);
        /// <summary>
        /// Never shows a real ID; ClearAutoGeneratedIds sets it to AutoGenerateLabel, as it does
        /// for the other three ID boxes.
        /// </summary>
        private readonly TextBox _messageRefId = ReadOnlyBox(40);
        private readonly TextBox _reportingPeriod = ReadOnlyBox(16);
        private readonly TextBox _messageWarning = ReadOnlyBox(32);
        private readonly TextBox _messageContact = ReadOnlyBox(32);
        private readonly TextBox _taxYear = ReadOnlyBox(8);
        private readonly TextBox _fatcaEntityReceiverId = ReadOnlyBox(24);
        private readonly TextBox _fatcaEntCommunicationTypeCd = ReadOnlyBox(8);
        private readonly TextBox _senderFileIdGenerated = ReadOnlyBox(40);
        private readonly TextBox _docRefIdReportingFi = ReadOnlyBox(48);
        private readonly TextBox _docRefIdNilReport = ReadOnlyBox(48);
        private readonly TextBox _ffiPrivateKeyPath = ReadOnlyBox(40);
        private readonly TextBox _ffiPrivateKeyPassphrase = ReadOnlyBox(24);
        private readonly TextBox _ffiCertificatePath = ReadOnlyBox(40);
        private readonly TextBox _irsCertificatePath = ReadOnlyBox(40);

        /// <summary>
        /// These two also come from the row, but the layout marks them optional.
        /// </summary>
        private readonly TextBox _recordLabel = ReadOnlyBox(32);
        private readonly TextBox _notes = ReadOnlyBox(48);

        public MainForm(FatcaReportingTable table)
        {
            // Fails fast on a null table because the combo is filled from it a few lines below.
            _table = table ?? throw new ArgumentNullException(nameof(table));
            Text = "FATCA Nil Report — v" + Application.ProductVersion;
            MinimumSize = new Size(1024, 820);
            ClientSize = new Size(1056, 900);
            StartPosition = FormStartPosition.CenterScreen;

            // The log sits next to the executable, the same folder AppPaths uses for the workbook
            // and the data directory.
            _log = new SimpleFileLogger(System.IO.Path.Combine(AppPaths.ExeDirectory, "fatca_nil.log"));
            _log.Info("Started. Excel=" + AppPaths.ExcelPath);

            _btnRefresh.Click += (_, _) => OnRefreshFromExcel();
            _btnNewReport.Click += (_, _) => OnNewReport();
            _btnModifyReport.Click += (_, _) => OnModifyReport();
            _btnDeleteReport.Click += (_, _) => OnDeleteReport();
            _btnReadReply.Click += (_, _) => OnReadReply();
            _btnHelp.Click += (_, _) => OnHelp();
            _btnClose.Click += (_, _) => Close();

            UiButtonStyle.Apply(_btnRefresh);
            UiButtonStyle.Apply(_btnNewReport);
            UiButtonStyle.Apply(_btnModifyReport);
            UiButtonStyle.Apply(_btnDeleteReport);
            UiButtonStyle.Apply(_btnReadReply);
            UiButtonStyle.Apply(_btnHelp);
            UiButtonStyle.Apply(_btnClose);

            // Items are added in the table's row order, so the drop-down order follows the
            // workbook rather than being sorted.
            foreach (var r in _table.RowsInOrder)
                _giinCombo.Items.Add(r.Giin);
            // Subscribed after the items are added; from here on every selection change resets the
            // IDs and reloads the boxes.
            _giinCombo.SelectedIndexChanged += (_, _) => OnGiinSelectionChanged();

            // Start state: ID boxes show the placeholder and all row-backed boxes are empty with
            // _currentRow null, matching the empty selection set at the end of the constructor.
            ClearAutoGeneratedIds();

            ClearExcelBackedFields();

            var scroll = new Panel { AutoScroll = true, Dock = DockStyle.Fill, Padding = new Padding(8) };

            var formContent = BuildFormPanel();
            formContent.Dock = DockStyle.Top;
            // Width is taken from the scroll panel before the form is laid out; the table is
            // docked to the top and auto-sizes its height.
            formContent.Width = scroll.ClientSize.Width - 24;
            scroll.Controls.Add(formContent);

            // Auto-sizing bottom bar holds every action button except Refresh, which lives next to
            // the GIIN combo.
            var bottom = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(8),
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink
            };
            bottom.Controls.Add(_btnNewReport);
            bottom.Controls.Add(_btnModifyReport);
            bottom.Controls.Add(_btnDeleteReport);
            bottom.Controls.Add(_btnReadReply);
            bottom.Controls.Add(_btnHelp);
            bottom.Controls.Add(_btnClose);

            // The fill panel is added before the bottom-docked bar, so the bar claims its strip
            // first during docking and the scroll area fills only the space above it.
            Controls.Add(scroll);
            Controls.Add(bottom);

            // Begins with no GIIN chosen, so every flow shows its "select a GIIN" warning until
            // the user picks one.
            _giinCombo.SelectedIndex = -1;
        }

        private Panel BuildFormPanel()
        {
            // Two columns: labels in an auto-size column, fields in a column that takes the
            // remaining width.
            var layout = new TableLayoutPanel
            {
                ColumnCount = 2,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            // Shared row counter for the two local helpers; each call adds exactly one row and
            // advances it, so the order of calls below is the order on screen.
            var r = 0;
            void Section(string title)
            {
                // Section headings span both columns and get extra top margin to separate groups.
                var lbl = new Label
                {
                    Text = title,
                    Font = new Font(Font, FontStyle.Bold),
                    AutoSize = true,
                    Margin = new Padding(0, 12, 0, 4)
                };
                layout.Controls.Add(lbl, 0, r);
                layout.SetColumnSpan(lbl, 2);
                r++;
            }

            void Row(string label, Control field)
            {
                layout.Controls.Add(new Label
                {
                    Text = label,
                    AutoSize = true,
                    Anchor = AnchorStyles.Left,
                    Margin = new Padding(0, 4, 8, 4)
                }, 0, r);
                // The field is anchored left and right so it stretches with the percent-sized
                // second column.
                field.Margin = new Padding(0, 2, 0, 2);
                field.Anchor = AnchorStyles.Left | AnchorStyles.Right;
                layout.Controls.Add(field, 1, r);
                r++;
            }

            Section("FI & ReportingFI");
            // Combo and Refresh share one cell; WrapContents false keeps them on a single line
            // when the window narrows.
            var giinRow = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false };
            giinRow.Controls.Add(_giinCombo);
            giinRow.Controls.Add(_btnRefresh);
            Row("GIIN * (select)", giinRow);
            Row("FI name (Name) *", _fiName);
            Row("Country of residence (ResCountryCode) *", _resCountryCode);
            Row("Address country (Address CountryCode) *", _addressCountryCode);
            Row("Address (AddressFree) *", _addressFree);
            Row("FilerCategory *", _filerCategory);

            Section("MessageSpec");
            Row("TransmittingCountry *", _transmittingCountry);
            Row("ReceivingCountry *", _receivingCountry);
            Row("MessageType", _messageType);
            Row("MessageRefId (always shows AutoGenerate)", _messageRefId);
            Row("ReportingPeriod *", _reportingPeriod);
            Row("Warning (optional)", _messageWarning);
            Row("Contact (optional)", _messageContact);
            // Note rows use a Label as the field, so Row anchors and stretches it like a text box.
            Row("Note", new Label { Text = "Timestamp is set to current UTC when the payload XML is generated.", ForeColor = Color.DimGray, AutoSize = true });

            Section("Metadata");
            Row("TaxYear *", _taxYear);
            Row("FATCAEntityReceiverId *", _fatcaEntityReceiverId);
            Row("FATCAEntCommunicationTypeCd *", _fatcaEntCommunicationTypeCd);
            Row("SenderFileId (always shows AutoGenerate)", _senderFileIdGenerated);
            Row("Note", new Label { Text = "All fields except GIIN come from fatca_reporting_entity.xlsx (header row); this form is read-only.", ForeColor = Color.DimGray, AutoSize = true });

            Section("DocSpec");
            Row("DocRefId (ReportingFI) (always shows AutoGenerate)", _docRefIdReportingFi);
            Row("DocRefId (NilReport) (always shows AutoGenerate)", _docRefIdNilReport);

            Section("Signing & encryption (paths from Excel)");
            Row("FFI private key path *", _ffiPrivateKeyPath);
            Row("Private key password", _ffiPrivateKeyPassphrase);
            Row("FFI certificate (.crt / .pfx) *", _ffiCertificatePath);
            Row("IRS public certificate *", _irsCertificatePath);

            Section("Notes");
            Row("Record label (optional)", _recordLabel);
            Row("Notes (optional)", _notes);

            return layout;
        }

        private void OnRefreshFromExcel()
        {
            // Captured before reload because clearing the combo items loses the selection.
            var keepGiin = GetGiin().Trim();
            try
            {
                // On failure the old table, the combo and the displayed row stay as they were and
                // the error is shown and logged.
                _table = FatcaReportingRepository.Load(AppPaths.ExcelPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Failed to reload Excel", MessageBoxButtons.OK, MessageBoxIcon.Error);
                _log.Error("Failed to reload Excel", ex);
                return;
            }

            _suppressGiinComboEvents = true;
            try
            {
                _giinCombo.Items.Clear();
                foreach (var r in _table.RowsInOrder)
                    _giinCombo.Items.Add(r.Giin);

                // The GIIN is restored only if it is still a key in the reloaded table; otherwise
                // the selection is left empty.
                if (!string.IsNullOrEmpty(keepGiin) && _table.ByGiin.ContainsKey(keepGiin))
                    _giinCombo.SelectedItem = keepGiin;
                else
                    _giinCombo.SelectedIndex = -1;
            }
            finally
            {
                _suppressGiinComboEvents = false;
            }

            // Run once after the rebuild even if the same GIIN is kept, so the boxes show the
            // reloaded values and the generated IDs reset; if the GIIN disappeared, the fields are
            // cleared.
            OnGiinSelectionChanged();
            _log.Info("Excel reloaded");
        }

        /// <summary>
        /// Resets both the stored IDs and the four ID boxes; the boxes only ever display the
        /// placeholder, never the values held in the _last fields.
        /// </summary>
        private void ClearAutoGeneratedIds()
        {
            _lastMessageRefId = "";
            _lastDocRefIdReportingFi = "";
            _lastDocRefIdNilReport = "";
            _lastSenderFileId = "";
            _messageRefId.Text = AutoGenerateLabel;
            _senderFileIdGenerated.Text = AutoGenerateLabel;
            _docRefIdReportingFi.Text = AutoGenerateLabel;
            _docRefIdNilReport.Text = AutoGenerateLabel;
        }

        /// <summary>Clear Excel-backed fields when no row is loaded.</summary>
        private void ClearExcelBackedFields()
        {
            // Clearing _currentRow here is what makes the new, amend and void checks reject the
            // flow until a row is applied again.
            _currentRow = null;
            _fiName.Clear();
            _resCountryCode.Clear();
            _addressCountryCode.Clear();
            _addressFree.Clear();
            _filerCategory.Clear();
            _transmittingCountry.Clear();
            _receivingCountry.Clear();
            _messageType.Clear();
            _reportingPeriod.Clear();
            _messageWarning.Clear();
            _messageContact.Clear();
            _taxYear.Clear();
            _fatcaEntityReceiverId.Clear();
            _fatcaEntCommunicationTypeCd.Clear();
            _ffiPrivateKeyPath.Clear();
            _ffiPrivateKeyPassphrase.Clear();
            _ffiCertificatePath.Clear();
            _irsCertificatePath.Clear();
            _recordLabel.Clear();
            _notes.Clear();
        }

        private void OnGiinSelectionChanged()
        {
            // Ignores events raised while refresh rebuilds the combo items.
            if (_suppressGiinComboEvents)
                return;

            // Any selection change, including to the same or an empty GIIN, discards the
            // previously generated IDs.
            ClearAutoGeneratedIds();

            var giin = GetGiin().Trim();
            if (string.IsNullOrEmpty(giin))
            {
                ClearExcelBackedFields();
                return;
            }

            if (_table.ByGiin.TryGetValue(giin, out var row))
            {
                ApplyRow(row);
                return;
            }

            // A GIIN that is not in the table leaves no row loaded, so the flows refuse to run.
            ClearExcelBackedFields();
        }

        private void ApplyRow(FatcaReportingRow r)
        {
            // Set first; all generation flows read entity data from _currentRow rather than from
            // the text boxes.
            _currentRow = r;
            _fiName.Text = r.FiName;
            _resCountryCode.Text = r.ResCountryCode;
            _addressCountryCode.Text = r.AddressCountryCode;
            _addressFree.Text = r.AddressFree;
            _filerCategory.Text = r.FilerCategory;
            _transmittingCountry.Text = r.TransmittingCountry;
            _receivingCountry.Text = r.ReceivingCountry;
            _messageType.Text = r.MessageType;
            _reportingPeriod.Text = r.ReportingPeriod;
            _messageWarning.Text = r.MessageWarning;
            _messageContact.Text = r.MessageContact;
            _taxYear.Text = r.TaxYear;
            _fatcaEntityReceiverId.Text = r.FatcaEntityReceiverId;
            _fatcaEntCommunicationTypeCd.Text = r.FatcaEntCommunicationTypeCd;
            _ffiPrivateKeyPath.Text = r.FfiPrivateKeyPath;
            _ffiPrivateKeyPassphrase.Text = r.FfiPrivateKeyPassphrase;
            _ffiCertificatePath.Text = r.FfiCertificatePath;
            _irsCertificatePath.Text = r.IrsCertificatePath;
            _recordLabel.Text = r.RecordLabel;
            _notes.Text = r.Notes;
        }

        private string GetGiin()
        {
            var o = _giinCombo.SelectedItem;
            // Null selection yields "" so callers can test with string.IsNullOrEmpty; callers trim
            // again, which changes nothing.
            return o?.ToString()?.Trim() ?? "";
        }

        /// <summary>
        /// Format "D" gives the 36-character hyphenated form, uppercased, such as
        /// 3F2504E0-4F89-11D3-9A0C-0305E82C3301.
        /// </summary>
        private static string NewUpperUuid() => Guid.NewGuid().ToString("D").ToUpperInvariant();

        private void OnNewReport()
        {
            var giin = GetGiin();
            if (string.IsNullOrEmpty(giin))
            {
                MessageBox.Show(this, "Please select a GIIN.", "New message", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Covers a GIIN that is selected but missing from the table, since then
            // ClearExcelBackedFields left _currentRow null.
            if (_currentRow == null)
            {
                MessageBox.Show(this, "No reporting entity is loaded. Select a GIIN first.", "New message",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var msgRef = NewUpperUuid();
            // DocRefIds are the GIIN, a dot, then a new UUID: GIIN X gives "X.<UUID>", and the two
            // DocRefIds never share a UUID.
            var docFi = giin + "." + NewUpperUuid();
            var docNil = giin + "." + NewUpperUuid();
            var senderFile = NewUpperUuid();

            _lastMessageRefId = msgRef;
            _lastDocRefIdReportingFi = docFi;
            _lastDocRefIdNilReport = docNil;
            _lastSenderFileId = senderFile;

            var generatedAtUtc = DateTimeOffset.UtcNow;
            // FATCA1 marks original data; the three trailing nulls mean no corrected MessageRefId
            // or DocRefIds are referenced.
            var xml = FatcaNilPayloadBuilder.BuildPayloadXml(
                _currentRow,
                msgRef,
                docFi,
                docNil,
                generatedAtUtc,
                "FATCA1",
                null,
                null,
                null);

            // Only the new-message dialog is opened with hideEncryptedEditButtons false; amend and
            // void pass true.
            using (var dlg = new FatcaGeneratePayloadForm(_currentRow, xml, msgRef, docFi, docNil, hideEncryptedEditButtons: false,
                       formTitle: "New message (generate)"))
                dlg.ShowDialog(this);
        }

        /// <summary>Parent folder under <see cref="AppPaths.PackageOutputBaseDirectory"/> for the selected GIIN; user picks the job folder on Amend / Void.</summary>
        private bool TryPickJobFolderForGeneratedMessage(out string? selectedPath)
        {
            // Stays null unless the user confirms a folder, so callers use it only after a true
            // return.
            selectedPath = null;
            var giin = GetGiin().Trim();
            // Creates data and data/<GIIN> before the dialog so it can open there; the folders
            // remain even if the user cancels.
            AppPaths.EnsureDataDirectory();
            var giinDir = System.IO.Path.Combine(AppPaths.PackageOutputBaseDirectory, giin);
            System.IO.Directory.CreateDirectory(giinDir);

            using var folder = new FolderBrowserDialog
            {
                Description = "Select the job folder that contains the generated message",
                SelectedPath = giinDir
            };
            if (folder.ShowDialog(this) != DialogResult.OK)
                return false;

            selectedPath = folder.SelectedPath;
            return true;
        }

        private void OnModifyReport()
        {
            // Same GIIN and row checks that OnNewReport performs inline.
            if (!EnsureGiinAndRow("Amend message"))
                return;

            if (!TryPickJobFolderForGeneratedMessage(out var selectedFolder))
                return;

            string previousXmlPath;
            try
            {
                // Non-null here because the picker returned true; a folder with no usable unsigned
                // payload throws and its message is shown.
                previousXmlPath = FatcaUnsignedPayloadLocator.FindUnsignedPayloadXml(selectedFolder!);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Amend message", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            string prevXml;
            try
            {
                // Read as UTF-8; read and parse failures are reported separately so the user can
                // tell a missing file from bad XML.
                prevXml = System.IO.File.ReadAllText(previousXmlPath, System.Text.Encoding.UTF8);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not read file: " + ex.Message, "Amend message", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            Dictionary<string, string> prevMap;
            try
            {
                prevMap = FatcaUnsignedPayloadFields.ExtractFromXml(prevXml);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not parse XML: " + ex.Message, "Amend message", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // A missing key becomes "", which the check below rejects, so the corrected references
            // are never empty in the built payload.
            var correctedMessageRefId = prevMap.TryGetValue("MessageRefId", out var mr) ? mr.Trim() : "";
            var correctedDocReportingFi = prevMap.TryGetValue("DocRefId_ReportingFI", out var d1) ? d1.Trim() : "";
            var correctedDocNilReport = prevMap.TryGetValue("DocRefId_NilReport", out var d2) ? d2.Trim() : "";

            if (string.IsNullOrEmpty(correctedMessageRefId) ||
                string.IsNullOrEmpty(correctedDocReportingFi) ||
                string.IsNullOrEmpty(correctedDocNilReport))
            {
                MessageBox.Show(this,
                    "The previous payload does not contain MessageRefId or DocRefId (ReportingFI / NilReport).\nAmend submissions require Corr* elements pointing to the original message.",
                    "Amend message", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            var giin = GetGiin().Trim();
            // These IDs and this timestamp feed only the diff preview; the payload below gets its
            // own fresh IDs.
            var newMsgRef = NewUpperUuid();
            var newDocFi = giin + "." + NewUpperUuid();
            var newDocNil = giin + "." + NewUpperUuid();
            var newGen = DateTimeOffset.UtcNow;

            // FATCA4 marks amended data; the expected map carries the three IDs of the earlier
            // message as corrected references.
            var expected = FatcaUnsignedPayloadFields.BuildExpectedMap(
                _currentRow!,
                newMsgRef,
                newDocFi,
                newDocNil,
                newGen,
                "FATCA4",
                correctedMessageRefId,
                correctedDocReportingFi,
                correctedDocNilReport);

            using (var diff = new FatcaPayloadDiffForm(prevMap, expected))
            {
                // Anything other than OK in the diff dialog cancels the amend before any IDs are
                // stored or XML is built.
                if (diff.ShowDialog(this) != DialogResult.OK)
                    return;
            }

            var msgRef = NewUpperUuid();
            var docFi = giin + "." + NewUpperUuid();
            var docNil = giin + "." + NewUpperUuid();

            _lastMessageRefId = msgRef;
            _lastDocRefIdReportingFi = docFi;
            _lastDocRefIdNilReport = docNil;
            _lastSenderFileId = NewUpperUuid();

            var generatedAtUtc = DateTimeOffset.UtcNow;
            // Built with the same FATCA4 indicator and corrected references shown in the diff, but
            // with the newly generated message and document IDs.
            var xml = FatcaNilPayloadBuilder.BuildPayloadXml(
                _currentRow!,
                msgRef,
                docFi,
                docNil,
                generatedAtUtc,
                "FATCA4",
                correctedMessageRefId,
                correctedDocReportingFi,
                correctedDocNilReport);

            using (var dlg = new FatcaGeneratePayloadForm(_currentRow!, xml, msgRef, docFi, docNil, hideEncryptedEditButtons: true,
                       formTitle: "Amend message (generate)"))
                dlg.ShowDialog(this);
        }

        private void OnDeleteReport()
        {
            // Follows the same steps as OnModifyReport; the differences are the FATCA3 indicator,
            // the titles and the shorter missing-reference message.
            if (!EnsureGiinAndRow("Void message"))
                return;

            if (!TryPickJobFolderForGeneratedMessage(out var selectedFolder))
                return;

            string previousXmlPath;
            try
            {
                previousXmlPath = FatcaUnsignedPayloadLocator.FindUnsignedPayloadXml(selectedFolder!);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Void message", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            string prevXml;
            try
            {
                prevXml = System.IO.File.ReadAllText(previousXmlPath, System.Text.Encoding.UTF8);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not read file: " + ex.Message, "Void message", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            Dictionary<string, string> prevMap;
            try
            {
                prevMap = FatcaUnsignedPayloadFields.ExtractFromXml(prevXml);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not parse XML: " + ex.Message, "Void message", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            var correctedMessageRefId = prevMap.TryGetValue("MessageRefId", out var mr) ? mr.Trim() : "";
            var correctedDocReportingFi = prevMap.TryGetValue("DocRefId_ReportingFI", out var d1) ? d1.Trim() : "";
            var correctedDocNilReport = prevMap.TryGetValue("DocRefId_NilReport", out var d2) ? d2.Trim() : "";

            // All three earlier IDs are required, as for amend, because the void payload must
            // point back at each of them.
            if (string.IsNullOrEmpty(correctedMessageRefId) ||
                string.IsNullOrEmpty(correctedDocReportingFi) ||
                string.IsNullOrEmpty(correctedDocNilReport))
            {
                MessageBox.Show(this,
                    "The previous payload does not contain MessageRefId or DocRefId (ReportingFI / NilReport).",
                    "Void message", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            var giin = GetGiin().Trim();
            var newMsgRef = NewUpperUuid();
            var newDocFi = giin + "." + NewUpperUuid();
            var newDocNil = giin + "." + NewUpperUuid();
            var newGen = DateTimeOffset.UtcNow;

            // FATCA3 marks void data; as in amend, the IDs passed here are used only to build the
            // preview compared in the diff dialog.
            var expected = FatcaUnsignedPayloadFields.BuildExpectedMap(
                _currentRow!,
                newMsgRef,
                newDocFi,
                newDocNil,
                newGen,
                "FATCA3",
                correctedMessageRefId,
                correctedDocReportingFi,
                correctedDocNilReport);

            using (var diff = new FatcaPayloadDiffForm(prevMap, expected))
            {
                if (diff.ShowDialog(this) != DialogResult.OK)
                    return;
            }

            var msgRef = NewUpperUuid();
            var docFi = giin + "." + NewUpperUuid();
            var docNil = giin + "." + NewUpperUuid();

            _lastMessageRefId = msgRef;
            _lastDocRefIdReportingFi = docFi;
            _lastDocRefIdNilReport = docNil;
            _lastSenderFileId = NewUpperUuid();

            var generatedAtUtc = DateTimeOffset.UtcNow;
            // The void payload uses fresh IDs and references the earlier MessageRefId and both
            // earlier DocRefIds.
            var xml = FatcaNilPayloadBuilder.BuildPayloadXml(
                _currentRow!,
                msgRef,
                docFi,
                docNil,
                generatedAtUtc,
                "FATCA3",
                correctedMessageRefId,
                correctedDocReportingFi,
                correctedDocNilReport);

            using (var dlg = new FatcaGeneratePayloadForm(_currentRow!, xml, msgRef, docFi, docNil, hideEncryptedEditButtons: true,
                       formTitle: "Void message (generate)"))
                dlg.ShowDialog(this);
        }

        private void OnHelp()
        {
            try
            {
                // UseShellExecute true lets the shell open the address with the default browser;
                // on .NET Core its default is false and starting a URL would fail.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = HelpUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // A failure to launch is shown to the user and logged, never rethrown.
                MessageBox.Show(this, ex.Message, "Help", MessageBoxButtons.OK, MessageBoxIcon.Error);
                _log.Error("Failed to open help URL", ex);
            }
        }

        private void OnReadReply()
        {
            // The dialog starts in the data folder only when it exists; otherwise the system
            // default folder is used.
            using var ofd = new OpenFileDialog
            {
                Filter = "IRS reply ZIP|*.zip|All files|*.*",
                Title = "Select IRS reply ZIP"
            };
            if (System.IO.Directory.Exists(AppPaths.PackageOutputBaseDirectory))
                ofd.InitialDirectory = AppPaths.PackageOutputBaseDirectory;
            if (ofd.ShowDialog(this) != DialogResult.OK)
                return;

            // Passes the whole table and the current row, which may be null when no GIIN is
            // selected.
            using var dlg = new FatcaReplyUnpackForm(ofd.FileName, _table, _currentRow);
            dlg.ShowDialog(this);
        }

        /// <summary>Ensures a GIIN is selected and a row is loaded (for new / amend / void report flows).</summary>
        private bool EnsureGiinAndRow(string title)
        {
            // Fails with a warning when no GIIN is selected, or when one is selected but no row is
            // loaded for it.
            var giin = GetGiin().Trim();
            if (string.IsNullOrEmpty(giin))
            {
                MessageBox.Show(this, "Please select a GIIN.", title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            if (_currentRow == null)
            {
                MessageBox.Show(this, "No reporting entity is loaded. Select a GIIN first.", title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            return true;
        }

    }
}
