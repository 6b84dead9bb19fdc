/*
 * Turns local usage history and the schedule config into a CloudReport without changing either.
 * Build copies and sorts the days and keeps the newest seven. It then fills one daily stat per
 * kept day and sums app seconds across all kept sessions into the top eight. It copies each day
 * rule with minute values clamped. ToJson serializes the result into the string the sync queue
 * stores.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace KidsPCGuard.Core
{

    // =======================================================================
    //  CloudReportBuilder —— 本机数据 -> CloudReport（见接口文档 第 5.1 节）
    //  只读取 / 汇总既有数据，不改 AppConfig、不改计时逻辑。
    // =======================================================================
    internal static class CloudReportBuilder
    {
        /// <summary>只上报最近 7 天（不超过 MaxDays）。</summary>
        public const int MaxDays = 7;
        /// <summary>Top 应用最多上报条数。</summary>
        public const int MaxApps = 8;

        /// <summary>
        /// A null days list gives a report with zero days and no apps. Null deviceId and version
        /// become empty strings. The schedule section is skipped when cfg or its Days list is null.
        /// </summary>
        public static CloudReport Build(AppConfig cfg, string deviceId, string version,
                                        List<DayUsage> days, DateTime now)
        {
            CloudReport r = new CloudReport();
            r.DeviceId    = deviceId ?? "";
            r.Version     = version ?? "";
            r.GeneratedAt = GuardCommands.ToUnix(now);
            r.DateKey     = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

            if (days == null) { days = new List<DayUsage>(); }

            // 传入的序列不保证按日期升序。
            // 下面的「取最后 7 天」是按数组尾部截取，所以必须先按 Date 字典序稳态排序（yyyy-MM-dd 字典序 = 时间序），
            // 否则会漏掉近期数据、错误上报早日的旧数据。先拷贝一份再排序，避免改动调用方传入的集合。
            days = new List<DayUsage>(days);
            days.Sort(delegate(DayUsage a, DayUsage b)
            {
                // Null entries and null dates compare as empty strings, so they sort before every
                // dated day and are the first ones dropped by the cut below.
                return string.CompareOrdinal(a == null || a.Date == null ? "" : a.Date,
                                             b == null || b.Date == null ? "" : b.Date);
            });

            // 只取最后 7 天
            if (days.Count > MaxDays)
            {
                // Example: ten sorted days keep indexes three to nine, which are the seven most
                // recent.
                days = days.GetRange(days.Count - MaxDays, MaxDays);
            }
            r.Days = days.Count;

            // ---- daily + 应用时长聚合 ----
            Dictionary<string, int> appSeconds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (DayUsage d in days)
            {
                CloudDayStat ds = new CloudDayStat();
                ds.Date = d.Date;
                ds.TotalSeconds = d.TotalSeconds;

                int sessions = 0;
                if (d.Sessions != null) { sessions = d.Sessions.Count; }
                ds.Sessions = sessions;

                // 这一天的周几（用于查本日限时）
                DateTime dt;
                // A date that is not exactly yyyy-MM-dd gives a weekday of -1, and that is what
                // LimitFor receives.
                bool parsed = DateTime.TryParseExact(d.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                                     DateTimeStyles.None, out dt);
                int dow = parsed ? (int)dt.DayOfWeek : -1;
                ds.LimitMinutes = GuardCommands.LimitFor(cfg, dow);
                // A limit of zero or below is never exceeded. With a 120-minute limit the day is
                // over at 7200 seconds or more, so exactly 7200 already sets OverLimit.
                ds.OverLimit = ds.LimitMinutes > 0 && ds.TotalSeconds >= ds.LimitMinutes * 60;
                r.Daily.Add(ds);

                if (d.Sessions != null)
                {
                    foreach (SessionRecord s in d.Sessions)
                    {
                        if (s == null || s.Apps == null) continue;
                        foreach (AppSlice slice in s.Apps)
                        {
                            if (slice == null || string.IsNullOrEmpty(slice.Name)) continue;
                            int prev;
                            // Names match ignoring case, so "Game.exe" and "game.exe" add into one
                            // total kept under the spelling seen first.
                            if (appSeconds.TryGetValue(slice.Name, out prev))
                            { appSeconds[slice.Name] = prev + slice.Seconds; }
                            else
                            { appSeconds[slice.Name] = slice.Seconds; }
                        }
                    }
                }
            }

            // ---- Top 应用：降序取前 8 ----
            List<KeyValuePair<string, int>> list = new List<KeyValuePair<string, int>>(appSeconds);
            list.Sort(delegate(KeyValuePair<string, int> x, KeyValuePair<string, int> y)
            {
                // The arguments are reversed, which sorts by descending seconds so the largest
                // totals come first.
                return y.Value.CompareTo(x.Value);
            });
            // Fewer than eight apps are all reported; otherwise only the first eight after sorting
            // are.
            int take = list.Count < MaxApps ? list.Count : MaxApps;
            for (int i = 0; i < take; i++)
            {
                CloudAppStat a = new CloudAppStat();
                a.Key = list[i].Key;
                // Key keeps the raw process name, and Label holds the display form from
                // AppNames.Friendly.
                a.Label = AppNames.Friendly(list[i].Key);
                a.Seconds = list[i].Value;
                r.Top.Add(a);
            }

            // ---- 时间段规则 ----
            if (cfg != null && cfg.Days != null)
            {
                foreach (DayRule dr in cfg.Days)
                {
                    if (dr == null) continue;
                    CloudScheduleRule rule = new CloudScheduleRule();
                    rule.Day = dr.Day;
                    rule.Enabled = dr.Enabled ? 1 : 0;
                    // Minute values are clamped to the 0 to 1440 span of one day, e.g. 2000
                    // becomes 1440 and -5 becomes 0.
                    rule.LimitMinutes = Math.Max(0, Math.Min(1440, dr.LimitMinutes));
                    rule.Periods = ToPairs(dr.Periods);
                    rule.ForbiddenPeriods = ToPairs(dr.ForbiddenPeriods);
                    r.Schedule.Add(rule);
                }
            }

            return r;
        }

        /// <summary>
        /// Turns each non-null range into a two-element [start, end] array, with both ends clamped
        /// to 0..1440. A null list gives an empty list.
        /// </summary>
        private static List<int[]> ToPairs(List<TimeRange> list)
        {
            List<int[]> res = new List<int[]>();
            if (list == null) return res;
            foreach (TimeRange t in list)
            {
                if (t == null) continue;
                int s = Math.Max(0, Math.Min(1440, t.Start));
                int e = Math.Max(0, Math.Min(1440, t.End));
                res.Add(new int[] { s, e });
            }
            return res;
        }

        /// <summary>
        /// Compact JSON of the report; Enqueue stores this string as the queued item's payload.
        /// </summary>
        public static string ToJson(CloudReport r) { return Json.SerializeCompact(r); }
    }
}
