/*
 * Builds the weekly schedule settings page. It has a bar of preset buttons, then one panel holding
 * seven day rows (Sunday first, indexed by (int)DayOfWeek) and four cards: global rhythm, what
 * happens when time runs out, remaining-time warnings, and bonus-time records. Load copies
 * _store.Current and each day's rule into the controls while _loading is true, so change events
 * raised during filling are not written back. Later user edits return through SaveRow for one day
 * or SaveGlobal for every global field; each writes inside _store.Mutate and then calls
 * _engine.OnConfigChanged. Presets and the add-time dialog change the config elsewhere and then
 * re-run Load. LayoutAll recomputes every position from ContentWidth on each resize.
 */
using System; using System.Collections.Generic; using System.Drawing; using System.Globalization; using System.Windows.Forms;
using KidsPCGuard.Core;

namespace KidsPCGuard.UI.Pages
{
    /// <summary>「时间计划」页：按天的上限/时段、休息与提醒、到时处理、加时记录。</summary>
    internal sealed class SchedulePage : PageBase
    {
        /// <summary>
        /// Told about every config write this page makes through OnConfigChanged; it also supplies
        /// the store and handles bonus removal.
        /// </summary>
        private readonly GuardEngine _engine;
        private readonly ConfigStore _store;

        /// <summary>
        /// Indexed by (int)DayOfWeek. Load and SaveRow use _rows[i] for day i, which holds because
        /// Build adds the rows in order 0..6.
        /// </summary>
        private readonly List<DayRow> _rows = new List<DayRow>();
        private Panel _dayList;
        private ListView _bonusList;
        private Label _bonusHint;
        private CardPanel _cardGlobal, _cardAction, _cardWarn, _cardBonus;
        private Stepper _idle, _continuous, _breakLen, _standUp;
        private ToggleSwitch _lockOnExhausted, _killBrowsers, _lockForbidden;
        private Stepper _lockDelay;
        private Stepper _warn1, _warn2;
        private Label _warnHint;
        /// <summary>
        /// True only inside Load's try block. Every save handler checks it, so values pushed into
        /// controls during a load are never saved back as edits.
        /// </summary>
        private bool _loading;

        public SchedulePage(GuardEngine engine)
        {
            // The store comes from the engine, so Load and the save methods work on the engine's
            // own Store.
            _engine = engine; _store = engine.Store;
            AutoScroll = true;
            // Build must come first, because Load writes into the steppers, toggles and rows that
            // Build creates.
            Build();
            Load();
        }

        public override string Title { get { return "时间计划"; } }

