using System;
using System.Collections.Generic;
using System.Globalization;

namespace KidsPCGuard.Core
{
    /// <summary>本周（周一至周日）用量汇总，局域网看板和本机管理端的 /week 共用。</summary>
    internal static class BoardSnapshot
    {
        private static readonly string[] WeekNames = { "周日", "周一", "周二", "周三", "周四", "周五", "周六" };

        /// <summary>0 = 周日 … 6 = 周六。</summary>
        public static string WeekName(int dow)
        {
            // The double modulo maps any int, including negatives, into 0..6. For example, -1
            // gives 周六 and 8 gives 周一.
            return WeekNames[((dow % 7) + 7) % 7];
        }

        public static LocalApiServer.WeekReport BuildWeek(GuardEngine engine, ConfigStore store)
        {
            DateTime today = DateTime.Today;
            // 周一为一周的第一天：周日往回数 6 天
            DateTime monday = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
            List<DayUsage> days = engine.Stats.Range(monday, monday.AddDays(6));

            LocalApiServer.WeekReport r = new LocalApiServer.WeekReport();
            foreach (DayUsage d in days)
            {
                DateTime dt;
                bool ok = DateTime.TryParseExact(d.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt);
                LocalApiServer.DayStat s = new LocalApiServer.DayStat();
                s.Date = d.Date;
                // A date that fails to parse gets an empty weekday name and a limit of 0.
                s.Week = ok ? WeekName((int)dt.DayOfWeek) : "";
                s.TotalSeconds = d.TotalSeconds;
                s.LimitMinutes = ok ? engine.Time.EffectiveLimitMinutes(dt) : 0;
                r.Daily.Add(s);
                r.TotalSeconds += d.TotalSeconds;
                // Days counts only days with usage, so the average is per used day. For example,
                // 3600 s and 1800 s on two days give an integer average of 2700.
                if (d.TotalSeconds > 0) r.Days++;
            }
            r.AvgSeconds = r.Days > 0 ? r.TotalSeconds / r.Days : 0;

            // At most 8 apps over the same Monday–Sunday range.
            foreach (KeyValuePair<string, int> kv in engine.Stats.AppTotals(monday, monday.AddDays(6), 8))
            {
                CloudAppStat a = new CloudAppStat();
                a.Key = kv.Key;
                a.Label = AppNames.Friendly(kv.Key);
                a.Seconds = kv.Value;
                r.Top.Add(a);
            }
            return r;
        }
    }
}
