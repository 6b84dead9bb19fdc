/*
 * Modal dialog that collects a new password twice plus an optional hint, rating the first entry's
 * strength as it is typed. Typing in the first box calls UpdateStrength. The OK button runs
 * Accept, which validates the input, sets Password and Hint, and closes with DialogResult.OK.
 * Cancel closes with DialogResult.Cancel and leaves both properties null, so callers should read
 * them only after an OK result.
 */
using System;
using System.Drawing;

using System.Windows.Forms;
using KidsPCGuard.Core;

namespace KidsPCGuard.UI.Pages
{
    internal sealed class NewPasswordDialog : Form
    {
        private readonly InputBox _p1;
        private readonly InputBox _p2;
        private readonly InputBox _hint;
        private Label _msg;
        /// <summary>
        /// Set only by Accept, so it stays null when the dialog is cancelled; unlike Hint, the
        /// password is kept exactly as typed, without trimming.
        /// </summary>
        public string Password { get; private set; }
        public string Hint { get; private set; }

        public NewPasswordDialog(string title)
        {
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.ControlBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.BackColor = Theme.Surface;
            this.ClientSize = new Size(400, 300);
            this.Font = Theme.Body;
            this.ShowInTaskbar = false;
            this.TopMost = true;
            this.Text = title;

            var h = new Label { Text = title, Font = Theme.H2, ForeColor = Theme.Text, BackColor = Color.Transparent, AutoSize = false };
            h.SetBounds(26, 18, 348, 28); Controls.Add(h);

            _p1 = new InputBox(); _p1.SetBounds(26, 58, 348, 40); _p1.Inner.UseSystemPasswordChar = true;
            _p1.SetPlaceholder("新密码（至少 4 位）");
            // Only the first box drives the strength label; the confirmation box is compared only
            // when OK is pressed.
            _p1.Inner.TextChanged += (s, e) => UpdateStrength();
            Controls.Add(_p1);

            _p2 = new InputBox(); _p2.SetBounds(26, 106, 348, 40); _p2.Inner.UseSystemPasswordChar = true;
            _p2.SetPlaceholder("再输入一次");
            Controls.Add(_p2);

            _hint = new InputBox(); _hint.SetBounds(26, 166, 348, 40); _hint.SetPlaceholder("密码提示（可选）");
            Controls.Add(_hint);

            _msg = new Label { Font = Theme.Small, ForeColor = Theme.TextMuted, BackColor = Color.Transparent, AutoSize = false };
            _msg.SetBounds(26, 212, 348, 20); Controls.Add(_msg);

            var ok = new FlatButton { Text = "确定" };
            ok.SetBounds(282, 248, 92, 36);
            ok.Click += delegate { Accept(); };
            Controls.Add(ok);

            var cancel = new FlatButton
            {
                Text = "取消",
                Fill = ColorTranslator.FromHtml("#EEF1F5"),
                TextColor = Theme.TextMuted,
                HoverFill = ColorTranslator.FromHtml("#E3E7ED"),
                PressFill = ColorTranslator.FromHtml("#D8DDE5"),
            };
            cancel.SetBounds(182, 248, 92, 36);
            cancel.Click += delegate { this.DialogResult = DialogResult.Cancel; this.Close(); };
            Controls.Add(cancel);
        }

        private void UpdateStrength()
        {
            // The type is written with its namespace because, inside this class, the bare name
            // Password resolves to the property.
            int score = KidsPCGuard.Core.Password.ScoreStrength(_p1.Inner.Text);
            _msg.Text = _p1.Inner.Text.Length == 0 ? "" : "强度：" + KidsPCGuard.Core.Password.DescribeStrength(score);
            // Colour bands: a score of 4 or more uses Success, 2 or 3 uses Warn, and anything
            // lower stays muted; an empty box clears the label instead of showing a rating.
            _msg.ForeColor = score >= 4 ? Theme.Success : score >= 2 ? Theme.Warn : Theme.TextMuted;
        }

        private void Accept()
        {
            // Length is checked before the match test, so a short password is reported as too
            // short even when the two boxes differ; "abc" fails here because 3 < 4.
            if (_p1.Inner.Text.Length < 4)
            {
                Msg.Warn(this, "太短了", "密码至少 4 位。");
                return;
            }
            if (_p1.Inner.Text != _p2.Inner.Text)
            {
                Msg.Warn(this, "不一致", "两次输入的密码不一样。");
                return;
            }
            Password = _p1.Inner.Text;
            // The hint is trimmed, so a hint of only spaces comes back as an empty string.
            Hint = _hint.Inner.Text.Trim();
            this.DialogResult = DialogResult.OK;
            this.Close();
        }
    }
}