        private void Build()
        {
            var title = new Label { Text = "时间计划", Font = Theme.H1, ForeColor = Theme.Text, BackColor = Color.Transparent, AutoSize = false };
            title.SetBounds(0, 0, 620, 38); Body.Controls.Add(title);
            var desc = new Label { Text = "按天分别设定「每天能用多久」和「什么时段能用」。上限填 0 表示不限时。", Font = Theme.Small, ForeColor = Theme.TextMuted, BackColor = Color.Transparent, AutoSize = false };
            desc.SetBounds(0, 38, 700, 24); Body.Controls.Add(desc);

            AddBulkBar(62);

            // 7 天行
            _dayList = new Panel { BackColor = Color.Transparent };
            // Created with zero size. LayoutAll later moves it below the preset bar and sets its
            // height to cover all rows and cards.
            _dayList.SetBounds(0, 106, 0, 0);
            Body.Controls.Add(_dayList);
            // Each row gets SaveRow as its change callback, so any edit in row i saves only day i.
            for (int i = 0; i < 7; i++)
            {
                var row = new DayRow((DayOfWeek)i, SaveRow);
                _rows.Add(row);
                _dayList.Controls.Add(row);
            }

            // 全局节律
            var card = new CardPanel(); card.SetBounds(0, 0, 0, 296); _dayList.Controls.Add(card); _cardGlobal = card;
            // The four steppers below sit 60 px apart (y = 58, 118, 178, 238) inside the 296 px
            // card.
            var globalTitle = new Label { Text = "全局节律与提醒", Font = Theme.H3, ForeColor = Theme.Text, BackColor = Color.Transparent, AutoSize = false };
            globalTitle.SetBounds(22, 18, 400, 24); card.Controls.Add(globalTitle);
            // The second argument is the initial value. NewStepper passes 0 as the lower bound for
            // every stepper, so _breakLen starts at 1 but its bound is still 0.
            _idle = NewStepper(card, "无操作多久后暂停计时", 0, 60, 1, "分钟", 58, "填 0 表示只要在动就一直计时");
            _continuous = NewStepper(card, "连续使用强制休息", 0, 480, 10, "分钟", 118, "到点强制休息，填 0 表示不强制");
            _breakLen = NewStepper(card, "强制休息时长", 1, 120, 5, "分钟", 178, "休息结束自动恢复计时");
            _standUp = NewStepper(card, "连续使用满多久提醒一次", 0, 240, 10, "分钟", 238, "只弹提醒，不强制休息；90 分钟 = 1.5 小时，填 0 关闭");

            // 到时怎么处理
            var actCard = new CardPanel(); actCard.SetBounds(0, 0, 0, 236); _dayList.Controls.Add(actCard); _cardAction = actCard;
            var actTitle = new Label { Text = "到时怎么处理", Font = Theme.H3, ForeColor = Theme.Text, BackColor = Color.Transparent, AutoSize = false };
            actTitle.SetBounds(22, 18, 400, 24); actCard.Controls.Add(actTitle);
            // Toggles sit at y = 58, 150 and 192, with the lock-delay stepper at 108 between the
            // first two.
            _lockOnExhausted = NewToggle(actCard, "额度用完后锁定电脑", 58, "先弹提示界面，倒计时结束自动锁屏（Windows 锁屏，不需要密码也能用）");
            _lockDelay = NewStepper(actCard, "锁定前倒计时", 0, 300, 10, "秒", 108, "给孩子一点时间收尾");
            _killBrowsers = NewToggle(actCard, "额度用尽时同时结束浏览器", 150, "避免孩子改 hosts 或切到别的应用继续用");
            _lockForbidden = NewToggle(actCard, "禁用时段内开机直接锁屏", 192, "到点弹出提示界面，倒计时结束自动锁定电脑；家长输密码可提前解除");

            // 剩余时间提醒
            var warnCard = new CardPanel(); warnCard.SetBounds(0, 0, 0, 124); _dayList.Controls.Add(warnCard); _cardWarn = warnCard;
            var warnTitle = new Label { Text = "剩余时间提醒", Font = Theme.H3, ForeColor = Theme.Text, BackColor = Color.Transparent, AutoSize = false };
            warnTitle.SetBounds(22, 18, 400, 24); warnCard.Controls.Add(warnTitle);
            // Two columns on one line. _warn2 is first placed at x = 560, and LayoutWarnCard moves
            // it once the card has a real width.
            _warn1 = NewStepperAt(warnCard, "第一次提醒（还剩）", 0, 120, 1, "分钟", 22, 56, 200);
            _warn2 = NewStepperAt(warnCard, "第二次提醒（还剩）", 0, 60, 1, "分钟", 560, 56, 200);
            // At this point the card is still 0 px wide, so this call returns at its width check;
            // the real placement happens from LayoutAll at the end of Build.
            LayoutWarnCard();
            _warnHint = new Label { Text = "填 0 表示关闭这一档。建议第一次 5 分钟、第二次 1 分钟，给孩子收尾的时间。", Font = Theme.Tiny, ForeColor = Theme.TextFaint, BackColor = Color.Transparent, AutoSize = false };
            // The hint's width is reset to the card width minus 44 by LayoutWarnCard.
            _warnHint.SetBounds(22, 96, 700, 18); warnCard.Controls.Add(_warnHint);

            // 临时加时记录
            var bonusCard = new CardPanel(); bonusCard.SetBounds(0, 0, 0, 250); _dayList.Controls.Add(bonusCard); _cardBonus = bonusCard;
            var bonusTitle = new Label { Text = "临时加时记录", Font = Theme.H3, ForeColor = Theme.Text, BackColor = Color.Transparent, AutoSize = false };
            bonusTitle.SetBounds(22, 18, 400, 24); bonusCard.Controls.Add(bonusTitle);
            _bonusHint = new Label { Text = "家长在「临时加时」里加的时间会记录在这里，撤销后立刻生效。", Font = Theme.Small, ForeColor = Theme.TextMuted, BackColor = Color.Transparent, AutoSize = false };
            _bonusHint.SetBounds(22, 46, 700, 20); bonusCard.Controls.Add(_bonusHint);
            _bonusList = new ListView
            {
                View = View.Details, FullRowSelect = true, GridLines = false, BorderStyle = BorderStyle.None,
                BackColor = Theme.Surface, Font = Theme.Small
            };
            // Width is 0 here; LayoutAll stretches the list to the card width minus 36.
            _bonusList.SetBounds(18, 72, 0, 140);
            _bonusList.Columns.Add("加时", 80);
            _bonusList.Columns.Add("生效范围", 200);
            _bonusList.Columns.Add("备注", 200);
            _bonusList.Columns.Add("添加时间", 150);
            bonusCard.Controls.Add(_bonusList);
            var rmBtn = new FlatButton { Text = "撤销选中", Fill = ColorTranslator.FromHtml("#EEF1F5"), TextColor = Theme.TextMuted, HoverFill = ColorTranslator.FromHtml("#E3E7ED"), PressFill = ColorTranslator.FromHtml("#D8DDE5") };
            // Removes only the first selected record; see RemoveBonus.
            rmBtn.SetBounds(18, 214, 96, 32); rmBtn.Click += (s, e) => RemoveBonus(); bonusCard.Controls.Add(rmBtn);
            var addBtn = new FlatButton { Text = "临时加时" };
            addBtn.SetBounds(122, 214, 96, 32);
            addBtn.Click += (s, e) =>
            {
                // Nothing happens unless the parent password check passes. A cancelled
                // AddTimeDialog also leaves the config and the page untouched.
                if (!PasswordDialog.Ask(this, "临时加时", "加时需要家长密码。", true)) return;
                using (var dlg = new AddTimeDialog(_engine))
                {
                    // After a confirmed addition the engine is told first, then Load refreshes
                    // every control and the bonus list from the updated config.
                    if (dlg.ShowDialog(this) == DialogResult.OK) { _engine.OnConfigChanged(); Load(); }
                }
            };
            bonusCard.Controls.Add(addBtn);

            // Every resize re-runs the full layout, which depends on the current content width.
            Resize += (s, e) => LayoutAll();
            LayoutAll();
        }

