/*
 * Shows today's quota ring, a status card and a 14-day usage bar chart, all fed from GuardEngine.
 * Build lays the cards out once. Tick paints one GuardStatus into the ring and status rows, and
 * RefreshView calls Tick with engine.Snapshot() and then reloads the chart. Tick is public and
 * accepts any status, while LoadChart runs only from RefreshView. LayoutCards stretches the state
 * and chart cards to the content width on resize. Of the two buttons, locking goes straight to the
 * engine, and adding time first needs the parent password and then AddTimeDialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using KidsPCGuard.Core;

namespace KidsPCGuard.UI.Pages
{
    /// <summary>概览：今日额度环、当前状态、近 14 天柱状图。</summary>
    internal sealed class DashboardPage : PageBase
    {
        /// <summary>
        /// Provides snapshots, stats, per-day limits, the config store and the lock action.
        /// </summary>
        private readonly GuardEngine _engine;

        private ProgressRing _ring;
        private CardPanel _stateCard, _chartCard;
        private Label _ringCaption, _stateLine, _todayLine, _appLine, _periodLine;
        private FlatButton _addTime, _lockNow;
        private UsageBarChart _chart;
        private Label _chartTitle;
        private Label _siteState, _watchdogState;

        public DashboardPage(GuardEngine engine)
        {
            _engine = engine;
            Build();
        }

        public override string Title { get { return "概览"; } }

        private void Build()
        {
            AutoScroll = true;

            Label title = new Label();
            title.Text = "今天的电脑使用情况";
            title.Font = Theme.H1; title.ForeColor = Theme.Text; title.BackColor = Color.Transparent;
            title.AutoSize = false; title.SetBounds(0, 0, 620, 38);
            Body.Controls.Add(title);

            Label sub = new Label();
            sub.Text = "所有统计只计入「孩子实际在操作」的时间，闲置不动不会扣时长。";
            sub.Font = Theme.Small; sub.ForeColor = Theme.TextMuted; sub.BackColor = Color.Transparent;
            sub.AutoSize = false; sub.SetBounds(0, 38, 640, 24);
            Body.Controls.Add(sub);

            // —— 额度大环卡 ——
            CardPanel ringCard = new CardPanel();
            // The ring card is fixed at 330 pixels wide at x 0. The state card starts 16 pixels to
            // its right, at x 346.
            ringCard.SetBounds(0, 68, 330, 300);
            Body.Controls.Add(ringCard);

            Label rt = new Label();
            rt.Text = "今日额度";
            rt.Font = Theme.H3; rt.ForeColor = Theme.Text; rt.BackColor = Color.Transparent;
            rt.TextAlign = ContentAlignment.MiddleCenter;
            rt.SetBounds(0, 20, 330, 24);
            ringCard.Controls.Add(rt);

            _ring = new ProgressRing();
            _ring.SetBounds(35, 52, 260, 200);
            ringCard.Controls.Add(_ring);

            _ringCaption = new Label();
            _ringCaption.Text = "";
            _ringCaption.Font = Theme.BodyBold; _ringCaption.ForeColor = Theme.Text; _ringCaption.BackColor = Color.Transparent;
            _ringCaption.TextAlign = ContentAlignment.MiddleCenter;
            _ringCaption.SetBounds(20, 254, 290, 22);
            ringCard.Controls.Add(_ringCaption);

            _stateLine = new Label();
            _stateLine.Text = "";
            _stateLine.Font = Theme.Small; _stateLine.ForeColor = Theme.TextMuted; _stateLine.BackColor = Color.Transparent;
            _stateLine.TextAlign = ContentAlignment.MiddleCenter;
            _stateLine.SetBounds(20, 274, 290, 20);
            ringCard.Controls.Add(_stateLine);

            // —— 状态卡 ——
            CardPanel stateCard = new CardPanel();
            // Width 0 is replaced by LayoutCards with the space left of the content width.
            stateCard.SetBounds(346, 68, 0, 300);
            Body.Controls.Add(stateCard);
            _stateCard = stateCard;

            Label st = new Label();
            st.Text = "当前状态";
            st.Font = Theme.H3; st.ForeColor = Theme.Text; st.BackColor = Color.Transparent;
            st.AutoSize = false; st.SetBounds(22, 20, 400, 24);
            stateCard.Controls.Add(st);

            // Each row sits 32 pixels below the one before, starting at y 58.
            _todayLine = MakeRow(stateCard, 58, "今日已用");
            _appLine = MakeRow(stateCard, 90, "正在使用");
            _periodLine = MakeRow(stateCard, 122, "允许时段");
            _siteState = MakeRow(stateCard, 154, "网站拦截");
            _watchdogState = MakeRow(stateCard, 186, "后台守护");

            _addTime = new FlatButton();
            _addTime.Text = "临时加时";
            _addTime.SetBounds(22, 226, 106, 38);
            _addTime.Click += delegate { AskAddTime(); };
            stateCard.Controls.Add(_addTime);

            _lockNow = new FlatButton();
            _lockNow.Text = "立即锁定";
            _lockNow.Fill = Color.FromArgb(0xEE, 0xF1, 0xF5);
            _lockNow.TextColor = Theme.TextMuted;
            _lockNow.HoverFill = Color.FromArgb(0xE3, 0xE7, 0xED);
            _lockNow.PressFill = Color.FromArgb(0xD8, 0xDD, 0xE5);
            _lockNow.SetBounds(136, 226, 106, 38);
            // Locking runs at once with no password, unlike adding time.
            _lockNow.Click += delegate { _engine.LockNow(); };
            stateCard.Controls.Add(_lockNow);

            // —— 柱状图 ——
            CardPanel chartCard = new CardPanel();
            chartCard.SetBounds(0, 384, 0, 246);
            Body.Controls.Add(chartCard);
            _chartCard = chartCard;

            _chartTitle = new Label();
            _chartTitle.Text = "近 14 天用量";
            _chartTitle.Font = Theme.H3; _chartTitle.ForeColor = Theme.Text; _chartTitle.BackColor = Color.Transparent;
            _chartTitle.AutoSize = false; _chartTitle.SetBounds(22, 16, 400, 24);
            chartCard.Controls.Add(_chartTitle);

            _chart = new UsageBarChart();
            _chart.SetBounds(14, 44, 0, 186);
            chartCard.Controls.Add(_chart);

            Resize += delegate { LayoutCards(); };
            LayoutCards();
        }

        /// <summary>
        /// Returns only the value label. Its Tag "value" lets LayoutCards find and widen it, while
        /// the caption stays 78 pixels wide.
        /// </summary>
        private Label MakeRow(Control parent, int y, string caption)
        {
            Panel row = new Panel();
            row.BackColor = Color.Transparent;
            row.SetBounds(22, y, 0, 28);
            parent.Controls.Add(row);

            Label c = new Label();
            c.Text = caption;
            c.Font = Theme.Small; c.ForeColor = Theme.TextMuted; c.BackColor = Color.Transparent;
            c.AutoSize = false; c.SetBounds(0, 0, 78, 28);
            c.TextAlign = ContentAlignment.MiddleLeft;
            row.Controls.Add(c);

            Label v = new Label();
            v.Text = "-";
            v.Font = Theme.BodyBold; v.ForeColor = Theme.Text; v.BackColor = Color.Transparent;
            v.AutoSize = false; v.Tag = "value";
            v.SetBounds(80, 0, 300, 28);
            v.TextAlign = ContentAlignment.MiddleLeft;
            row.Controls.Add(v);

            return v;
        }

        private void LayoutCards()
        {
            int w = ContentWidth;
            if (w < 200 || _stateCard == null || _chartCard == null) return;
            // The state card takes the width right of x 346, at least 240. For w 900 that gives
            // 554, so rows become 510 wide and value labels 424.
            int stateW = w - 346;
            if (stateW < 240) stateW = 240;
            _stateCard.SetBounds(346, 68, stateW, 300);
            foreach (Control c in _stateCard.Controls)
            {
                // Row panels from MakeRow have no Tag, so they are widened to stateW - 44.
                if (c is Panel && c.Tag == null) c.Width = stateW - 44;
                // Only the value labels from MakeRow carry a Tag; they sit inside the row panels
                // and are never narrower than 60 pixels.
                foreach (Control v in c.Controls)
                {
                    Label l = v as Label;
                    if (l != null && l.Tag != null) l.Width = Math.Max(60, stateW - 130);
                }
            }
            _chartCard.SetBounds(0, 384, w, 246);
            _chart.SetBounds(14, 44, w - 28, 186);
        }

        private void AskAddTime()
        {
            // The password comes first; if it is refused, the dialog never opens.
            if (!PasswordDialog.Ask(this, "临时加时", "加时需要家长密码。", true)) return;
            using (AddTimeDialog dlg = new AddTimeDialog(_engine))
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    // The engine is told to reread config only when the dialog ends with OK.
                    _engine.OnConfigChanged();
                }
            }
        }

        public override void RefreshView()
        {
            Tick(_engine.Snapshot());
            LoadChart();
        }

        public void Tick(GuardStatus s)
        {
            // A null status leaves the whole display unchanged.
            if (s == null) return;
            if (s.Unlimited)
            {
                _ring.Value = 0;
                _ring.RingColor = Theme.Success;
                _ring.CenterText = "不限时";
                _ring.SubText = "今天没有上限";
                _ringCaption.Text = "今天不做时长限制";
            }
            else
            {
                // ratio is used seconds over the limit in seconds, or 0 when the limit is 0 or
                // less. 2400 s of a 60-minute limit gives 0.667 (accent), 2880 s gives 0.8 (warn),
                // and 3600 s or more gives 1 or above (danger).
                double ratio = s.LimitMinutes <= 0 ? 0 : (double)s.UsedSeconds / (s.LimitMinutes * 60);
                _ring.Value = ratio;
                _ring.RingColor = ratio >= 1 ? Theme.Danger : (ratio >= 0.8 ? Theme.Warn : Theme.Accent);
                _ring.CenterText = TimeEngine.Clock(s.RemainingSeconds);
                _ring.SubText = "剩余";
                // Minutes are found by integer division, so 2459 used seconds show as 40.
                _ringCaption.Text = "已用 " + (s.UsedSeconds / 60) + " / " + s.LimitMinutes + " 分钟" +
                                    (s.BonusMinutes > 0 ? "（含加时 " + s.BonusMinutes + " 分钟）" : "");
            }
            // The ring's fields do not repaint it by themselves.
            _ring.Invalidate();
            _stateLine.Text = s.ReasonText;
            // The text is green while counting, red only when paused because the limit was
            // reached, and amber for any other pause reason.
            _stateLine.ForeColor = s.Counting ? Theme.Success : (s.Reason == PauseReason.LimitReached ? Theme.Danger : Theme.Warn);

            _todayLine.Text = TimeEngine.HumanDuration(s.UsedSeconds) + (s.Unlimited ? "（不限时）" : (" / 上限 " + s.LimitMinutes + " 分钟"));
            _appLine.Text = s.CurrentAppText;
            _periodLine.Text = s.PeriodText;
            _siteState.Text = s.HostsActive ? ("已生效，" + s.HostsEntryCount + " 条规则") : "未启用（黑名单为空或没有权限）";
            _siteState.ForeColor = s.HostsActive ? Theme.Success : Theme.Text;
            // The watchdog state is read from the config store rather than from the snapshot.
            _watchdogState.Text = _engine.Store.Current.WatchdogEnabled ? "守护进程已开启" : "未开启";
            _watchdogState.ForeColor = _engine.Store.Current.WatchdogEnabled ? Theme.Success : Theme.Text;
        }

        private void LoadChart()
        {
            // Each day's date string is parsed as yyyy-MM-dd, and its limit is asked of the time
            // engine for that date. A date that fails to parse gets 0, so limits stays the same
            // length as days and index-aligned with it.
            List<DayUsage> days = _engine.Stats.Recent(14);
            List<int> limits = new List<int>();
            foreach (DayUsage d in days)
            {
                int lim = 0;
                DateTime parsed;
                if (DateTime.TryParseExact(d.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
                {
                    lim = _engine.Time.EffectiveLimitMinutes(parsed);
                }
                limits.Add(lim);
            }
            _chart.SetData(days, limits);
        }
    }
}
