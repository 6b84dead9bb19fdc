/*
 * Full-screen, borderless, topmost window that covers the primary screen and blocks use of the
 * computer. Every 500 ms it rewrites its labels from the engine's status snapshot and picks one of
 * four layouts: a break in progress, a forbidden period, outside the allowed periods, or time used
 * up. After each refresh it asks the tracker whether enforcement is still needed. Outside a break
 * it dismisses itself when the answer is no. Closing is refused until Dismiss sets _allowClose,
 * which happens either on that automatic path or after a parent passes the password prompt in
 * OnUnlock. ShowOnTop is how callers display it and raise it again.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using KidsPCGuard.Core;

namespace KidsPCGuard.UI
{
    /// <summary>
    /// Full-screen lock shown while the computer may not be used (time used up,
    /// break, forbidden or outside allowed periods). A parent can end it early.
    /// </summary>
    sealed class EnforcedScreen : Form
    {
        readonly GuardEngine _engine;
        readonly System.Windows.Forms.Timer _timer;
        Label _title, _subtitle, _stats, _countdown;
        FlatButton _unlock;
        Label _tip;
        /// <summary>
        /// Set only by Dismiss. While it is false, OnFormClosing cancels every close attempt,
        /// including Alt+F4, and forces the window back to the foreground.
        /// </summary>
        bool _allowClose;

        public EnforcedScreen(GuardEngine engine)
        {
            _engine = engine;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            BackColor = ColorTranslator.FromHtml("#111726");
            ShowInTaskbar = false;
            TopMost = true;
            ControlBox = false;
            MinimizeBox = false;
            MaximizeBox = false;
            KeyPreview = true;
            Font = Theme.Body;
            // This must run before BuildUi, which sizes and centres the card from Width and
            // Height. On a 1920x1080 screen the card is 560 wide at x=680, y=310.
            Bounds = Screen.PrimaryScreen.Bounds;

            BuildUi();

            // A Windows Forms timer raises Tick on the UI thread, so OnTick can update labels
            // directly. The first tick comes after 500 ms; until then the labels keep the defaults
            // set in BuildUi.
            _timer = new System.Windows.Forms.Timer();
            _timer.Interval = 500;
            _timer.Tick += OnTick;
            _timer.Start();
        }

        void BuildUi()
        {
            // The card width is capped at 560 and keeps at least 40 px of margin per side on
            // narrow screens. The card sits 20 px above vertical centre. Child labels are cardW-60
            // wide at x=30, leaving 30 px of side margin inside the card.
            int cardW = Math.Min(560, Width - 80);
            int cardH = 420;
            int cardX = (Width - cardW) / 2;
            int cardY = (Height - cardH) / 2 - 20;

            var card = new CardPanel();
            card.Fill = Theme.Surface;
            card.Stroke = Color.Transparent;
            card.Radius = 18;
            card.SetBounds(cardX, cardY, cardW, cardH);
            Controls.Add(card);

            var lockIcon = new Label();
            lockIcon.Text = "⏰";
            lockIcon.Font = Theme.LockEmoji;
            lockIcon.BackColor = Color.Transparent;
            lockIcon.ForeColor = Theme.Text;
            lockIcon.TextAlign = ContentAlignment.MiddleCenter;
            lockIcon.SetBounds(0, 42, cardW, 62);
            card.Controls.Add(lockIcon);

            _title = new Label();
            _title.Text = "今天的时长已经用完啦";
            _title.Font = Theme.ScreenTitle;
            _title.ForeColor = Theme.Text;
            _title.BackColor = Color.Transparent;
            _title.TextAlign = ContentAlignment.MiddleCenter;
            _title.AutoSize = false;
            _title.SetBounds(30, 112, cardW - 60, 34);
            card.Controls.Add(_title);

            _subtitle = new Label();
            _subtitle.Text = "";
            _subtitle.Font = Theme.Body;
            _subtitle.ForeColor = Theme.TextMuted;
            _subtitle.BackColor = Color.Transparent;
            _subtitle.TextAlign = ContentAlignment.MiddleCenter;
            _subtitle.AutoSize = false;
            _subtitle.SetBounds(30, 150, cardW - 60, 52);
            card.Controls.Add(_subtitle);

            _stats = new Label();
            _stats.Font = Theme.Small;
            _stats.ForeColor = Theme.TextMuted;
            _stats.BackColor = Color.Transparent;
            _stats.TextAlign = ContentAlignment.MiddleCenter;
            _stats.AutoSize = false;
            _stats.SetBounds(30, 206, cardW - 60, 46);
            card.Controls.Add(_stats);

            _countdown = new Label();
            _countdown.Font = Theme.Numeral;
            _countdown.ForeColor = Theme.Warn;
            _countdown.BackColor = Color.Transparent;
            _countdown.TextAlign = ContentAlignment.MiddleCenter;
            _countdown.AutoSize = false;
            _countdown.SetBounds(30, 252, cardW - 60, 52);
            card.Controls.Add(_countdown);

            _unlock = new FlatButton();
            _unlock.Text = "管理（家长）";
            // The button is centred horizontally in the card; with cardW 560 it sits at x=190.
            _unlock.SetBounds((cardW - 180) / 2, 320, 180, 44);
            _unlock.Font = Theme.BodyBold;
            _unlock.Click += OnUnlock;
            card.Controls.Add(_unlock);

            _tip = new Label();
            _tip.Text = "";
            _tip.Font = Theme.Tiny;
            _tip.ForeColor = Theme.TextFaint;
            _tip.BackColor = Color.Transparent;
            _tip.TextAlign = ContentAlignment.MiddleCenter;
            _tip.AutoSize = false;
            _tip.SetBounds(30, 370, cardW - 60, 22);
            card.Controls.Add(_tip);
        }

        void OnTick(object sender, EventArgs e)
        {
            try
            {
                // The snapshot is read once per tick, so every label in a pass describes the same
                // state. The same snapshot's Now is also used for the dismiss check at the end of
                // the tick.
                GuardStatus st = _engine.Snapshot();
                AppConfig cfg = _engine.Store.Current;

                // The break case is checked first, so an active break takes priority over the
                // forbidden and outside-period reasons. The break case is also the only one that
                // never auto-dismisses.
                if (st.InBreak)
                {
                    int left = st.BreakSecondsLeft;
                    _title.Text = "该休息一下啦";
                    _subtitle.Text = "已经连续使用 " + TimeEngine.HumanDuration(st.ContinuousSeconds) +
                        "，休息 " + cfg.BreakMinutes + " 分钟后自动恢复。";
                    _countdown.Text = TimeEngine.Clock(left);
                    _countdown.ForeColor = Theme.Accent;
                    _countdown.Visible = true;
                    // The limit suffix is left out when the snapshot reports Unlimited.
                    _stats.Text = "今日已使用 " + TimeEngine.HumanDuration(st.UsedSeconds) +
                        (st.Unlimited ? "" : "　·　上限 " + st.LimitMinutes + " 分钟");
                    _unlock.Text = "家长提前结束休息";
                    _tip.Text = "休息结束会自动恢复计时。需要提前结束请让家长操作。";
                }
                else if (st.Reason == PauseReason.Forbidden)
                {
                    _title.Text = "现在是禁用时段";
                    _subtitle.Text = "这段时间内不能使用电脑，请去休息。";
                    // A negative ForbiddenLeftMinutes gives an empty countdown that stays visible,
                    // and a generic tip below. Otherwise minutes become seconds for Clock; for
                    // example, 15 becomes 900.
                    _countdown.Text = st.ForbiddenLeftMinutes >= 0 ? TimeEngine.Clock(st.ForbiddenLeftMinutes * 60) : "";
                    _countdown.ForeColor = Theme.Danger;
                    _countdown.Visible = true;
                    _stats.Text = "禁用时段：" + st.ForbiddenText + Environment.NewLine + "今日已使用 " + TimeEngine.HumanDuration(st.UsedSeconds);
                    _unlock.Text = "家长提前结束休息";
                    _tip.Text = "禁用时段：" + (st.ForbiddenLeftMinutes >= 0 ?
                        TimeEngine.HumanDuration(st.ForbiddenLeftMinutes * 60) + "后自动恢复。" : "结束后自动恢复。");
                }
                else if (st.Reason == PauseReason.OutsidePeriod)
                {
                    _title.Text = "现在不是使用时间";
                    _subtitle.Text = "今天的允许时段已经过了，休息一下吧。";
                    // A null result leaves the text empty, and the next line then hides the
                    // countdown. The int cast drops fractional seconds.
                    TimeSpan? next = _engine.Time.NextPeriodStart(st.Now);
                    _countdown.Text = next != null ? TimeEngine.Clock((int)next.Value.TotalSeconds) : "";
                    _countdown.ForeColor = Theme.Warn;
                    _countdown.Visible = _countdown.Text.Length > 0;
                    _stats.Text = "允许时段：" + st.PeriodText + Environment.NewLine + "今日已使用 " + TimeEngine.HumanDuration(st.UsedSeconds);
                    _unlock.Text = "家长提前解除";
                    _tip.Text = "下一个可用时段开始后会自动恢复计时。";
                }
                else
                {
                    _title.Text = "今天的时长已经用完啦";
                    _subtitle.Text = st.Unlimited ? "当前没有时间限制。" :
                        "已用完 " + st.LimitMinutes + " 分钟，" + TimeEngine.DescribeReason(st.Reason);
                    // A negative value hides the countdown. A non-negative value is shown as plain
                    // seconds, not in clock format.
                    int lockSec = _engine.LockCountdownSeconds();
                    if (lockSec >= 0)
                    {
                        _countdown.Text = lockSec.ToString();
                        _countdown.ForeColor = Theme.Warn;
                        _countdown.Visible = true;
                    }
                    else
                    {
                        _countdown.Text = "";
                        _countdown.Visible = false;
                    }
                    _stats.Text = "今日已使用 " + TimeEngine.HumanDuration(st.UsedSeconds) +
                        "　·　使用片段 " + st.SessionCount + " 次" + Environment.NewLine +
                        "允许时段：" + st.PeriodText;
                    _unlock.Text = "家长提前结束";
                    _tip.Text = "到时间后会自动锁定电脑；家长可以在上面点「管理」提前解除。";
                }

                // closing logic is in tracker (dismiss when allowed)
                if (!st.InBreak && !_engine.Tracker.NeedsEnforcement(st.Now))
                {
                    // tracker said no — dismiss
                    Dismiss();
                }
            }
            catch (Exception ex)
            {
                // Any exception in a tick is logged and swallowed, so the timer keeps running and
                // the next tick tries again.
                Log.Error("强制界面刷新失败", ex);
            }
        }

        void OnUnlock(object sender, EventArgs e)
        {
            // If the password check fails or is cancelled, the method returns with nothing changed
            // and the screen stays up.
            if (!PasswordDialog.Ask(this, "家长验证", "请输入家长密码。", true)) return;
            // The break is ended before the control dialog opens, whatever the parent then does in
            // that dialog.
            _engine.Tracker.EndBreak();
            using (ParentControlDialog dlg = new ParentControlDialog(_engine))
            {
                dlg.ShowDialog(this);
            }
            // The engine is told the configuration changed, and the screen is dismissed,
            // regardless of how the dialog was closed. The next decision to show enforcement is
            // left to the engine.
            _engine.OnConfigChanged();
            Dismiss();
        }

        void Dismiss()
        {
            // The flag must be set before Close, or OnFormClosing would cancel the close. Stopping
            // the timer keeps a pending tick from running OnTick, and Dismiss again, on a closing
            // form.
            _allowClose = true;
            _timer.Stop();
            Close();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!_allowClose)
            {
                e.Cancel = true;
                Native.ForceForeground(Handle);
                return;
            }
            base.OnFormClosing(e);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Returning true marks Escape as handled, so it never reaches the form or its
            // controls.
            if (keyData == Keys.Escape) return true; // swallow Esc
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer is stopped before it is disposed, so no tick can fire into a disposed
                // form.
                if (_timer != null) { _timer.Stop(); _timer.Dispose(); }
            }
            base.Dispose(disposing);
        }

        public void ShowOnTop()
        {
            // Show runs only the first time. Later calls just re-assert topmost and foreground, so
            // callers can invoke this repeatedly.
            if (!Visible) Show();
            Native.SetWindowPosTopmost(Handle, true);
            Native.ForceForeground(Handle);
        }
    }
}