        /// <summary>
        /// Sunday first, so the index is (int)DayOfWeek. Day rows and the weekly bonus scope text
        /// both read names from here.
        /// </summary>
        private static readonly string[] DayNames = { "周日", "周一", "周二", "周三", "周四", "周五", "周六" };

        /// <summary>预设操作栏：一键应用常见的方案，并支持恢复默认。</summary>
        private void AddBulkBar(int y)
        {
            // The bar is added straight to Body, not to _dayList, so it stays above the day rows.
            var bar = new Panel { BackColor = Color.Transparent };
            bar.SetBounds(0, y, 0, 36);
            Body.Controls.Add(bar);
            // The panel tags itself. LayoutAll recognises the preset bar as the Body panel whose
            // Tag is a Panel; _dayList has no Tag and is skipped.
            bar.Tag = bar;

            int x = 0;
            // Each row pairs the button text with the key that ApplyPreset matches on.
            var items = new[,] {
                { "工作日 1 小时", "wd60" },
                { "工作日 2 小时", "wd120" },
                { "工作日 3 小时", "wd180" },
                { "周末 4 小时", "we240" },
                { "全部不限时", "all0" },
                { "睡觉时段 21-7", "sleep" },
                { "恢复默认", "reset" },
            };
            for (int i = 0; i < items.GetLength(0); i++)
            {
                var b = new FlatButton { Text = items[i, 0], Fill = Theme.Surface, TextColor = Theme.TextMuted, HoverFill = Theme.SurfaceHover, PressFill = Theme.SurfacePress, Outline = true, OutlineColor = Theme.BorderStrong };
                // This position and the x step are only a first estimate; LayoutBar later
                // overwrites each button's width and location.
                b.SetBounds(x, 0, 0, 32);
                b.AutoSize = true; b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                b.Padding = new Padding(14, 0, 14, 0);
                string key = items[i, 1];
                // The key is copied into a local inside the loop, so each lambda keeps its own
                // preset key.
                b.Click += (s, e) => ApplyPreset(key);
                bar.Controls.Add(b);
                x += b.Width + 8;
            }

            // 初次尺寸估算，完整布局在 LayoutAll 里
        }

        /// <summary>把这条预设应用到一周 7 天（工作日/周末按预设区分）。</summary>
        private void ApplyPreset(string key)
        {
            // Runs over all seven days inside one Mutate. Weekend means d == 0 or 6. Weekday
            // presets skip weekend days and "we240" skips weekdays, so for example "wd120" sets
            // Wednesday (d = 3) to 120 and leaves Sunday (d = 0) unchanged.
            _store.Mutate(cfg =>
            {
                for (int d = 0; d < 7; d++)
                {
                    bool weekend = d == 0 || d == 6;
                    var set = _store.GetDay((DayOfWeek)d);
                    if (key == "wd60" && !weekend) set.LimitMinutes = 60;
                    else if (key == "wd120" && !weekend) set.LimitMinutes = 120;
                    else if (key == "wd180" && !weekend) set.LimitMinutes = 180;
                    else if (key == "we240" && weekend) set.LimitMinutes = 240;
                    else if (key == "all0") set.LimitMinutes = 0;
                    else if (key == "sleep")
                    {
                        // The sleep preset applies to every day. It replaces all forbidden periods
                        // with one range from 1260 to 420 minutes, a start later than the end,
                        // spanning midnight.
                        set.ForbiddenPeriods = new List<TimeRange>(); set.ForbiddenPeriods.Add(new TimeRange(21 * 60, 7 * 60));
                    }
                    else if (key == "reset")
                    {
                        // Reset rebuilds the whole day rule. Weekends get a 240-minute limit with
                        // 09:00–12:00 and 14:00–21:00, weekdays get 120 minutes with 16:00–21:00,
                        // and every day gets the 21:00–07:00 forbidden range.
                        set.Enabled = true; set.LimitMinutes = weekend ? 240 : 120;
                        set.Periods = new List<TimeRange>();
                        set.ForbiddenPeriods = new List<TimeRange>(); set.ForbiddenPeriods.Add(new TimeRange(21 * 60, 7 * 60));
                        if (weekend) { set.Periods.Add(new TimeRange(9 * 60, 12 * 60)); set.Periods.Add(new TimeRange(14 * 60, 21 * 60)); }
                        else { set.Periods.Add(new TimeRange(16 * 60, 21 * 60)); }
                    }
                }
            });
            // Load runs after the notification with _loading set, so refreshing the controls does
            // not save the preset a second time.
            _engine.OnConfigChanged();
            Load();
            Msg.Info(this, "已应用", "时间计划已更新。");
        }

        /// <summary>创建一个带说明的数字输入。</summary>
        private Stepper NewStepper(Control parent, string caption, int value, int max, int step, string unit, int y, string hint)
        {
            // Fixed three-column line: caption at x = 22, stepper at x = 300 raised 4 px to centre
            // it, and hint at x = 482.
            var cap = new Label { Text = caption, Font = Theme.Body, ForeColor = Theme.Text, BackColor = Color.Transparent, AutoSize = false };
            cap.SetBounds(22, y, 250, 20); parent.Controls.Add(cap);
            var s = new Stepper(value, 0, max, step, unit) { Caption = caption };
            s.SetBounds(300, y - 4, 172, 38); parent.Controls.Add(s);
            var h = new Label { Text = hint, Font = Theme.Tiny, ForeColor = Theme.TextFaint, BackColor = Color.Transparent, AutoSize = false };
            h.SetBounds(482, y + 4, 440, 18); parent.Controls.Add(h);
            // Any one stepper change saves all ten global fields through SaveGlobal.
            s.ValueChanged += (o, e) => { if (!_loading) SaveGlobal(); };
            return s;
        }

