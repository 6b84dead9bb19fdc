/*
 * Prompts for the parent password in a modal dialog and returns OK only when
 * ConfigStore.VerifyPassword accepts the input. A failed attempt either shows an error and shakes
 * the window, or starts a countdown that disables the OK button when the store reports lockout
 * seconds. A lockout already recorded by PasswordFailures is picked up when the dialog is shown.
 * The description line is filled at show time from Description or, when that is empty, the stored
 * hint. Ask wraps construction, setup and disposal in one call.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using KidsPCGuard.Core;

namespace KidsPCGuard.UI
{
    /// <summary>
    /// 输入家长密码。多次错误后会冻结一段时间，期间确认按钮禁用。
    /// </summary>
    internal sealed class PasswordDialog : Form
    {
        private readonly InputBox _input;
        private readonly Label _error;
        private readonly FlatButton _ok;
        private readonly FlatButton _cancel;
        private readonly Timer _freezeTimer;

        public string ActionLabel { get; set; }
        public string Description { get; set; }
        /// <summary>要不要把密码提示显示出来。</summary>
        public bool ShowHint { get; set; }

        /// <summary>
        /// Stays at MinValue until a lockout is known; the countdown timer is only started after it
        /// has been set.
        /// </summary>
        private DateTime _unfreezeAt = DateTime.MinValue;

        public PasswordDialog()
        {
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.Surface;
            ClientSize = new Size(400, 268);
            Font = Theme.Body;
            ShowInTaskbar = false;
            MinimizeBox = false;
            MaximizeBox = false;
            TopMost = true;
            // With KeyPreview on, the form's own KeyDown handler, wired at the end of the
            // constructor, sees Enter and Escape alongside the input box's handler.
            KeyPreview = true;

            Label title = new Label { Text = "请输入家长密码", Font = Theme.H2, ForeColor = Theme.Text,
                                      BackColor = Color.Transparent, AutoSize = false };
            title.SetBounds(28, 22, 344, 28);
            Controls.Add(title);

            Label desc = new Label { Text = "", Font = Theme.Small, ForeColor = Theme.TextMuted,
                                     BackColor = Color.Transparent, AutoSize = false };
            desc.SetBounds(28, 52, 344, 40);
            Controls.Add(desc);
            // Only stores the property; the label above stays empty until ApplyHint copies the
            // final text in OnShown, after callers have set Description and ShowHint.
            Description = "";

            _input = new InputBox();
            _input.SetBounds(28, 104, 344, 40);
            Controls.Add(_input);
            _input.Inner.UseSystemPasswordChar = true;
            _input.SetPlaceholder("家长密码");
            _input.Inner.KeyDown += OnKeyDown;

            _error = new Label { Font = Theme.Small, ForeColor = Theme.Danger,
                                 BackColor = Color.Transparent, AutoSize = false };
            _error.SetBounds(28, 150, 344, 36);
            Controls.Add(_error);

            _ok = new FlatButton();
            _ok.Text = "确定";
            _ok.SetBounds(200, 200, 84, 38);
            _ok.Click += delegate { TryAccept(); };
            Controls.Add(_ok);

            _cancel = new FlatButton();
            _cancel.Text = "取消";
            _cancel.Fill = ColorTranslator.FromHtml("#EEF1F5");
            _cancel.TextColor = Theme.TextMuted;
            _cancel.HoverFill = ColorTranslator.FromHtml("#E3E7ED");
            _cancel.PressFill = ColorTranslator.FromHtml("#D8DDE5");
            _cancel.SetBounds(108, 200, 84, 38);
            _cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(_cancel);

            _freezeTimer = new Timer();
            // Ticks twice a second to refresh the countdown, and runs only while a lockout is
            // active.
            _freezeTimer.Interval = 500;
            _freezeTimer.Tick += OnFreezeTick;

            KeyDown += OnKeyDown;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            _input.Inner.Focus();
            _input.Inner.SelectAll();
            ApplyHint();
            // Checking on show disables OK at once if earlier failures still hold a lockout.
            CheckFrozen();
        }

        private void ApplyHint()
        {
            ConfigStore store = ConfigStore.Instance;
            string hint = store.Hint;
            string d = Description;
            // A non-empty Description always wins; the hint appears only when Description is
            // empty, ShowHint is true and a hint is stored.
            if (string.IsNullOrEmpty(d) && ShowHint && !string.IsNullOrEmpty(hint))
                d = "密码提示：" + hint;
            Label lbl = FindLabel();
            if (lbl != null) lbl.Text = d;
        }

        private Label FindLabel()
        {
            foreach (Control c in Controls)
                if (c is Label && c.Top == 52) return (Label)c;
            return null;
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                TryAccept();
                e.Handled = true;
                // SuppressKeyPress keeps the Enter key from also reaching the text box as a
                // character.
                e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.Escape)
            {
                DialogResult = DialogResult.Cancel;
                Close();
                e.Handled = true;
            }
        }

        private void CheckFrozen()
        {
            int sec = PasswordFailures.StillFrozenSeconds();
            // Zero or less means no lockout: the timer is stopped and OK is re-enabled.
            if (sec <= 0)
            {
                _freezeTimer.Stop();
                _ok.Enabled = true;
                return;
            }
            _unfreezeAt = DateTime.Now.AddSeconds(sec);
            _freezeTimer.Start();
            UpdateFreezeUi();
        }

        private void OnFreezeTick(object sender, EventArgs e)
        {
            // Rounds up, so 2.3 seconds left shows as 3 and OK comes back only once no time
            // remains.
            int left = (int)Math.Ceiling((_unfreezeAt - DateTime.Now).TotalSeconds);
            if (left <= 0)
            {
                _freezeTimer.Stop();
                _ok.Enabled = true;
                _error.Text = "现在可以再次尝试。";
                _error.ForeColor = Theme.TextMuted;
                return;
            }
            UpdateFreezeUi();
        }

        private void UpdateFreezeUi()
        {
            int left = (int)Math.Ceiling((_unfreezeAt - DateTime.Now).TotalSeconds);
            _error.ForeColor = Theme.Danger;
            _error.Text = "错误次数过多，请在 " + left + " 秒后重试。";
            _ok.Enabled = false;
        }

        private void TryAccept()
        {
            // Enter reaches TryAccept without the button, so this check is what keeps a lockout
            // effective from the keyboard.
            if (!_ok.Enabled) return;
            ConfigStore store = ConfigStore.Instance;
            int left;
            if (store.VerifyPassword(_input.Inner.Text, out left))
            {
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            // Every failure clears the box, whether it ends in a lockout or a plain error.
            _input.Inner.Clear();
            _input.Inner.Focus();
            // A positive out value starts the same countdown as CheckFrozen instead of the plain
            // error and shake.
            if (left > 0)
            {
                _unfreezeAt = DateTime.Now.AddSeconds(left);
                _freezeTimer.Start();
                UpdateFreezeUi();
            }
            else
            {
                _error.ForeColor = Theme.Danger;
                _error.Text = "密码不正确。";
                Shake();
            }
        }

        private void Shake()
        {
            // Any exception during the shake is swallowed; the error text has already been set
            // before this runs.
            try
            {
                Native.ForceForeground(Handle);
                Timer t = new Timer();
                t.Interval = 30;
                int step = 0;
                Point origin = Location;
                t.Tick += delegate
                {
                    step++;
                    // Odd ticks place the form 7 pixels right of its start and even ticks 7 pixels
                    // left. On the eighth tick, about 240 ms in, it is put back at the origin and
                    // the timer disposes itself.
                    int off = (step % 2 == 1) ? 7 : -7;
                    Location = new Point(origin.X + off, origin.Y);
                    if (step >= 8) { Location = origin; t.Stop(); t.Dispose(); }
                };
                t.Start();
            }
            catch { }
        }

        protected override void Dispose(bool disposing)
        {
            // Only the freeze timer is disposed here; each shake timer disposes itself when done.
            if (disposing && _freezeTimer != null) { _freezeTimer.Stop(); _freezeTimer.Dispose(); }
            base.Dispose(disposing);
        }

        public static bool Ask(IWin32Window owner, string actionLabel, string description, bool showHint)
        {
            using (PasswordDialog d = new PasswordDialog())
            {
                // An empty action label leaves the window caption unchanged.
                if (!string.IsNullOrEmpty(actionLabel)) d.Text = actionLabel;
                d.Description = description;
                d.ShowHint = showHint;
                // Anything but OK returns false, so only a verified password yields true.
                return d.ShowDialog(owner) == DialogResult.OK;
            }
        }
    }
}
