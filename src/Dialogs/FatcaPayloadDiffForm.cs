/*
 * Shows two field maps side by side in a four-column table, one row per key, so the user can check
 * a correction before it replaces the previous payload. Rows whose values differ are tinted. Keys
 * listed in FatcaUnsignedPayloadFields.DiffExpectedFrameworkFieldIds get a note. The form decides
 * nothing itself: the two buttons set the DialogResult that the caller reads.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using FatcaNilReporter.Nil;

namespace FatcaNilReporter.Dialogs
{
    /// <summary>
    /// Compares the previous payload's fields with those of the correction that would replace it.
    /// Closes with <see cref="DialogResult.OK"/> to go on, <see cref="DialogResult.Cancel"/> to stop.
    /// </summary>
    public sealed class FatcaPayloadDiffForm : Form
    {
        public FatcaPayloadDiffForm(Dictionary<string, string> previous, Dictionary<string, string> expected)
        {
            Text = "Compare with previous payload";
            ClientSize = new Size(1000, 600);
            StartPosition = FormStartPosition.CenterParent;

            var list = new ListView { View = View.Details, FullRowSelect = true, GridLines = true, Dock = DockStyle.Fill };
            list.Columns.Add("Field", 200);
            list.Columns.Add("Previous", 310);
            list.Columns.Add("New", 310);
            list.Columns.Add("Note", 160);

            // One line per key of either map: the new payload's keys first, then any the previous
            // payload has alone.
            var keys = new List<string>(expected.Keys);
            // For example, expected keys A and B with previous keys B and C give rows A, B, C.
            foreach (var k in previous.Keys)
                if (!expected.ContainsKey(k))
                    keys.Add(k);

            foreach (var key in keys)
            {
                // A key absent from one map shows an empty cell, so it compares equal to a present
                // empty value and is not highlighted.
                var before = previous.TryGetValue(key, out var p) ? p : "";
                var after = expected.TryGetValue(key, out var e) ? e : "";
                var item = new ListViewItem(new[]
                {
                    key, before, after,
                    FatcaUnsignedPayloadFields.DiffExpectedFrameworkFieldIds.Contains(key) ? "expected to change" : ""
                });
                // This is an ordinal comparison, so a change in case or whitespace alone is
                // flagged.
                if (before != after)
                {
                    item.BackColor = Color.LightYellow;
                    item.ForeColor = Color.DarkRed;
                }
                list.Items.Add(item);
            }

            // A button's DialogResult closes a modally shown form with that result, and
            // AcceptButton and CancelButton map Enter and Escape to these buttons.
            var ok = new Button { Text = "Continue", DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            UiButtonStyle.Apply(ok);
            UiButtonStyle.Apply(cancel);
            AcceptButton = ok;
            CancelButton = cancel;

            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(8) };
            bottom.Controls.Add(ok);
            bottom.Controls.Add(cancel);

            // The control added last is docked first, so the button strip takes the bottom edge
            // and the list fills the rest.
            Controls.Add(list);
            Controls.Add(bottom);
        }
    }
}