        /// <summary>把数字输入放在指定 x 位置，用于「两列对称」的卡片。</summary>
        private Stepper NewStepperAt(Control parent, string caption, int value, int max, int step, string unit, int x, int y, int labelW)
        {
            // The stepper sits labelW + 10 px right of its caption. LayoutWarnCard depends on this
            // offset when it moves the second column.
            var cap = new Label { Text = caption, Font = Theme.Body, ForeColor = Theme.Text, BackColor = Color.Transparent, AutoSize = false };
            cap.SetBounds(x, y + 4, labelW, 24); parent.Controls.Add(cap);
            var s = new Stepper(value, 0, max, step, unit) { Caption = caption };
            s.SetBounds(x + labelW + 10, y, 172, 38); parent.Controls.Add(s);
            // Same guarded save as NewStepper, so warning thresholds are saved with the other
            // globals.
            s.ValueChanged += (o, e) => { if (!_loading) SaveGlobal(); };
            return s;
        }

        private ToggleSwitch NewToggle(Control parent, string caption, int y, string hint)
        {
            var t = new ToggleSwitch();
            // Switch at x = 22 and caption at x = 78; the hint goes 22 px below the caption.
            t.SetBounds(22, y, 44, 24); parent.Controls.Add(t);
            var cap = new Label { Text = caption, Font = Theme.Body, ForeColor = Theme.Text, BackColor = Color.Transparent, AutoSize = false };
            cap.SetBounds(78, y - 1, 300, 24); parent.Controls.Add(cap);
            var h = new Label { Text = hint, Font = Theme.Tiny, ForeColor = Theme.TextFaint, BackColor = Color.Transparent, AutoSize = false };
            h.SetBounds(78, y + 22, 700, 18); parent.Controls.Add(h);
            t.ValueChanged += (o, e) => { if (!_loading) SaveGlobal(); };
            return t;
        }

        // ==================== 数据 ====================

        public override void RefreshView() { Load(); }

        private void Load()
        {
            // The flag is cleared in finally, so a failure while filling controls cannot leave
            // later edits unsaved.
            _loading = true;
            try
            {
                var cfg = _store.Current;
                // Filling a row may fire its change callback; SaveRow returns at once because
                // _loading is still true.
                for (int i = 0; i < 7; i++) _rows[i].Load(_store.GetDay((DayOfWeek)i));
                _idle.SetValueSilent(cfg.IdlePauseMinutes);
                _continuous.SetValueSilent(cfg.MaxContinuousMinutes);
                _breakLen.SetValueSilent(cfg.BreakMinutes);
                _standUp.SetValueSilent(cfg.StandUpReminderMinutes);
                _warn1.SetValueSilent(cfg.WarnMinutes1);
                _warn2.SetValueSilent(cfg.WarnMinutes2);
                // Toggles are set through Value rather than a silent setter; their handlers skip
                // saving because of the _loading check.
                _lockOnExhausted.Value = cfg.LockOnExhausted;
                _lockDelay.SetValueSilent(cfg.LockDelaySeconds);
                _killBrowsers.Value = cfg.KillBrowsersOnExhausted;
                _lockForbidden.Value = cfg.LockInForbiddenPeriod;
            }
            finally { _loading = false; }
            // Layout runs after the rows are filled, because their chip contents may have changed.
            // LoadBonus only fills a list and raises no save, so it sits outside the guarded
            // block.
            LayoutAll();
            LoadBonus();
        }

        private void SaveRow(DayOfWeek day)
        {
            // A row being filled by Load raises this too; only the parent's edits are saved.
            if (_loading) return;
            // The row's current state is copied into the stored day rule.
            var row = _rows[(int)day];
            _store.Mutate(cfg =>
            {
                var d = _store.GetDay(day);
                d.Enabled = row.IsDayEnabled; d.LimitMinutes = row.Limit;
                // The row's lists are assigned by reference. Until the next Load replaces them
                // with clones, the stored rule and the row hold the same list objects.
                d.Periods = row.Periods; d.ForbiddenPeriods = row.ForbiddenPeriods;
            });
            _engine.OnConfigChanged();
        }

        private void SaveGlobal()
        {
            // Writes every global field from the controls, whichever control fired, so each save
            // stores one consistent set.
            _store.Mutate(cfg =>
            {
                cfg.IdlePauseMinutes = _idle.Value;
                cfg.MaxContinuousMinutes = _continuous.Value;
                cfg.BreakMinutes = _breakLen.Value;
                cfg.StandUpReminderMinutes = _standUp.Value;
                cfg.WarnMinutes1 = _warn1.Value;
                cfg.WarnMinutes2 = _warn2.Value;
                cfg.LockOnExhausted = _lockOnExhausted.Value;
                cfg.LockDelaySeconds = _lockDelay.Value;
                cfg.KillBrowsersOnExhausted = _killBrowsers.Value;
                cfg.LockInForbiddenPeriod = _lockForbidden.Value;
            });
            _engine.OnConfigChanged();
        }

