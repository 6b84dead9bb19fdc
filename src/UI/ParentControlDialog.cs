/*
 * Shows a parent panel for today's rules: a status block plus three cards. The cards release
 * today's restrictions or undo that release, add extra time, or hand off to the day's settings.
 * Each state change goes through GuardEngine followed by OnConfigChanged. Actions that keep the
 * dialog open then call RefreshStatus so the status text and the release/revert toggle match the
 * stored config. Releasing and the settings hand-off close with OK and set Released; undoing a
 * release or adding time leaves the dialog open.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using KidsPCGuard.Core;

namespace KidsPCGuard.UI
{
    /// <summary>家长管理总览 + 解除。</summary>
    internal sealed class ParentControlDialog : Form
    {
        private readonly GuardEngine _engine;
        private readonly Label _status;
        private readonly FlatButton _releaseBtn;
        private readonly FlatButton _revertBtn;
        /// <summary>
        /// Captured once at construction and passed to ReleaseToday and RevokeRelease, whereas
        /// RefreshStatus reads the day from a fresh engine snapshot on every call.
        /// </summary>
        private DateTime _today;

        /// <summary>
        /// Set true both after a confirmed release and by the settings button, so OK with Released
        /// set does not tell a caller which of the two closed the dialog.
        /// </summary>
        public bool Released { get; private set; }

        public ParentControlDialog(GuardEngine engine)
        {
            _engine = engine;
            _today = DateTime.Now;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.Surface;
            ClientSize = new Size(480, 430);
            Font = Theme.Body;
            ShowInTaskbar = false;
            TopMost = true;
            Text = "家长管理";

            var title = new Label
            {
                Text = "家长管理", Font = Theme.H1, ForeColor = Theme.Text,
                BackColor = Color.Transparent, AutoSize = false
            };
            title.SetBounds(30, 22, 420, 30);
            Controls.Add(title);

            _status = new Label
            {
                Font = Theme.Body, ForeColor = Theme.TextMuted,
                BackColor = Color.Transparent, AutoSize = false
            };
            _status.SetBounds(30, 58, 420, 62);
            Controls.Add(_status);

            var card = new CardPanel();
            card.SetBounds(26, 128, 428, 92);
            Controls.Add(card);

            var t1 = new Label
            {
                Text = "取消今天的限制", Font = Theme.H3, ForeColor = Theme.Text,
                BackColor = Color.Transparent, AutoSize = false
            };
            t1.SetBounds(20, 16, 280, 24);
            card.Controls.Add(t1);
            var d1 = new Label
            {
                Text = "临时解除今天的管控，成人可以正常用电脑。\n时间计划本身不会被改动，明天自动恢复。",
                Font = Theme.Small, ForeColor = Theme.TextMuted,
                BackColor = Color.Transparent, AutoSize = false
            };
            d1.SetBounds(20, 42, 380, 42);
            card.Controls.Add(d1);

            // Release and revert share the same bounds; RefreshStatus shows exactly one of them
            // depending on whether today is already released.
            _releaseBtn = MakeBtn("取消今天的限制", 332, 30, 78, 34);
            _releaseBtn.Click += delegate { DoRelease(); };
            card.Controls.Add(_releaseBtn);

            _revertBtn = MakeBtn("恢复限制", 332, 30, 78, 34);
            _revertBtn.Visible = false;
            _revertBtn.Fill = Theme.Surface;
            _revertBtn.TextColor = Theme.Danger;
            _revertBtn.Outline = true;
            _revertBtn.OutlineColor = ColorTranslator.FromHtml("#F3C6C6");
            _revertBtn.Click += delegate
            {
                // Undoing keeps the dialog open. The engine is notified before the status is
                // re-read, so the toggle flips back to the release button.
                _engine.Time.RevokeRelease(_today);
                _engine.OnConfigChanged();
                RefreshStatus();
            };
            card.Controls.Add(_revertBtn);
            // The description lies below the buttons that share its row, so the whole button takes the click.
            d1.SendToBack();

            var card2 = new CardPanel();
            card2.SetBounds(26, 230, 428, 74);
            Controls.Add(card2);
            var t2 = new Label
            {
                Text = "临时加时", Font = Theme.H3, ForeColor = Theme.Text,
                BackColor = Color.Transparent, AutoSize = false
            };
            t2.SetBounds(20, 16, 280, 24);
            card2.Controls.Add(t2);
            var d2 = new Label
            {
                Text = "在今天的基础上追加一些时间。",
                Font = Theme.Small, ForeColor = Theme.TextMuted,
                BackColor = Color.Transparent, AutoSize = false
            };
            d2.SetBounds(20, 40, 280, 22);
            card2.Controls.Add(d2);
            var addBtn = MakeBtn("加时…", 322, 20, 88, 34);
            addBtn.Click += delegate
            {
                // The add-time dialog is disposed before the refresh. Any result other than OK
                // returns early and skips both the engine notification and the status update.
                using (var d = new AddTimeDialog(_engine))
                {
                    if (d.ShowDialog(this) != DialogResult.OK) return;
                }
                _engine.OnConfigChanged();
                RefreshStatus();
            };
            card2.Controls.Add(addBtn);

            var card3 = new CardPanel();
            card3.SetBounds(26, 314, 428, 74);
            Controls.Add(card3);
            var t3 = new Label
            {
                Text = "调整今天的计划", Font = Theme.H3, ForeColor = Theme.Text,
                BackColor = Color.Transparent, AutoSize = false
            };
            t3.SetBounds(20, 16, 280, 24);
            card3.Controls.Add(t3);
            var d3 = new Label
            {
                Text = "直接改今天的上限、允许时段、禁用时段。",
                Font = Theme.Small, ForeColor = Theme.TextMuted,
                BackColor = Color.Transparent, AutoSize = false
            };
            d3.SetBounds(20, 40, 280, 22);
            card3.Controls.Add(d3);
            var go3 = MakeBtn("去设置…", 322, 20, 88, 34);
            go3.Fill = Theme.Surface;
            go3.TextColor = Theme.Accent;
            go3.Outline = true;
            go3.OutlineColor = ColorTranslator.FromHtml("#C3D4F8");
            go3.Click += delegate
            {
                // Changes no rule itself; it only closes with OK and Released set, leaving the
                // next step to whoever showed this dialog.
                Released = true;
                DialogResult = DialogResult.OK;
                Close();
            };
            card3.Controls.Add(go3);

            var close = new FlatButton();
            close.Text = "关闭";
            close.Fill = ColorTranslator.FromHtml("#EEF1F5");
            close.TextColor = Theme.TextMuted;
            close.HoverFill = ColorTranslator.FromHtml("#E3E7ED");
            close.PressFill = ColorTranslator.FromHtml("#D8DDE5");
            close.SetBounds(366, 396, 88, 32);
            // Closing a modal form without a result makes ShowDialog report Cancel, and Released
            // is still false here because every path that sets it also closes the dialog.
            close.Click += delegate { Close(); };
            Controls.Add(close);

            // Runs once at the end so the right one of the two overlapping buttons is visible on
            // first show.
            RefreshStatus();
        }

        /// <summary>
        /// Sets only caption and bounds; each caller attaches the click handler and adds the button
        /// to its card.
        /// </summary>
        private FlatButton MakeBtn(string text, int x, int y, int w, int h)
        {
            var b = new FlatButton();
            b.Text = text;
            b.SetBounds(x, y, w, h);
            return b;
        }

        private void DoRelease()
        {
            // Declining the confirmation leaves config, Released and the dialog unchanged.
            if (!Msg.Confirm(this, "取消今天的限制",
                    "确定临时解除今天的管控吗？\n\n时间计划不会被修改，明天会自动恢复正常。"))
                return;
            _engine.Time.ReleaseToday(_today);
            // The engine is notified before Released is set and the message box shown, so the
            // release is already in effect when the dialog returns OK.
            _engine.OnConfigChanged();
            Released = true;
            Msg.Info(this, "已解除", "今天的限制已临时取消，可以正常使用了。\n明天会自动恢复原来的规则。");
            DialogResult = DialogResult.OK;
            Close();
        }

        private void RefreshStatus()
        {
            GuardStatus s = _engine.Snapshot();
            AppConfig cfg = _engine.Store.Current;
            // Release state comes from matching the snapshot's day, formatted yyyy-MM-dd, against
            // the date strings in ReleasedDates; a null list counts as not released.
            string released = cfg.ReleasedDates != null
                              && cfg.ReleasedDates.Contains(s.Now.ToString("yyyy-MM-dd"))
                              ? "是（今天已开绿灯）" : "否";
            // Unlimited days show a marker in place of the " / N 分钟" limit suffix.
            _status.Text = "今天：" + s.Now.ToString("M 月 d 日") + "　" + WeekName(s.Now.DayOfWeek)
                + Environment.NewLine + "当前状态：" + s.ReasonText
                + Environment.NewLine + "今日已用：" + TimeEngine.HumanDuration(s.UsedSeconds)
                + (s.Unlimited ? "（不限时）" : " / " + s.LimitMinutes + " 分钟")
                + "　今日已解除限制：" + released;
            // Button visibility is derived from the display string's first character, so rewording
            // the "是" text also changes which button appears.
            bool isReleased = released.StartsWith("是");
            _releaseBtn.Visible = !isReleased;
            _revertBtn.Visible = isReleased;
        }

        private static string WeekName(DayOfWeek d)
        {
            // Indexed by the DayOfWeek numeric value, which starts with Sunday at 0.
            string[] n = { "周日", "周一", "周二", "周三", "周四", "周五", "周六" };
            return n[(int)d];
        }
    }
}
