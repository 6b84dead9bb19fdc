/*
 * Modal single-line text editor that shows a title, a hint line and an input box prefilled with
 * the initial text. Save closes with DialogResult.OK and puts the trimmed text in Value. Cancel
 * closes with DialogResult.Cancel and leaves Value unset.
 */
using System;
using System.Drawing;

using System.Windows.Forms;
using KidsPCGuard.Core;

namespace KidsPCGuard.UI.Pages
{
    internal sealed class SimpleTextDialog : Form
    {
        private readonly InputBox _box;
        /// <summary>
        /// Stays null unless Save was pressed, so callers should check for an OK result before
        /// reading it.
        /// </summary>
        public string Value { get; private set; }

        public SimpleTextDialog(string title, string initial, string hint)
        {
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.ControlBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.BackColor = Theme.Surface;
            this.ClientSize = new Size(400, 196);
            this.Font = Theme.Body;
            this.ShowInTaskbar = false;
            this.TopMost = true;
            this.Text = title;

            var h = new Label { Text = title, Font = Theme.H2, ForeColor = Theme.Text, BackColor = Color.Transparent, AutoSize = false };
            h.SetBounds(26, 18, 348, 28); Controls.Add(h);
            var sub = new Label { Text = hint, Font = Theme.Small, ForeColor = Theme.TextMuted, BackColor = Color.Transparent, AutoSize = false };
            sub.SetBounds(26, 48, 348, 20); Controls.Add(sub);

            // A null initial value is shown as an empty box.
            _box = new InputBox(); _box.SetBounds(26, 76, 348, 38); _box.Inner.Text = initial ?? "";
            Controls.Add(_box);

            var ok = new FlatButton { Text = "保存" };
            ok.SetBounds(282, 130, 92, 36);
            // The text is trimmed before it is stored, so input of only spaces still closes with
            // OK and an empty Value.
            ok.Click += delegate { this.Value = _box.Inner.Text.Trim(); this.DialogResult = DialogResult.OK; this.Close(); };
            Controls.Add(ok);

            var cancel = new FlatButton
            {
                Text = "取消",
                Fill = ColorTranslator.FromHtml("#EEF1F5"),
                TextColor = Theme.TextMuted,
                HoverFill = ColorTranslator.FromHtml("#E3E7ED"),
                PressFill = ColorTranslator.FromHtml("#D8DDE5"),
            };
            cancel.SetBounds(182, 130, 92, 36);
            cancel.Click += delegate { this.DialogResult = DialogResult.Cancel; this.Close(); };
            Controls.Add(cancel);
        }
    }
}