        private void LoadBonus()
        {
            // The list is rebuilt from scratch each time, so it always mirrors the current config.
            _bonusList.Items.Clear();
            var bonus = _store.Current.Bonus;
            if (bonus == null) return;
            for (int i = 0; i < bonus.Count; i++)
            {
                // Null entries and entries marked Deleted are skipped, but i still counts them.
                var b = bonus[i]; if (b == null || b.Deleted) continue;
                var item = new ListViewItem("+" + b.Minutes + " 分钟");
                // The tag is the position in the full Bonus list, not the row in the ListView.
                // With a deleted entry at index 0, the first visible row carries tag 1.
                item.Tag = i;
                // "*" or an empty key means a repeating bonus: Day >= 0 shows the weekly day name
                // (Day = 6 gives Saturday), a negative Day shows every day. Any other key is shown
                // as a single date.
                string scope = (b.DateKey == "*" || string.IsNullOrEmpty(b.DateKey)) ? (b.Day >= 0 ? "每周" + DayNames[b.Day] : "每天") : b.DateKey + "（仅当天）";
                item.SubItems.Add(scope);
                item.SubItems.Add(b.Note);
                item.SubItems.Add(b.CreatedAt);
                _bonusList.Items.Add(item);
            }
            // The hint text switches between an empty-state message and a list heading, depending
            // on how many rows were added.
            if (_bonusList.Items.Count == 0) { _bonusHint.Text = "目前没有加时记录。家长可以在概览页点「临时加时」为孩子加时间。"; }
            else { _bonusHint.Text = "加时记录（撤销后立即生效）："; }
        }

        private void RemoveBonus()
        {
            // Without a selection the user gets a message and nothing is removed.
            if (_bonusList.SelectedItems.Count == 0) { Msg.Info(this, "请先选择", "请在列表里选中一条加时记录。"); return; }
            if (!Msg.Confirm(this, "撤销加时", "确定撤销选中的加时记录吗？")) return;
            var tag = _bonusList.SelectedItems[0].Tag;
            // Only the first selected row is used. Its tag is the Bonus index set in LoadBonus,
            // passed to the engine, and the list is then rebuilt.
            if (tag is int idx) _engine.RemoveBonus(idx);
            LoadBonus();
        }

        // ==================== 排版 ====================

        private void LayoutAll()
        {
            // Below 200 px the method returns and leaves the previous layout in place.
            int cw = ContentWidth; if (cw < 200) return;
            int by = 0;
            foreach (Control c in Body.Controls)
            {
                // Only the self-tagged preset bar matches. by ends 14 px below the bar, which may
                // have grown to several lines.
                if (c is Panel bar && bar.Tag is Panel)
                {
                    bar.Width = cw; LayoutBar(bar);
                    by = bar.Bottom + 14;
                }
            }
            int y = 0;
            // Rows stack at 150 + 12 = 162 px each, so the seven rows end at y = 1134 before the
            // first card.
            foreach (var r in _rows) { r.SetBounds(0, y, cw, DayRow.RowHeight); r.LayoutRow(cw); y += DayRow.RowHeight + 12; }
            var cards = new[] { _cardGlobal, _cardAction, _cardWarn, _cardBonus };
            // These heights must match the ones given in Build. Cards stack with 16 px gaps: 296 +
            // 236 + 124 + 250 + 4 × 16 = 970, so the panel's height is 1134 + 970 = 2104.
            int[] heights = { 296, 236, 124, 250 };
            for (int i = 0; i < cards.Length && i < heights.Length; i++) { if (cards[i] != null) { cards[i].SetBounds(0, y, cw, heights[i]); if (cards[i] == _cardBonus && _bonusList != null) _bonusList.SetBounds(18, 72, cw - 36, 140); y += heights[i] + 16; } }
            // The panel starts below the preset bar and takes the full stacked height, which is
            // what AutoScroll has to scroll through.
            _dayList.SetBounds(0, by, cw, y);
            // Runs last, because it reads the warning card's width that was just set.
            LayoutWarnCard();
        }

        /// <summary>重新摆剩余时间提醒的两列输入，跟随窗口宽度调整位置。</summary>
        private void LayoutWarnCard()
        {
            // Returns until both the second stepper and its card exist.
            if (_warn2 == null || _cardWarn == null) return;
            // Needs at least 560 px, the x where the second column was first placed. The second
            // column starts 24 px right of the first stepper, or at half - 200 on a wider card.
            // For example, with cw = 856: leftEnd = max(428, 228) = 428, and _warn2 moves to x =
            // 638.
            int cw = _cardWarn.Width; if (cw < 560) return;
            int half = cw / 2;
            int leftEnd = Math.Max(_warn1.Right + 24, half - 200);
            foreach (Control c in _cardWarn.Controls)
            {
                // The second stepper and its caption, the label NewStepperAt gave the same text;
                // the stepper sits labelW + 10 = 210 px right of its caption.
                if (c == _warn2) c.Left = leftEnd + 210;
                else if (c is Label && c.Text == _warn2.Caption) c.Left = leftEnd;
            }
            // Leaves 22 px of margin on each side, matching the hint's x = 22.
            if (_warnHint != null) _warnHint.Width = cw - 44;
        }

