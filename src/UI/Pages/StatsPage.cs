/*
 * Builds the parent's statistics page: a row of range buttons, a summary card, a daily trend
 * chart, an app ranking and a per-day table, all stacked at fixed vertical offsets. The shared
 * field _rangeDays is set by the range buttons and read by both Load and Export, so the two always
 * cover the same span ending today. Load pulls the days from the engine's Stats, works out each
 * day's effective limit from its Time, fills every widget and then calls LayoutAll. LayoutAll
 * stretches the cards, charts and table to the page width on every resize. Double-clicking a table
 * row opens DayDetailDialog, which lists that day's sessions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using KidsPCGuard.Core;

namespace KidsPCGuard.UI.Pages
{
    // 使用统计：近期趋势 + 排行 + 明细（家长“报表”）
    internal sealed class StatsPage : PageBase
    {
        /// <summary>
        /// Source of both the usage records (Stats) and each day's limit (Time); Load, Export and
        /// the detail dialog all read through it.
        /// </summary>
        private readonly GuardEngine _engine;
        private Panel _bar;
        /// <summary>
        /// Load highlights a range button only when this equals one of 7, 14, 30 or 90.
        /// </summary>
        private int _rangeDays = 14;

        /// <summary>
        /// Summary labels are created here so MakeSum can style them during Build and Load can fill
        /// them later.
        /// </summary>
        private Label _sumTotal = new Label();
        private Label _sumAvg = new Label();
        private Label _sumSessions = new Label();
        private Label _sumTop = new Label();
        private Label _sumOver = new Label();
        // 「用得最多」的程序名比数字字体小一号；只建一次，每次 Load 共用。
        private static readonly Font TopFont = new Font(Theme.Family, 12f, FontStyle.Bold);
        private UsageBarChart _chart = new UsageBarChart();
        private RankBarChart _rank = new RankBarChart();
        private ListView _table = new ListView();
        /// <summary>
        /// Stored in the same order as the 7/14/30/90 array in Build; Load matches buttons to day
        /// counts by index.
        /// </summary>
        private FlatButton[] _rangeBtns = new FlatButton[4];
        /// <summary>
        /// Holds the four range buttons and the export button, which LayoutAll lays out as a single
        /// row.
        /// </summary>
        private readonly List<FlatButton> _barButtons = new List<FlatButton>();

        /// <summary>
        /// The constructor only builds the controls, so every summary shows "-" until RefreshView
        /// or a range button triggers Load.
        /// </summary>
        public StatsPage(GuardEngine engine)
        {
            _engine = engine;
            AutoScroll = true;
            Build();
        }

        public override string Title { get { return "使用统计"; } }

        /// <summary>
        /// Cards are created with width 0 and stacked at y 0, 42, 88, 196, 470 and 804; LayoutAll
        /// supplies their real widths.
        /// </summary>
        private void Build()
        {
            Label header = new Label();
            header.Text = "使用统计";
            header.Font = Theme.H1;
            header.ForeColor = Theme.Text;
            header.BackColor = Color.Transparent;
            header.AutoSize = false;
            header.SetBounds(0, 0, 620, 38);
            Body.Controls.Add(header);

            Panel bar = new Panel();
            bar.BackColor = Color.Transparent;
            bar.SetBounds(0, 42, 0, 34);
            Body.Controls.Add(bar);
            int[] days = { 7, 14, 30, 90 };
            string[] texts = { "近 7 天", "近 14 天", "近 30 天", "近 90 天" };
            for (int i = 0; i < 4; i++)
            {
                FlatButton b = new FlatButton();
                b.Text = texts[i];
                // Copies the day count into a per-iteration local: a for-loop variable is shared
                // by all iterations, so capturing i would leave every delegate reading 4 and
                // indexing past the array.
                int v = days[i];
                b.Click += delegate { _rangeDays = v; Load(); };
                bar.Controls.Add(b);
                _rangeBtns[i] = b;
                _barButtons.Add(b);
            }
            FlatButton export = new FlatButton();
            export.Text = "导出 CSV";
            export.Fill = Theme.Surface;
            export.TextColor = Theme.Text;
            export.Outline = true;
            export.OutlineColor = Theme.BorderStrong;
            export.HoverFill = Theme.SurfaceHover;
            export.PressFill = Theme.SurfacePress;
            export.Click += delegate { Export(); };
            bar.Controls.Add(export);
            _bar = bar;
            _barButtons.Add(export);

            CardPanel sumCard = new CardPanel();
            sumCard.SetBounds(0, 88, 0, 96);
            Body.Controls.Add(sumCard);
            // Summary columns sit 156 px apart (22, 178, 334, 490, 646), and each label is 140 px
            // wide.
            MakeSum(sumCard, "总时长", _sumTotal, 22);
            MakeSum(sumCard, "日均", _sumAvg, 178);
            MakeSum(sumCard, "使用次数", _sumSessions, 334);
            MakeSum(sumCard, "最常用", _sumTop, 490);
            MakeSum(sumCard, "超限天数", _sumOver, 646);

            CardPanel chartCard = new CardPanel();
            chartCard.SetBounds(0, 196, 0, 262);
            Body.Controls.Add(chartCard);
            Label ct = new Label();
            ct.Text = "每日用量趋势（红色虚线为当天上限）";
            ct.Font = Theme.H3;
            ct.ForeColor = Theme.Text;
            ct.BackColor = Color.Transparent;
            ct.AutoSize = false;
            ct.SetBounds(22, 16, 500, 24);
            chartCard.Controls.Add(ct);
            _chart.SetBounds(14, 46, 0, 202);
            chartCard.Controls.Add(_chart);

            CardPanel rankCard = new CardPanel();
            rankCard.SetBounds(0, 470, 0, 322);
            Body.Controls.Add(rankCard);
            Label rt = new Label();
            rt.Text = "应用使用排行 Top 10";
            rt.Font = Theme.H3;
            rt.ForeColor = Theme.Text;
            rt.BackColor = Color.Transparent;
            rt.AutoSize = false;
            rt.SetBounds(22, 16, 500, 24);
            rankCard.Controls.Add(rt);
            _rank.SetBounds(14, 46, 0, 262);
            rankCard.Controls.Add(_rank);

            CardPanel tableCard = new CardPanel();
            tableCard.SetBounds(0, 804, 0, 300);
            Body.Controls.Add(tableCard);
            Label tt = new Label();
            tt.Text = "每日明细（双击查看当天每个应用的用时）";
            tt.Font = Theme.H3;
            tt.ForeColor = Theme.Text;
            tt.BackColor = Color.Transparent;
            tt.AutoSize = false;
            tt.SetBounds(22, 16, 600, 24);
            tableCard.Controls.Add(tt);
            _table.View = View.Details;
            _table.FullRowSelect = true;
            _table.GridLines = false;
            _table.BorderStyle = BorderStyle.None;
            _table.BackColor = Theme.Surface;
            _table.Font = Theme.Small;
            _table.SetBounds(18, 46, 0, 220);
            _table.Columns.Add("日期", 110);
            _table.Columns.Add("星期", 64);
            _table.Columns.Add("总时长", 96);
            _table.Columns.Add("次数", 64);
            _table.Columns.Add("最长单次", 96);
            _table.Columns.Add("当天上限", 88);
            _table.Columns.Add("是否超限", 80);
            _table.DoubleClick += delegate { ShowDayDetail(); };
            tableCard.Controls.Add(_table);

            // Subscribed before the first LayoutAll call so later size changes re-run the same
            // layout.
            Resize += delegate { LayoutAll(); };
            LayoutAll();
        }

        /// <summary>
        /// Puts a muted caption at y 22 and a 140-px value label at y 40, starting the value at "-"
        /// so nothing looks blank before Load runs.
        /// </summary>
        private void MakeSum(Control parent, string caption, Label value, int x)
        {
            Label cap = new Label();
            cap.Text = caption;
            cap.Font = Theme.Tiny;
            cap.ForeColor = Theme.TextMuted;
            cap.BackColor = Color.Transparent;
            cap.AutoSize = false;
            cap.SetBounds(x, 22, 140, 18);
            parent.Controls.Add(cap);

            value.Text = "-";
            value.Font = Theme.NumeralSm;
            value.ForeColor = Theme.Text;
            value.BackColor = Color.Transparent;
            value.AutoSize = false;
            value.SetBounds(x, 40, 140, 42);
            parent.Controls.Add(value);
        }

        public override void RefreshView()
        {
            Load();
        }

        /// <summary>
        /// Rebuilds every widget for the span ending today; it is called again after each range
        /// change.
        /// </summary>
        private void Load()
        {
            DateTime to = DateTime.Today;
            // The span includes today: with _rangeDays 7, from is six days earlier, giving seven
            // calendar days.
            DateTime from = to.AddDays(-_rangeDays + 1);
            List<DayUsage> days = _engine.Stats.Range(from, to);
            // Built to line up with days by index; a date that fails to parse gets 0, which the
            // rest of Load treats as no limit.
            List<int> limits = new List<int>();
            foreach (DayUsage d in days)
            {
                DateTime dd;
                limits.Add(DateTime.TryParseExact(d.Date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dd)
                    ? _engine.Time.EffectiveLimitMinutes(dd)
                    : 0);
            }
            _chart.SetData(days, limits);
            int total = 0;
            int sessions = 0;
            int active = 0;
            int overDays = 0;
            for (int i = 0; i < days.Count; i++)
            {
                DayUsage d = days[i];
                total += d.TotalSeconds;
                sessions += d.Sessions == null ? 0 : d.Sessions.Count;
                // Only days with some usage count as active, so the average ignores empty days:
                // 7200 s spread over 2 active days in a 7-day range averages 3600 s.
                if (d.TotalSeconds > 0) active++;
                // Limits are in minutes and usage in seconds: a 60-minute limit is 3600 s, so 3601
                // s counts as over and exactly 3600 s does not.
                if (limits[i] > 0 && d.TotalSeconds > limits[i] * 60) overDays++;
            }
            _sumTotal.Text = TimeEngine.HumanDuration(total);
            // Checking for zero active days avoids dividing by zero when the whole range is empty.
            _sumAvg.Text = active == 0 ? "0 分" : TimeEngine.HumanDuration(total / active);
            _sumSessions.Text = sessions.ToString(System.Globalization.CultureInfo.InvariantCulture) + " 次";
            _sumOver.Text = overDays.ToString(System.Globalization.CultureInfo.InvariantCulture) + " 天";
            _sumOver.ForeColor = overDays > 0 ? Theme.Danger : Theme.Success;
            List<KeyValuePair<string, int>> rank = _engine.Stats.AppTotals(from, to, 10);
            // The first entry of the ranking is shown as most used; an empty ranking shows a dash.
            _sumTop.Text = rank.Count > 0 ? AppNames.Friendly(rank[0].Key) : "—";
            // The font set by MakeSum is replaced, because an app name needs a smaller size than
            // the numeral font.
            _sumTop.Font = TopFont;
            _rank.SetData(rank);

            _table.Items.Clear();
            string[] dows = { "周日", "周一", "周二", "周三", "周四", "周五", "周六" };
            // Rows are added in the reverse of the order Range returned them.
            for (int i = days.Count - 1; i >= 0; i--)
            {
                DayUsage d = days[i];
                DateTime dd;
                bool okDate = DateTime.TryParseExact(d.Date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dd);
                int longest = 0;
                if (d.Sessions != null)
                    foreach (SessionRecord s in d.Sessions) if (s.Seconds > longest) longest = s.Seconds;
                int lim = i < limits.Count ? limits[i] : 0;
                ListViewItem it = new ListViewItem(d.Date);
                // DayOfWeek numbers Sunday as 0, which matches the dows array starting at 周日.
                it.SubItems.Add(okDate ? dows[(int)dd.DayOfWeek] : "?");
                it.SubItems.Add(TimeEngine.Clock(d.TotalSeconds));
                it.SubItems.Add((d.Sessions == null ? 0 : d.Sessions.Count).ToString(System.Globalization.CultureInfo.InvariantCulture));
                it.SubItems.Add(TimeEngine.Clock(longest));
                // A limit of 0 or less shows as 不限, and the over-limit column then shows "-"
                // rather than a verdict.
                it.SubItems.Add(lim <= 0 ? "不限" : (lim + " 分钟"));
                bool over = lim > 0 && d.TotalSeconds > lim * 60;
                it.SubItems.Add(lim <= 0 ? "-" : (over ? "超了" : "正常"));
                if (over) it.ForeColor = Theme.Danger;
                // The raw date key is kept on the row so ShowDayDetail can open that day without
                // re-parsing the text.
                it.Tag = d.Date;
                _table.Items.Add(it);
            }

            for (int i = 0; i < _rangeBtns.Length; i++)
            {
                // Must list the same day counts in the same order as the array in Build, or the
                // wrong button is highlighted.
                int[] ds = { 7, 14, 30, 90 };
                bool act = ds[i] == _rangeDays;
                // The active range gets the accent fill with no outline; the others get a surface
                // fill with an outline.
                _rangeBtns[i].Fill = act ? Theme.Accent : Theme.Surface;
                _rangeBtns[i].TextColor = act ? Color.White : Theme.TextMuted;
                _rangeBtns[i].Outline = !act;
                _rangeBtns[i].OutlineColor = Theme.BorderStrong;
                _rangeBtns[i].HoverFill = act ? Theme.AccentDark : Theme.SurfaceHover;
            }
            // Re-run because Load changed button styles and table rows.
            LayoutAll();
        }

        /// <summary>
        /// Opens the detail dialog for the first selected row and returns silently when nothing is
        /// selected or the row has no date tag; the dialog is modal and is disposed when it closes.
        /// </summary>
        private void ShowDayDetail()
        {
            if (_table.SelectedItems.Count == 0) return;
            string key = _table.SelectedItems[0].Tag as string;
            if (string.IsNullOrEmpty(key)) return;
            using (DayDetailDialog d = new DayDetailDialog(_engine, key))
            {
                d.ShowDialog(this);
            }
        }

        /// <summary>
        /// Recomputes the same span as Load from _rangeDays and builds the CSV text before asking
        /// for a file name. A cancelled dialog returns without any message, and any exception from
        /// building, choosing or writing is shown as a warning with its message.
        /// </summary>
        private void Export()
        {
            try
            {
                DateTime to = DateTime.Today;
                DateTime from = to.AddDays(-_rangeDays + 1);
                string csv = _engine.Stats.ExportCsv(from, to);
                using (SaveFileDialog dlg = new SaveFileDialog())
                {
                    dlg.Title = "导出使用统计";
                    dlg.Filter = "CSV 文件 (*.csv)|*.csv|文本文件 (*.txt)|*.txt";
                    dlg.FileName = "KidsPCGuard-使用统计-" + to.ToString("yyyyMMdd") + ".csv";
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    // UTF8Encoding(true) writes a byte-order mark, which lets Excel read the
                    // Chinese text as UTF-8.
                    File.WriteAllText(dlg.FileName, csv, new UTF8Encoding(true));
                }
                Msg.Info(this, "导出完成", "统计报表已保存为 CSV，可以直接用 Excel 打开。");
            }
            catch (Exception ex)
            {
                Msg.Warn(this, "导出失败", ex.Message);
            }
        }

        /// <summary>
        /// Sizes everything from ContentWidth and does nothing when that is under 200, such as
        /// before the page has been given a real size.
        /// </summary>
        private void LayoutAll()
        {
            int w = ContentWidth;
            if (w < 200) return;
            if (_bar != null)
            {
                _bar.Width = w;
                Theme.LayoutButtonRow(_barButtons, 0, 0, 6);
            }
            foreach (Control c in Body.Controls)
            {
                CardPanel card = c as CardPanel;
                if (card != null)
                {
                    card.Width = w;
                    foreach (Control ch in card.Controls)
                    {
                        // The charts keep a 14-px margin on each side (w - 28) and the table an
                        // 18-px margin (w - 36), matching the x offsets set in Build.
                        if (object.ReferenceEquals(ch, _chart)) ch.Width = w - 28;
                        else if (object.ReferenceEquals(ch, _rank)) ch.Width = w - 28;
                        else if (object.ReferenceEquals(ch, _table)) ch.Width = w - 36;
                    }
                }
            }
            if (_table.Columns.Count > 0)
            {
                // Column widths are shared out in proportion to the weights, which sum to 568: a
                // 596-px table gives cw 568, so each column gets exactly its weight. No column
                // drops below 50 px, so on a narrow table the columns together can exceed cw.
                int cw = _table.Width - 28;
                int[] weights = { 110, 60, 92, 56, 92, 84, 74 };
                int sum = 0;
                for (int i = 0; i < weights.Length; i++) sum += weights[i];
                for (int i = 0; i < weights.Length; i++)
                    _table.Columns[i].Width = Math.Max(50, (int)((double)cw * weights[i] / sum));
            }
        }
    }

    /// <summary>
    /// Modal window listing one day's sessions, each with start, end, duration and the programs
    /// used, longest-running first.
    /// </summary>
    internal sealed class DayDetailDialog : Form
    {
        public DayDetailDialog(GuardEngine engine, string dateKey)
        {
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.Surface;
            ClientSize = new Size(640, 520);
            Font = Theme.Body;
            ShowInTaskbar = false;
            Text = dateKey + " 使用明细";

            // Loaded by the same yyyy-MM-dd key the stats table stores in each row's Tag.
            DayUsage day = engine.Stats.Load(dateKey);

            Label head = new Label();
            head.Text = "当天合计 " + TimeEngine.HumanDuration(day.TotalSeconds)
                + "　·　" + (day.Sessions == null ? 0 : day.Sessions.Count) + " 段有效使用";
            head.Font = Theme.H3;
            head.ForeColor = Theme.Text;
            head.BackColor = Color.Transparent;
            head.AutoSize = false;
            head.SetBounds(20, 16, 600, 24);
            Controls.Add(head);

            ListView lv = new ListView();
            lv.View = View.Details;
            lv.FullRowSelect = true;
            lv.GridLines = false;
            lv.BorderStyle = BorderStyle.None;
            lv.Font = Theme.Small;
            lv.SetBounds(16, 48, 608, 424);
            lv.Columns.Add("开始", 80);
            lv.Columns.Add("结束", 80);
            lv.Columns.Add("时长", 90);
            lv.Columns.Add("期间使用的程序", 340);
            Controls.Add(lv);
            if (day.Sessions != null)
            {
                foreach (SessionRecord s in day.Sessions)
                {
                    List<string> apps = new List<string>();
                    if (s.Apps != null)
                    {
                        // Sorting a copy leaves the session's own app list in its stored order;
                        // the comparison puts the most seconds first.
                        List<AppSlice> ap = new List<AppSlice>(s.Apps);
                        ap.Sort(delegate(AppSlice a, AppSlice b) { return b.Seconds.CompareTo(a.Seconds); });
                        foreach (AppSlice a in ap) apps.Add(AppNames.Friendly(a.Name));
                    }
                    ListViewItem it = new ListViewItem(s.Start);
                    it.SubItems.Add(s.End);
                    it.SubItems.Add(TimeEngine.Clock(s.Seconds));
                    // App names are joined with the Chinese enumeration comma 、.
                    it.SubItems.Add(string.Join("、", apps.ToArray()));
                    lv.Items.Add(it);
                }
            }
            // Covers both a null session list and an empty one, since either leaves the list view
            // empty.
            if (lv.Items.Count == 0)
            {
                Label none = new Label();
                none.Text = "这一天没有有效使用记录。";
                none.ForeColor = Theme.TextMuted;
                none.BackColor = Color.Transparent;
                none.AutoSize = false;
                none.SetBounds(20, 100, 400, 24);
                Controls.Add(none);
            }
            Panel pl = new Panel();
            pl.Dock = DockStyle.Bottom;
            pl.Height = 56;
            pl.BackColor = Theme.Surface;
            Controls.Add(pl);
            FlatButton close = new FlatButton();
            close.Text = "关闭";
            // The Right anchor keeps the close button at the same distance from the panel's right
            // edge as the dialog is resized.
            close.SetBounds(pl.Width - 106, 10, 92, 36);
            close.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            close.Click += delegate { Close(); };
            pl.Controls.Add(close);
        }
    }
}
