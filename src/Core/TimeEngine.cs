/*
 * Decides, from the current configuration snapshot, whether usage time should be counted right now
 * and why not, and formats the results for display. Evaluate is the central path: it looks up the
 * weekday rule through RuleFor, then checks release dates, whitelisted apps, forbidden segments
 * (including those spilling over from yesterday), allowed periods, idle time and the effective
 * limit in a fixed priority order, and returns the first PauseReason that applies. Reads go
 * through the ConfigStore's Current on each call. ReleaseToday and RevokeRelease change the
 * release list only through ConfigStore.Mutate. The other helpers compute remaining forbidden
 * minutes, the next opening and readable strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace KidsPCGuard.Core
{
    /// <summary>
    /// 计算"此刻到底该不该计时、今天还能用多久"。
    ///
    /// 计时是枯燥死板的逻辑，这一层必须尽可能纯粹：
    ///  - 不依赖 WinForms / WMI / Win32，所有"现在几点"的判定收口到这里；
    ///  - 只读 <see cref="ConfigStore.Current"/> 这份快照，修改一律经由 ConfigStore.Mutate；
    ///  - 输入 (当前时间, 已用秒数, 屏幕无操作秒数)，输出一个 <see cref="PauseReason"/>。
    /// 这样本文件能单独做单元测试，而不用启动任何真实进程。
    /// </summary>
    internal sealed class TimeEngine
    {
        private readonly ConfigStore _store;

        public TimeEngine(ConfigStore store)
        {
            _store = store;
        }

        /// <summary>
        /// Re-reads Current on every access, so helpers called one after another each fetch the
        /// snapshot again rather than sharing one captured object.
        /// </summary>
        public AppConfig Cfg { get { return _store.Current; } }

        // ------------------------------------------------------------------
        // 今天的规则
        // ------------------------------------------------------------------
        public DayRule RuleFor(DateTime when)
        {
            return _store.GetDay(when.DayOfWeek);
        }

        public static int MinuteOfDay(DateTime when)
        {
            // Seconds are dropped, so 13:45:59 gives 825; results run from 0 to 1439.
            return when.Hour * 60 + when.Minute;
        }

        public static string DateKey(DateTime when)
        {
            // Invariant culture keeps the Gregorian yyyy-MM-dd form whatever the system locale,
            // because Bonus and ReleasedDates entries are compared against it as plain strings.
            return when.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>今天最终生效的计时上限（分钟），已叠加家长当天的临时奖励时间。0 = 当天完全禁用。</summary>
        public int EffectiveLimitMinutes(DateTime when)
        {
            // A disabled day and a base limit of 0 or less both give 0 whatever the bonus; with a
            // base of 60, a bonus of +30 gives 90 and -90 gives -30, which is clamped to 0.
            DayRule dr = RuleFor(when);
            if (!dr.Enabled) { return 0; }
            int bonus = BonusMinutesFor(when);
            int total = dr.LimitMinutes + bonus;
            if (dr.LimitMinutes <= 0) { return 0; }
            return Math.Max(0, total);
        }

        // ------------------------------------------------------------------
        // 家长可见的临时奖励（可叠加、即时生效）
        //  - 记录保存在 AppConfig.Bonus；这里按日期键与星期过滤生效。
        // ------------------------------------------------------------------
        /// <summary>汇总今天所有未删除的奖励记录，得到当前的临时加减（分钟，可正可负）。</summary>
        public int BonusMinutesFor(DateTime when)
        {
            // Matching records are summed, so two +15 records and one -10 give +20.
            int sum = 0;
            List<BonusRecord> list = Cfg.Bonus;
            if (list == null) { return 0; }
            string key = DateKey(when);
            foreach (BonusRecord b in list)
            {
                // Deleted and zero-minute records are skipped, and both scope filters below must
                // pass: empty DateKey with Day=6 counts every Saturday, while a set DateKey with
                // Day=-1 counts only on that date.
                if (b == null || b.Deleted || b.Minutes == 0) { continue; }
                // 日期作用域：空 = 按星期生效；"*" = 所有日期；否则只在该日期生效。
                if (!string.IsNullOrEmpty(b.DateKey) && b.DateKey != "*" && b.DateKey != key) { continue; }
                if (b.Day >= 0 && b.Day != (int)when.DayOfWeek) { continue; }   // 指定了作用域日且不是今天 -> 跳过
                sum += b.Minutes;                                                // day=-1 或 指定日等于今天 -> 计入
            }
            return sum;
        }

        // 当天规则未启用（rule.Enabled == false）=> 当天不管
        public bool IsUnmanagedDay(DateTime when)
        {
            DayRule rule = RuleFor(when);
            return !rule.Enabled;
        }

        // 是不是允许使用的时段（今天）？
        public bool IsWithinPeriod(DateTime when)
        {
            DayRule dr = RuleFor(when);
            // Disabled days and days without periods count as fully allowed; whether a single
            // range covers the minute is left to TimeRange.Contains.
            if (!dr.Enabled) { return true; }                 // 当天不管
            if (dr.Periods == null || dr.Periods.Count == 0)
            {
                return true;                                  // 全天可用
            }
            int m = MinuteOfDay(when);
            foreach (TimeRange tr in dr.Periods)
            {
                if (tr != null && tr.Contains(m)) { return true; }
            }
            return false;
        }

        // 现在是不是在某个禁用时段里？
        // 跨越午夜的禁用段会"溢出"到次日凌晨，所以也要顺着昨天的禁用段向今天透一段。
        public bool IsInForbiddenPeriod(DateTime when)
        {
            // Today's own segments are checked first and yesterday's spillover only if they miss;
            // a disabled day contributes nothing to either check.
            if (IsForbiddenOnDay(when)) { return true; }

            // 也落在昨天某个跨午夜禁用段的尾巴里吗？
            return IsForbiddenSpillFromYesterday(when);
        }

        // 判定点是不是被"昨天的跨午夜禁用段"溢出覆盖（不看今天自己的禁用段，避免重复调用 IsForbiddenOnDay）。
        private bool IsForbiddenSpillFromYesterday(DateTime when)
        {
            DateTime yesterday = when.AddDays(-1);
            DayRule dr = RuleFor(yesterday);
            if (!dr.Enabled) { return false; }
            if (dr.ForbiddenPeriods == null || dr.ForbiddenPeriods.Count == 0) { return false; }

            int m = MinuteOfDay(when);
            foreach (TimeRange tr in dr.ForbiddenPeriods)
            {
                if (tr == null) continue;
                // Only yesterday's segments with End before Start reach into today: for
                // 22:00–07:00 stored as (1320,420), 06:59 (419) is covered and 07:00 (420) is not.
                if (tr.End < tr.Start)
                {
                    // 禁用段跨越午夜，而当前已过 00:00 -> 昨天的禁用段并没有结束。
                    if (m < tr.End) { return true; }
                }
            }
            return false;
        }

        // 只看"这一天自己的禁用段"（不含昨天溢出过来的部分）。
        private bool IsForbiddenOnDay(DateTime when)
        {
            DayRule dr = RuleFor(when);
            // Segments of a disabled day never count as forbidden, although ForbiddenSummary still
            // lists them.
            if (!dr.Enabled) { return false; }
            if (dr.ForbiddenPeriods == null || dr.ForbiddenPeriods.Count == 0) { return false; }

            int m = MinuteOfDay(when);
            foreach (TimeRange tr in dr.ForbiddenPeriods)
            {
                if (tr != null && tr.Contains(m)) { return true; }
            }
            return false;
        }

        public string ForbiddenSummary(DateTime when)
        {
            DayRule dr = RuleFor(when);
            // Returns an empty string when there are no segments; otherwise the segments are
            // joined with the ideographic enumeration comma, without checking Enabled.
            if (dr.ForbiddenPeriods == null || dr.ForbiddenPeriods.Count == 0) { return ""; }
            List<string> parts = new List<string>();
            foreach (TimeRange tr in dr.ForbiddenPeriods)
            {
                if (tr != null) parts.Add(tr.Display());
            }
            return string.Join("、", parts.ToArray());
        }

        /// <summary>
        /// 禁用时段剩余分钟：当前在禁用段里时，算到该禁用段自身结束；
        /// 今天的跨午夜段算到次日的 end，昨天溢出过来的段算到它今天的 end；多段取最小值。
        /// 返回 -1 表示此刻不在任何禁用段里。
        /// </summary>
        public int ForbiddenMinutesLeft(DateTime now)
        {
            // The early -1 means the loops below run only while some segment covers now; the
            // result is the smallest remaining time among all covering segments.
            if (!IsInForbiddenPeriod(now)) { return -1; }

            int nowMin = MinuteOfDay(now);
            int best = -1;

            // 落在「今天自己的禁用段」里：切到该禁用段结束。
            DayRule dr = RuleFor(now);
            if (dr.Enabled && dr.ForbiddenPeriods != null)
            {
                foreach (TimeRange tr in dr.ForbiddenPeriods)
                {
                    if (tr == null || !tr.Contains(nowMin)) continue;
                    int end = tr.End;
                    int left;
                    // Start == End is treated as the whole day, leaving the minutes until
                    // midnight: at 20:00 that is 240.
                    if (end == tr.Start)
                    {
                        left = 1440 - nowMin;                            // 整天禁用
                    }
                    else if (end > nowMin)
                    {
                        left = end - nowMin;                             // 今天自己的禁用段尚未结束
                    }
                    else
                    {
                        // Reached when the covering segment ends at or before now, meaning it
                        // crosses midnight: 22:00–07:00 at 23:00 gives 1440-1380+420 = 480.
                        left = 1440 - nowMin + end;                      // 跨午夜：剩余 = 午夜前余量 + 明天 0 点到 end
                        if (left < 0) { left = 0; }
                    }
                    if (best < 0 || left < best) { best = left; }
                }
            }

            // 落在「昨天跨午夜禁用段」的溢出尾巴里：切到该段今天的 end。
            {
                // Yesterday's midnight-crossing segment counts only while now is before its End:
                // 22:00–07:00 at 06:30 leaves 420-390 = 30, which beats any longer overlap from
                // today.
                DayRule yd = RuleFor(now.AddDays(-1));
                if (yd.Enabled && yd.ForbiddenPeriods != null)
                {
                    foreach (TimeRange tr in yd.ForbiddenPeriods)
                    {
                        if (tr == null) continue;
                        if (tr.End < tr.Start && nowMin < tr.End)
                        {
                            int left = tr.End - nowMin;                  // 确保 >= 0：nowMin < end
                            if (left < 0) { left = 0; }
                            if (best < 0 || left < best) { best = left; }
                        }
                    }
                }
            }
            return best;
        }

        // 家长解除的"今天不限时"是否仍然有效
        public bool IsReleased(DateTime when)
        {
            // Exact ordinal match against today's key; entries for other dates stay in the list
            // but have no effect.
            List<string> list = Cfg.ReleasedDates;
            if (list == null || list.Count == 0) { return false; }
            string key = DateKey(when);
            for (int i = 0; i < list.Count; i++)
            {
                if (string.Equals(list[i], key, StringComparison.Ordinal)) { return true; }
            }
            return false;
        }

        public void ReleaseToday(DateTime when)
        {
            string key = DateKey(when);
            _store.Mutate(delegate(AppConfig c)
            {
                if (c.ReleasedDates == null) c.ReleasedDates = new List<string>();
                // 先把旧标记去掉再追加，避免同一天被重复解除导致列表膨胀
                c.ReleasedDates.Remove(key);
                c.ReleasedDates.Add(key);
                // Caps the history at 30 entries; a 31st release drops the entry at index 0.
                while (c.ReleasedDates.Count > 30)
                {
                    c.ReleasedDates.RemoveAt(0);
                }
            });
        }

        public void RevokeRelease(DateTime when)
        {
            string key = DateKey(when);
            _store.Mutate(delegate(AppConfig c)
            {
                // Removes only today's key; a missing list or key is a no-op.
                if (c.ReleasedDates != null) c.ReleasedDates.Remove(key);
            });
        }

        public string PeriodSummary(DateTime when)
        {
            DayRule dr = RuleFor(when);
            // A disabled day reports this fixed text instead of listing its periods.
            if (!dr.Enabled) { return "当天不限制"; }
            if (dr.Periods == null || dr.Periods.Count == 0) { return "全天可用"; }
            List<string> parts = new List<string>();
            foreach (TimeRange tr in dr.Periods)
            {
                if (tr != null) parts.Add(tr.Display());
            }
            return string.Join("、", parts.ToArray());
        }

        /// <summary>下一个允许使用时段的开始（相对当前时刻），用于暂停后给出提示。返回 null 表示今天不会再开放。</summary>
        public TimeSpan? NextPeriodStart(DateTime when)
        {
            DayRule dr = RuleFor(when);
            // Only starts strictly later than now on the same day count, and Enabled is not
            // consulted: periods 08:00–10:00 and 19:00–21:00 at 12:30 (750) give 1140, a wait of
            // 390 minutes, and after 19:00 the result is null.
            if (dr.Periods == null || dr.Periods.Count == 0) { return null; }
            int now = MinuteOfDay(when);
            int best = -1;
            foreach (TimeRange tr in dr.Periods)
            {
                // 跨午夜的时段也从今天的 Start 开始；Start == End 是全天，不会有"下一个"。
                if (tr == null || tr.End == tr.Start) continue;
                if (tr.Start > now && (best < 0 || tr.Start < best)) { best = tr.Start; }
            }
            if (best < 0) { return null; }
            return TimeSpan.FromMinutes(best - now);
        }

        public bool IsWhitelisted(string processName)
        {
            // This check and the three like it below match the whole name ignoring case, so
            // "Game.exe" matches "game.exe" but not "game"; null or empty names and missing lists
            // give false.
            if (string.IsNullOrEmpty(processName)) { return false; }
            List<string> list = Cfg.WhitelistApps;
            if (list == null) { return false; }
            for (int i = 0; i < list.Count; i++)
            {
                if (string.Equals(list[i], processName, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        public bool IsBlocked(string processName)
        {
            if (string.IsNullOrEmpty(processName)) { return false; }
            List<string> list = Cfg.BlockedApps;
            if (list == null) { return false; }
            for (int i = 0; i < list.Count; i++)
            {
                if (string.Equals(list[i], processName, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        public bool IsProtected(string processName)
        {
            if (string.IsNullOrEmpty(processName)) { return false; }
            List<string> list = Cfg.ProtectedProcesses;
            if (list == null) { return false; }
            for (int i = 0; i < list.Count; i++)
            {
                if (string.Equals(list[i], processName, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        public bool IsBrowser(string processName)
        {
            if (string.IsNullOrEmpty(processName)) { return false; }
            List<string> list = Cfg.WatchedBrowsers;
            if (list == null) { return false; }
            for (int i = 0; i < list.Count; i++)
            {
                if (string.Equals(list[i], processName, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        // ------------------------------------------------------------------
        // 总判定：今天该不该计时
        //   返回 PauseReason.None 表示应当在计时；否则是暂停原因
        // ------------------------------------------------------------------
        public PauseReason Evaluate(DateTime when, int usedSeconds, int idleSeconds, string foregroundApp)
        {
            // This snapshot supplies the flags read directly here, while the helper calls below
            // read Cfg again themselves.
            AppConfig cfg = Cfg;

            if (!cfg.Initialized) { return PauseReason.NotInitialized; }

            DayRule dr = RuleFor(when);
            if (!dr.Enabled) { return PauseReason.DisabledToday; }   // 当天不管

            // The checks run in priority order and the first match wins, so a released day or a
            // whitelisted foreground app stops counting even inside a forbidden segment.
            if (IsReleased(when)) { return PauseReason.Released; }

            // 白名单优先：放行一切（哪怕不在时段内）
            if (cfg.PauseOnWhitelist && IsWhitelisted(foregroundApp))
            {
                return PauseReason.Whitelisted;
            }

            // 禁用时段优先于允许时段：允许时段只是"收窄光圈"，禁用时段才是"黑洞"。
            if (IsInForbiddenPeriod(when)) { return PauseReason.Forbidden; }

            if (!IsWithinPeriod(when)) { return PauseReason.OutsidePeriod; }

            // An IdlePauseMinutes of 0 or less turns idle pausing off; with 5, idle time of 300
            // seconds or more pauses.
            if (cfg.IdlePauseMinutes > 0 && idleSeconds >= cfg.IdlePauseMinutes * 60)
            {
                return PauseReason.Idle;
            }

            // 当天设了上限、却被负的加时扣到 0：一分钟也不剩，而不是不限时。
            int limit = EffectiveLimitMinutes(when);
            // A base of 60 with a bonus of -60 gives limit 0 while LimitMinutes stays positive, so
            // usedSeconds >= 0 always holds and LimitReached is returned; a base of 0 or less
            // makes the condition false, meaning no cap; a limit of 60 allows up to 3599 used
            // seconds.
            if ((limit > 0 || dr.LimitMinutes > 0) && usedSeconds >= limit * 60)
            {
                return PauseReason.LimitReached;
            }

            return PauseReason.None;
        }

        public static string DescribeReason(PauseReason r)
        {
            // Evaluate never produces InBreak or ManuallyPaused, but they still get texts here;
            // any other value falls to the default text.
            switch (r)
            {
                case PauseReason.None: return "正常计时中";
                case PauseReason.NotInitialized: return "等待设置密码";
                case PauseReason.DisabledToday: return "今天不做限制";
                case PauseReason.OutsidePeriod: return "不在允许使用时段";
                case PauseReason.Forbidden: return "处于禁用时段，现在不能使用";
                case PauseReason.Released: return "家长已解除今天的限制";
                case PauseReason.Idle: return "无操作，已暂停计时";
                case PauseReason.Whitelisted: return "正在使用白名单程序，不计时";
                case PauseReason.LimitReached: return "今天的时长已用完";
                case PauseReason.InBreak: return "强制休息中";
                case PauseReason.ManuallyPaused: return "已手动暂停";
                default: return "未知状态";
            }
        }

        // 把秒数渲染成"1 小时 5 分"/"23 分 10 秒"，孩子看得懂。
        public static string HumanDuration(int seconds)
        {
            // Negative input shows as 0 seconds, and an hour count hides the seconds: 3725 gives 1
            // hour 2 min, 65 gives 1 min 5 s, and 3600 gives just the hour.
            if (seconds < 0) { seconds = 0; }
            int h = seconds / 3600;
            int m = (seconds % 3600) / 60;
            int s = seconds % 60;
            if (h > 0)
            {
                if (m > 0) return string.Format(CultureInfo.InvariantCulture, "{0} 小时 {1} 分", h, m);
                return string.Format(CultureInfo.InvariantCulture, "{0} 小时", h);
            }
            if (m > 0)
            {
                if (s > 0) return string.Format(CultureInfo.InvariantCulture, "{0} 分 {1} 秒", m, s);
                return string.Format(CultureInfo.InvariantCulture, "{0} 分", m);
            }
            return string.Format(CultureInfo.InvariantCulture, "{0} 秒", s);
        }

        public static string Clock(int seconds)
        {
            if (seconds < 0) { seconds = 0; }
            int h = seconds / 3600;
            int m = (seconds % 3600) / 60;
            int s = seconds % 60;
            // Hours do not wrap at 24, so 90000 seconds renders as 25:00:00, and 3725 as 01:02:05.
            return string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}:{2:00}", h, m, s);
        }
    }
}