        /// <summary>重排一行预设按钮，自动换行。</summary>
        private void LayoutBar(Panel bar)
        {
            // Lays out against at least 200 px, even when the bar is narrower.
            int x = 0, row = 0, h = 0, bw = Math.Max(200, bar.Width);
            foreach (Control c in bar.Controls)
            {
                if (!(c is FlatButton b)) continue;
                // Width is the measured text plus 28, the 14 px padding on each side set in
                // AddBulkBar.
                b.Width = TextRenderer.MeasureText(b.Text, b.Font).Width + 28;
                // A button wraps only when it is not first on its line, so a button wider than the
                // bar still gets a line of its own.
                if (x > 0 && x + b.Width > bw) { x = 0; row++; h = 0; }
                b.Location = new Point(x, row * 40);
                x += b.Width + 8;
                if (b.Height > h) h = b.Height;
            }
            // Buttons are 32 px high with 8 px between lines, which matches the 40 px step above;
            // two lines give 2 × 32 + 8 = 72.
            bar.Height = (row + 1) * 32 + row * 8;
        }

        // ==================== 单天行控件 ====================

        private sealed class DayRow : CardPanel
        {
            /// <summary>
            /// LayoutAll uses this as the fixed height of every row; the period, forbidden and
            /// summary lines are placed to fit within it.
            /// </summary>
            public const int RowHeight = 150;
            private readonly DayOfWeek _day;
            /// <summary>
            /// SchedulePage.SaveRow is passed in here; it is called with _day after every change in
            /// this row.
            /// </summary>
            private readonly Action<DayOfWeek> _onChangedRef;

            private readonly Label _idx, _name, _weekendTag;
            private readonly ToggleSwitch _enabled;
            private readonly Label _enabledLabel;
            private readonly Label _limitLabel;
            private readonly Stepper _limit;
            private readonly Label _periodLabel, _forbiddenLabel;
            private readonly ChipFlow _chips, _forbiddenChips;
            private readonly FlatButton _addPeriod, _addForbidden;
            private readonly Label _summary;
            private readonly List<FlatButton> _quickBtns = new List<FlatButton>();

            public bool IsDayEnabled { get { return _enabled.Value; } }
            public int Limit { get { return _limit.Value; } }
            /// <summary>
            /// Load replaces the list with clones. Chip and dialog edits then add, remove or change
            /// items in place.
            /// </summary>
            public List<TimeRange> Periods { get; private set; }
            public List<TimeRange> ForbiddenPeriods { get; private set; }

            public DayRow(DayOfWeek day, Action<DayOfWeek> onChanged)
            {
                _day = day; _onChangedRef = onChanged;
                Periods = new List<TimeRange>(); ForbiddenPeriods = new List<TimeRange>();
                Radius = 10;
                BackColor = Theme.Surface;
                // Created but hidden by LayoutRow.
                _idx = MakeLabel(((int)day).ToString(), Theme.NumeralSm, ColorTranslator.FromHtml("#C9D2E0"));
                _name = MakeLabel(SchedulePage.DayNames[(int)day], Theme.H3, Theme.Text);
                _weekendTag = MakeLabel(day == DayOfWeek.Saturday || day == DayOfWeek.Sunday ? "周末" : "工作日", Theme.Tiny, Theme.TextFaint);
                _enabled = new ToggleSwitch();
                _enabled.ValueChanged += (o, e) => NotifyChanged();
                _enabledLabel = MakeLabel("启用", Theme.Small, Theme.TextMuted);
                _limitLabel = MakeLabel("每天上限", Theme.Body, Theme.Text);
                // Range 0..1440 minutes (a full day) in steps of 10. A value of 0 means no limit,
                // as the summary text shows.
                _limit = new Stepper(120, 0, 1440, 10, "分钟"); _limit.Caption = SchedulePage.DayNames[(int)day] + " 每日上限（分钟）";
                _limit.ValueChanged += (o, e) => NotifyChanged();
                // 0 is shown as "不限" and sets no limit.
                int[] presets = { 30, 60, 90, 120, 180, 0 };
                foreach (int p in presets)
                {
                    var b = MakeOutline(p == 0 ? "不限" : p.ToString(CultureInfo.InvariantCulture), Theme.TextMuted, Theme.Border);
                    b.Font = Theme.Tiny; b.Tag = p;
                    // Sets the stepper through Value, the same path as a manual change.
                    b.Click += (o2, e2) => _limit.Value = p;
                    _quickBtns.Add(b);
                }
                _periodLabel = MakeLabel("允许时段", Theme.Small, Theme.TextMuted);
                _chips = new ChipFlow();
                _addPeriod = MakeOutline("+ 允许时段", Theme.Accent, ColorTranslator.FromHtml("#C3D4F8"));
                _addPeriod.Font = Theme.Tiny;
                _addPeriod.Click += (o, e) => AddPeriod();
                _forbiddenLabel = MakeLabel("禁用时段", Theme.Small, Theme.Danger);
                _forbiddenChips = new ChipFlow();
                _addForbidden = MakeOutline("+ 禁用时段", Theme.Danger, ColorTranslator.FromHtml("#F3C6C6"));
                _addForbidden.Font = Theme.Tiny;
                _addForbidden.Click += (o, e) => AddForbidden();
                _summary = MakeLabel("", Theme.Tiny, Theme.TextFaint);

                Controls.Add(_idx); Controls.Add(_name); Controls.Add(_weekendTag); Controls.Add(_enabled); Controls.Add(_enabledLabel);
                Controls.Add(_limitLabel); Controls.Add(_limit);
                foreach (var b in _quickBtns) Controls.Add(b);
                Controls.Add(_periodLabel); Controls.Add(_chips); Controls.Add(_addPeriod);
                Controls.Add(_forbiddenLabel); Controls.Add(_forbiddenChips); Controls.Add(_addForbidden);
                Controls.Add(_summary);
            }

