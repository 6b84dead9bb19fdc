/*
 * Runs first-launch setup as two chained modal dialogs. An instance built at step 0 collects and
 * checks the parent password, then opens a second instance at step 1. That second instance
 * collects daily limits and an allowed time window and hands them back through the Preview
 * properties. Only when the inner dialog returns OK does the step-0 instance save the password and
 * hint and rewrite every day's rules in one Mutate call, then close itself with OK. Every instance
 * creates the controls for both steps but places only its own step's controls on the page panel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using KidsPCGuard.Core;

namespace KidsPCGuard.UI
{
    /// <summary>首次运行向导：推荐的初始模板 + 家长密码设置。</summary>
    internal sealed class FirstRunDialog : Form
    {
        /// <summary>
        /// Set once in the constructor; the layout is chosen from the constructor argument and is
        /// never switched afterwards.
        /// </summary>
        private readonly int _step;
        /// <summary>
        /// Holds all step-specific labels and inputs; the builders add to it, not to the form.
        /// </summary>
        private Panel _page;
        private Label _stepLabel;
        /// <summary>
        /// One button serves both steps; whichever Build method runs sets its caption, click
        /// handler and final position.
        /// </summary>
        private FlatButton _next;

        // 第 0 步产出：密码
        private string _password;
        /// <summary>
        /// This field and _password are filled only in the step-0 instance, by DoStep1, and are
        /// read by ApplyTemplate once the step-1 dialog has returned OK.
        /// </summary>
        private string _hintText;

        /// <summary>
        /// The parameterless form starts at the password step; DoStep1 creates the step-1 instance
        /// itself.
        /// </summary>
        public FirstRunDialog() : this(0) { }

        // 第 1 步产出：作息
        private readonly NumericUpDown _weekdayLimit = new NumericUpDown();
        private readonly NumericUpDown _weekendLimit = new NumericUpDown();
        private readonly InputBox _startBox = new InputBox();
        private readonly InputBox _endBox = new InputBox();
        /// <summary>
        /// Like the limit and clock fields above, these three boxes exist in every instance, but
        /// only the password page adds them to _page.
        /// </summary>
        private readonly InputBox _pass1 = new InputBox();
        private readonly InputBox _pass2 = new InputBox();
        private readonly InputBox _hint = new InputBox();
        private readonly Label _passError = new Label();
        private readonly Label _strength = new Label();

        internal FirstRunDialog(int step)
        {
            _step = step;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Surface;
            // Step 1 gets 476 pixels of height instead of 450, making room for its Finish button
            // at y 420 rather than y 396.
            ClientSize = new Size(520, step == 0 ? 450 : 476);
            Font = Theme.Body;
            ShowInTaskbar = true;
            MinimizeBox = false;
            MaximizeBox = false;
            TopMost = true;
            FormBorderStyle = FormBorderStyle.FixedSingle;

            _page = new Panel();
            _page.Dock = DockStyle.Fill;
            _page.BackColor = Theme.Surface;
            Controls.Add(_page);

            _stepLabel = new Label();
            _stepLabel.Font = Theme.Tiny;
            _stepLabel.ForeColor = Theme.TextFaint;
            _stepLabel.AutoSize = false;
            _stepLabel.SetBounds(32, 18, 456, 18);
            Controls.Add(_stepLabel);

            _next = new FlatButton();
            // Placeholder position only; each Build method moves the button to the bottom of its
            // page.
            _next.SetBounds(414, 0, 74, 38);
            Controls.Add(_next);
            // Both controls sit directly on the form and are raised above the docked page panel so
            // it does not cover them.
            _next.BringToFront();
            _stepLabel.BringToFront();

            // Any non-zero step builds the schedule page.
            if (step == 0) BuildPasswordStep();
            else BuildPlanStep();
        }

        // ---------------------------------
        // 第 0 步：密码
        // ---------------------------------
        private void BuildPasswordStep()
        {
            _stepLabel.Text = "第 1 步 / 共 2 步";
            // AddTitle returns the first free y below the measured description, and each field
            // below is stacked from there in 22-pixel label and 48-pixel box steps.
            int y = AddTitle("设置家长密码",
                "这个密码用于：进入设置、退出程序、卸载程序、临时加时。\n孩子看不到密码，也无法自行关闭或删除本软件。");

            AddFieldLabel("密码", y); y += 22;
            _pass1.SetBounds(32, y, 456, 40);
            _pass1.Inner.UseSystemPasswordChar = true;
            // Strength feedback follows only the first box; the confirmation box has no handler.
            _pass1.Inner.TextChanged += delegate { UpdateStrength(); };
            _page.Controls.Add(_pass1);
            y += 48;

            AddFieldLabel("确认密码", y); y += 22;
            _pass2.SetBounds(32, y, 456, 40);
            _pass2.Inner.UseSystemPasswordChar = true;
            _page.Controls.Add(_pass2);
            y += 48;

            AddFieldLabel("密码提示（可选，孩子看得到，用于提醒你）", y); y += 22;
            _hint.SetBounds(32, y, 456, 40);
            _page.Controls.Add(_hint);
            y += 48;

            _strength.Font = Theme.Small;
            _strength.ForeColor = Theme.TextMuted;
            _strength.AutoSize = false;
            _strength.SetBounds(32, y, 456, 20);
            _page.Controls.Add(_strength);

            _passError.Font = Theme.Small;
            _passError.ForeColor = Theme.Danger;
            _passError.AutoSize = false;
            // The error row sits 20 pixels under the strength row, so both messages can show at
            // once.
            _passError.SetBounds(32, y + 20, 456, 20);
            _page.Controls.Add(_passError);

            _next.Text = "下一步";
            // Next does not advance in place: DoStep1 opens a separate step-1 dialog while this
            // one stays underneath.
            _next.Click += delegate { DoStep1(); };
            _next.SetBounds(414, 396, 74, 38);
        }

        private void UpdateStrength()
        {
            int s = Password.ScoreStrength(_pass1.Inner.Text);
            // Empty input clears the text. Otherwise the colour bands the score: 4 or more is
            // Success, 2 or 3 is Warn, and anything lower stays muted.
            _strength.Text = _pass1.Inner.Text.Length == 0 ? ""
                : ("密码强度：" + Password.DescribeStrength(s) + "（建议 8 位以上，字母 + 数字）");
            _strength.ForeColor = s >= 4 ? Theme.Success : (s >= 2 ? Theme.Warn : Theme.TextMuted);
        }

        private void DoStep1()
        {
            string p1 = _pass1.Inner.Text;
            string p2 = _pass2.Inner.Text;
            // Length is checked before the match, so a 3-character password typed identically
            // twice still gets the minimum-length error; the error text is cleared only after both
            // checks pass.
            if (p1.Length < 4) { _passError.Text = "密码至少 4 位。"; return; }
            if (p1 != p2) { _passError.Text = "两次输入的密码不一致。"; return; }
            _passError.Text = "";
            _password = p1;
            // Trimmed, so a hint of only spaces is stored as an empty string.
            _hintText = _hint.Inner.Text.Trim();

            // The step-1 dialog is modal to this one and disposed when the block ends. With any
            // result other than OK nothing is saved and this page stays open, and pressing Next
            // again builds a fresh step-1 dialog.
            using (FirstRunDialog d = new FirstRunDialog(1))
            {
                if (d.ShowDialog(this) == DialogResult.OK)
                {
                    // These Preview values were written by the inner dialog's Commit just before
                    // it closed.
                    ApplyTemplate(d.PreviewWeekday, d.PreviewWeekend, d.PreviewStart, d.PreviewEnd);
                    DialogResult = DialogResult.OK;
                    Close();
                }
            }
        }

        // 第 1 步结果
        public int PreviewWeekday { get; set; }
        public int PreviewWeekend { get; set; }
        public int PreviewStart { get; set; }
        public int PreviewEnd { get; set; }

        // ---------------------------------
        // 第 1 步：作息
        // ---------------------------------
        private void BuildPlanStep()
        {
            // 合理默认值
            if (PreviewWeekday <= 0) PreviewWeekday = 120;
            // BuildPlanStep runs inside the constructor, before any caller can set these
            // properties, so the 120 and 240 minute defaults always apply here.
            if (PreviewWeekend <= 0) PreviewWeekend = 240;
            if (PreviewEnd <= 0) PreviewEnd = 1260; // 21:00
            _stepLabel.Text = "第 2 步 / 共 2 步";
            int y = AddTitle("设置初始作息",
                "工作日与周末分别生效；之后随时可以在「时间计划」里逐天调整。");

            const int colW = 222;
            MakeLimitBox(_weekdayLimit, 32, y + 22, colW);
            // The second column starts after the 222-pixel first column plus a 12-pixel gap, at x
            // 266, and ends at 488, the same right edge as full-width fields.
            MakeLimitBox(_weekendLimit, 32 + colW + 12, y + 22, colW);
            // Values are assigned only after MakeLimitBox has raised Maximum to 1440;
            // NumericUpDown's default Maximum of 100 would reject 120 or 240.
            _weekdayLimit.Value = PreviewWeekday;
            _weekendLimit.Value = PreviewWeekend;
            AddFieldLabel("工作日每日上限（分钟）", 32, y, colW);
            AddFieldLabel("周末每日上限（分钟）", 32 + colW + 12, y, colW);
            y += 72;

            AddFieldLabel("允许使用的起始时间", 32, y, colW);
            _startBox.SetBounds(32, y + 22, colW, 40);
            // The clock boxes start from fixed texts, not from the Preview properties; Commit
            // parses whatever they hold.
            _startBox.Inner.Text = "16:00";
            _page.Controls.Add(_startBox);
            AddFieldLabel("结束时间", 32 + colW + 12, y, colW);
            _endBox.SetBounds(32 + colW + 12, y + 22, colW, 40);
            _endBox.Inner.Text = "21:00";
            _page.Controls.Add(_endBox);
            y += 76;

            Label hint = new Label();
            hint.Text = "提示：上限填 0 表示当天不限时长。起始与结束留空或填成一样，表示不限定时段（全天累计计时）。";
            hint.Font = Theme.Small;
            hint.ForeColor = Theme.TextMuted;
            hint.AutoSize = false;
            hint.SetBounds(32, y, 456, 52);
            _page.Controls.Add(hint);

            _next.Text = "完成";
            // Finish writes this instance's Preview properties and closes with OK, returning
            // control to DoStep1 in the step-0 dialog.
            _next.Click += delegate { Commit(); };
            _next.SetBounds(414, 420, 74, 38);
        }

        private void MakeLimitBox(NumericUpDown n, int x, int y, int w)
        {
            n.Font = Theme.Body;
            n.Minimum = 0; n.Maximum = 24 * 60;
            n.SetBounds(x, y, w, 36);
            _page.Controls.Add(n);
        }

        private void Commit()
        {
            PreviewWeekday = (int)_weekdayLimit.Value;
            PreviewWeekend = (int)_weekendLimit.Value;
            // Unparseable or empty text falls back to 960 (16:00) for the start and 1260 (21:00)
            // for the end.
            PreviewStart = ParseClock(_startBox.Inner.Text, 16 * 60);
            PreviewEnd = ParseClock(_endBox.Inner.Text, 21 * 60);
            DialogResult = DialogResult.OK;
            Close();
        }

        // HH:mm → 分钟；非法返回 fallback
        public static int ParseClock(string s, int fallback)
        {
            if (string.IsNullOrEmpty(s)) return fallback;
            // Only the first two colon-separated parts are read. So "16:00:30" gives 960 and "7:5"
            // gives 425. Hour 24 passes the check and "24:30" (1470) is clamped to 1440, while
            // "16" or "ab:cd" returns the fallback.
            string[] parts = s.Trim().Split(':');
            if (parts.Length < 2) return fallback;
            int h, m;
            if (!int.TryParse(parts[0], out h) || !int.TryParse(parts[1], out m)) return fallback;
            if (h < 0 || h > 24 || m < 0 || m > 59) return fallback;
            int v = h * 60 + m;
            return Math.Max(0, Math.Min(1440, v));
        }

        // 应用首次向导的结果：工作日 / 周末不同上限 + 禁用夜间时段。
        private void ApplyTemplate(int weekdayLimit, int weekendLimit, int start, int end)
        {
            // The password is saved before and outside Mutate; all day rules and global options
            // change inside the single Mutate delegate.
            ConfigStore store = ConfigStore.Instance;
            store.SetPassword(_password, _hintText);
            store.Mutate(delegate(AppConfig c)
            {
                for (int i = 0; i < 7; i++)
                {
                    // DayOfWeek numbers Sunday 0 and Saturday 6, so those two get the weekend
                    // limit and days 1 to 5 the weekday limit.
                    bool weekend = (i == 0 || i == 6);
                    DayRule d = store.GetDay((DayOfWeek)i);
                    d.Enabled = true;
                    d.LimitMinutes = weekend ? weekendLimit : weekdayLimit;
                    // Allowed periods are replaced, not merged. A day gets one range when start is
                    // earlier than end, and none when the two are equal or start is later, such as
                    // 22:00 to 06:00.
                    d.Periods = new List<TimeRange>();
                    if (start < end) d.Periods.Add(new TimeRange(start, end));
                }
                c.InstallDir = Paths.AppDir;
                c.AutoStart = true;
                c.WatchdogEnabled = true;
                c.WarnMinutes1 = 10;
                c.WarnMinutes2 = 3;
                c.StandUpReminderMinutes = 90;
                c.MaxContinuousMinutes = 0;
                c.LockInForbiddenPeriod = true;
                // 默认禁用夜间时段：21:00–07:00，每天都有
                for (int i = 0; i < 7; i++)
                {
                    DayRule d = store.GetDay((DayOfWeek)i);
                    // Forbidden periods are likewise replaced on all seven days, regardless of the
                    // start and end the parent entered.
                    d.ForbiddenPeriods = new List<TimeRange>();
                    // 作息跨午夜表示：晚上 21:00 起到次日 07:00。
                    d.ForbiddenPeriods.Add(new TimeRange(21 * 60, 7 * 60));
                }
            });
        }

        // ---------------------------------
        // 公共小工具
        // ---------------------------------
        private int AddTitle(string title, string desc)
        {
            Label t = new Label();
            t.Text = title;
            t.Font = Theme.H1;
            t.ForeColor = Theme.Text;
            t.BackColor = Color.Transparent;
            t.AutoSize = false;
            t.SetBounds(32, 42, 456, 30);
            _page.Controls.Add(t);

            Label d = new Label();
            d.Text = desc;
            d.Font = Theme.Body;
            d.ForeColor = Theme.TextMuted;
            d.BackColor = Color.Transparent;
            d.AutoSize = false;
            int dh;
            // Measures the description at the 456-pixel text width so wrapped text is not clipped.
            // A measured height of 40 gives dh 46 and a return of 74 + 46 + 12 = 132, where the
            // caller starts its fields.
            using (Graphics g = CreateGraphics())
            {
                SizeF sz = g.MeasureString(desc, Theme.Body, new SizeF(456, 1000));
                dh = (int)sz.Height + 6;
            }
            d.SetBounds(32, 74, 456, dh);
            _page.Controls.Add(d);
            return 74 + dh + 12;
        }

        private void AddFieldLabel(string text, int y)
        {
            // Full-width variant using the left margin and width shared by all single-column
            // fields.
            AddFieldLabel(text, 32, y, 456);
        }

        private void AddFieldLabel(string text, int x, int y, int w)
        {
            Label l = new Label();
            l.Text = text;
            l.Font = Theme.Small;
            l.ForeColor = Theme.TextMuted;
            l.BackColor = Color.Transparent;
            l.AutoSize = false;
            l.SetBounds(x, y, w, 20);
            _page.Controls.Add(l);
        }
    }
}