            private Label MakeLabel(string text, Font font, Color color) { return new Label { Text = text, Font = font, ForeColor = color, BackColor = Color.Transparent, AutoSize = false }; }
            private FlatButton MakeOutline(string text, Color textColor, Color outline) { return new FlatButton { Text = text, Fill = Theme.Surface, TextColor = textColor, HoverFill = Theme.SurfaceHover, PressFill = Theme.SurfacePress, Outline = true, OutlineColor = outline }; }

            public void Load(DayRule rule)
            {
                // The limit is set silently, but the toggle is not; any callback it raises reaches
                // SaveRow while the page is loading and is ignored there.
                _enabled.Value = rule.Enabled; _limit.SetValueSilent(rule.LimitMinutes);
                // Each range is cloned, so edits in the row don't touch the rule it was loaded
                // from until SaveRow assigns them back.
                Periods = new List<TimeRange>(); if (rule.Periods != null) foreach (var p in rule.Periods) Periods.Add(p.Clone());
                ForbiddenPeriods = new List<TimeRange>(); if (rule.ForbiddenPeriods != null) foreach (var p in rule.ForbiddenPeriods) ForbiddenPeriods.Add(p.Clone());
                RebuildChips(); RebuildForbiddenChips(); UpdateSummary();
            }

            public void LayoutRow(int width)
            {
                // Below 320 px nothing is moved. This includes the calls from RebuildChips before
                // the row has been given a width.
                if (width < 320) return;
                int w = width; int x = 18;
                _idx.Visible = false;
                _name.SetBounds(x, 10, 66, 24);
                _weekendTag.SetBounds(x, 32, 66, 18);
                _enabled.SetBounds(x + 74, 18, 44, 24);
                _enabledLabel.SetBounds(x + 124, 20, 52, 22);
                // Fixed left block: day name and weekend tag at x = 18, switch at 92, its label at
                // 142, and the limit label at 204.
                int lx = x + 186;
                // 先量出「每天上限」文字的真实宽度
                int limitW = TextRenderer.MeasureText(_limitLabel.Text, _limitLabel.Font).Width + 4;
                _limitLabel.SetBounds(lx, 18, limitW, 24);
                int limitX = lx + limitW + 8;
                _limit.SetBounds(limitX, 14, 160, 38);
                lx = limitX + 168;
                // 快捷按钮
                int preset = 0;
                // Total preset width: each button's text width plus 18 px padding plus a 6 px gap;
                // the trailing gap is then removed.
                foreach (var b in _quickBtns) preset += TextRenderer.MeasureText(b.Text, b.Font).Width + 18 + 6;
                preset -= 6;
                // All-or-nothing: the quick buttons appear only if every one of them fits right of
                // the stepper, otherwise all are hidden.
                bool showPresets = w - lx - x >= preset;
                for (int i = 0; i < _quickBtns.Count; i++)
                {
                    _quickBtns[i].Visible = showPresets;
                    if (showPresets)
                    {
                        _quickBtns[i].Width = TextRenderer.MeasureText(_quickBtns[i].Text, _quickBtns[i].Font).Width + 18;
                        _quickBtns[i].SetBounds(lx, 16, _quickBtns[i].Width, 30);
                        lx += _quickBtns[i].Width + 6;
                    }
                }

                // Chips fill the space between the label and the right-hand add button, with at
                // least 120 px. With w = 800: 800 − 18 − 92 − 100 − 18 = 572.
                int addBtnW = 100; int labelW = 92; int chipsW = Math.Max(120, w - x - labelW - addBtnW - x);
                _periodLabel.SetBounds(x, 58, labelW - 6, 26); _periodLabel.TextAlign = ContentAlignment.MiddleRight;
                _addPeriod.SetBounds(w - addBtnW - x, 56, addBtnW, 28);
                _chips.SetBounds(x + labelW, 54, chipsW, 30); _chips.LayoutChips(chipsW);

                int forbW = 104;
                // The forbidden line uses a 104 px add button, so with w = 800 its chip area is
                // 568 px.
                int forbLabelW = 92; int forbChipsW = Math.Max(120, w - x - forbLabelW - forbW - x);
                _forbiddenLabel.SetBounds(x, 94, forbLabelW - 6, 26); _forbiddenLabel.TextAlign = ContentAlignment.MiddleRight;
                _addForbidden.SetBounds(w - forbW - x, 92, forbW, 28);
                _forbiddenChips.SetBounds(x + forbLabelW, 90, forbChipsW, 30); _forbiddenChips.LayoutChips(forbChipsW);

                // Summary line at y = 124, the last line that fits in the 150 px row.
                _summary.SetBounds(x, 124, w - x * 2, 20);
            }

            private void RebuildChips()
            {
                _chips.SuspendLayout();
                _chips.Controls.Clear();
                // An empty list shows a placeholder instead of chips; no chips means the whole day
                // counts toward the limit.
                if (Periods.Count == 0)
                {
                    _chips.Controls.Add(Placeholder("未设置时段 = 全天累计计时"));
                }
                else
                {
                    foreach (var t in Periods)
                    {
                        // Each chip keeps its own TimeRange object. Remove deletes that exact
                        // object by reference, then rebuilds and reports the change.
                        var captured = t;
                        _chips.Controls.Add(MakeChip(t.Display(), Theme.SurfaceAlt, Theme.Border, Theme.Text, (o, e) => EditPeriod(captured), (o, e) => { Periods.Remove(captured); RebuildChips(); NotifyChanged(); }));
                    }
                }
                _chips.ResumeLayout();
                // Re-runs the row layout so the new chips are placed with LayoutChips at the
                // current width.
                LayoutRow(Width);
            }

            private void RebuildForbiddenChips()
            {
                _forbiddenChips.SuspendLayout();
                _forbiddenChips.Controls.Clear();
                // Same rebuild as RebuildChips, for forbidden periods.
                if (ForbiddenPeriods.Count == 0)
                {
                    _forbiddenChips.Controls.Add(Placeholder("未设置 = 一天中没有强制不可用的时间"));
                }
                else
                {
                    foreach (var t in ForbiddenPeriods)
                    {
                        var captured = t;
                        // Click edits this range in place; remove deletes it, rebuilds and saves
                        // through NotifyChanged.
                        _forbiddenChips.Controls.Add(MakeChip(t.Display(), Theme.DangerSoft, ColorTranslator.FromHtml("#F3C6C6"), Theme.Danger, (o, e) => EditForbidden(captured), (o, e) => { ForbiddenPeriods.Remove(captured); RebuildForbiddenChips(); NotifyChanged(); }));
                    }
                }
                _forbiddenChips.ResumeLayout();
                LayoutRow(Width);
            }

            private static Label Placeholder(string text) { return new Label { Text = text, Font = Theme.Tiny, ForeColor = Theme.TextFaint, BackColor = Color.Transparent, AutoSize = false, Height = 28, TextAlign = ContentAlignment.MiddleLeft, Tag = "fill" }; }

            /// <summary>
            /// Null handlers are skipped, and the chip itself is passed as sender to both handlers.
            /// </summary>
            private static Chip MakeChip(string text, Color fill, Color stroke, Color fg, EventHandler click, EventHandler remove) { var chip = new Chip(); chip.ChipText = text; chip.Fill = fill; chip.Stroke = stroke; chip.TextColor = fg; chip.Clicked += (o, e) => { if (click != null) click(chip, EventArgs.Empty); }; chip.Removed += (o, e) => { if (remove != null) remove(chip, EventArgs.Empty); }; return chip; }

            private void EditPeriod(TimeRange t)
            {
                using (var dlg = new TimeRangeDialog(t.Start, t.End, "修改允许时段"))
                {
                    // On cancel the method returns before the rebuild and notification, so nothing
                    // is saved.
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    // Changes the range object already in Periods, so no list insert is needed.
                    t.Start = dlg.StartMinutes; t.End = dlg.EndMinutes;
                }
                RebuildChips(); NotifyChanged();
            }

            private void AddPeriod()
            {
                // The dialog opens at 16:00–21:00, 960 to 1260 minutes.
                using (var dlg = new TimeRangeDialog(16 * 60, 21 * 60, "添加允许使用时段"))
                {
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    Periods.Add(new TimeRange(dlg.StartMinutes, dlg.EndMinutes));
                }
                RebuildChips(); NotifyChanged();
            }

            private void EditForbidden(TimeRange t)
            {
                using (var dlg = new TimeRangeDialog(t.Start, t.End, "修改禁用时段"))
                {
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    t.Start = dlg.StartMinutes; t.End = dlg.EndMinutes;
                }
                RebuildForbiddenChips(); NotifyChanged();
            }

            private void AddForbidden()
            {
                // Defaults to 21:00–07:00, a range that crosses midnight.
                using (var dlg = new TimeRangeDialog(21 * 60, 7 * 60, "添加禁用时段"))
                {
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    ForbiddenPeriods.Add(new TimeRange(dlg.StartMinutes, dlg.EndMinutes));
                }
                RebuildForbiddenChips(); NotifyChanged();
            }

            /// <summary>
            /// The summary is refreshed first, then the page callback saves this day.
            /// </summary>
            private void NotifyChanged() { UpdateSummary(); if (_onChangedRef != null) _onChangedRef(_day); }

            private void UpdateSummary()
            {
                // The limit is passed to HumanDuration in seconds; 90 minutes gives 90 × 60 =
                // 5400.
                string s = _limit.Value == 0 ? "每天不限时长" : "每天 " + _limit.Value + " 分钟（" + TimeEngine.HumanDuration(_limit.Value * 60) + "）";
                // A disabled day replaces the limit text entirely.
                if (!_enabled.Value) s = "当天不限制（已关闭）";
                // Forbidden ranges are appended even when the day is disabled, joined with "、".
                if (ForbiddenPeriods.Count > 0) { var names = new List<string>(); foreach (var t in ForbiddenPeriods) names.Add(t.Display()); s += "　·　禁用时段 " + string.Join("、", names.ToArray()); }
                _summary.Text = s;
            }
        }
    }
}
