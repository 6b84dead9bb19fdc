/*
 * Stores daily usage as one JSON file per date key and keeps each loaded day in a lock-guarded
 * dictionary, so repeated reads of a date return the same DayUsage instance. Load fills the cache
 * from disk or creates an empty day, and Save updates the cache and rewrites the file. The range,
 * recent, totals and CSV methods all read through Load. CleanupOld deletes old files by the date
 * in their names and evicts matching cache entries so later reads rebuild from disk.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace KidsPCGuard.Core
{
    // 使用记录存储：每日一个文件，内存里缓存已读取的日期数据。
    internal sealed class StatsStore
    {
        /// <summary>
        /// Keys are yyyy-MM-dd strings compared case-insensitively; values are the live objects
        /// callers mutate and later pass to Save.
        /// </summary>
        private readonly Dictionary<string, DayUsage> _cache = new Dictionary<string, DayUsage>(StringComparer.OrdinalIgnoreCase);
        private readonly object _sync = new object();

        public DayUsage Load(string dateKey)
        {
            lock (_sync)
            {
                DayUsage u;
                // A cached day is returned without touching disk, so file changes made elsewhere
                // are not seen until the entry is evicted.
                if (_cache.TryGetValue(dateKey, out u)) return u;

                u = Json.Load(Paths.UsageFile(dateKey), (DayUsage)null);
                if (u == null)
                {
                    DateTime d;
                    // An unparseable key builds the empty day from the current time, but Date is
                    // then set to the key itself so Save writes back to the same file name.
                    u = DayUsage.Empty(DateTime.TryParseExact(dateKey, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d : DateTime.Now);
                    u.Date = dateKey;
                }
                // Null session or app lists are replaced with empty ones so every reader can
                // iterate without null checks.
                if (u.Sessions == null) u.Sessions = new List<SessionRecord>();
                foreach (var s in u.Sessions) if (s.Apps == null) s.Apps = new List<AppSlice>();
                _cache[dateKey] = u;
                return u;
            }
        }

        public void Save(DayUsage u)
        {
            // A day without a date is dropped silently, since no file name can be formed for it.
            if (u == null || string.IsNullOrEmpty(u.Date)) return;
            lock (_sync) _cache[u.Date] = u;
            // The file write happens outside the lock; only the cache update is synchronized.
            Json.Save(Paths.UsageFile(u.Date), u);
        }

        public void SaveLive(DayUsage u) { Save(u); }

        public int GetTotalSeconds(string dateKey)
        {
            return Load(dateKey).TotalSeconds;
        }

        public List<DayUsage> Range(DateTime from, DateTime to)
        {
            var list = new List<DayUsage>();
            // Times of day are discarded so both ends are whole, inclusive days; from after to
            // gives an empty list, and the guard caps the result at 1000 days.
            DateTime d = new DateTime(from.Year, from.Month, from.Day);
            DateTime end = new DateTime(to.Year, to.Month, to.Day);
            int guard = 0;
            while (d <= end && guard++ < 1000) { list.Add(Load(d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))); d = d.AddDays(1); }
            return list;
        }

        public List<DayUsage> Recent(int n)
        {
            var list = new List<DayUsage>();
            DateTime today = DateTime.Today;
            // Returns n days oldest first ending today: n = 3 loads today-2, today-1 and today,
            // and n <= 0 gives an empty list.
            for (int i = n - 1; i >= 0; i--) { DateTime d = today.AddDays(-i); list.Add(Load(d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))); }
            return list;
        }

        public List<KeyValuePair<string, int>> AppTotals(DateTime from, DateTime to, int topN)
        {
            var totals = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var days = Range(from, to);
            foreach (var day in days)
            {
                if (day.Sessions == null) continue;
                foreach (var s in day.Sessions)
                {
                    if (s.Apps == null) continue;
                    foreach (var a in s.Apps)
                    {
                        if (a == null || string.IsNullOrEmpty(a.Name)) continue;
                        // TryGetValue leaves t at 0 for a new name, so the first slice starts the
                        // total; names differing only in case merge.
                        int t; totals.TryGetValue(a.Name, out t); totals[a.Name] = t + a.Seconds;
                    }
                }
            }
            var list = new List<KeyValuePair<string, int>>(totals);
            list.Sort((x, y) => y.Value.CompareTo(x.Value));
            // topN <= 0 keeps every app; otherwise the list is cut after the topN largest totals.
            if (topN > 0 && list.Count > topN) list.RemoveRange(topN, list.Count - topN);
            return list;
        }

        public int RangeTotalSeconds(DateTime from, DateTime to)
        {
            int sum = 0;
            var days = Range(from, to);
            foreach (var d in days) sum += d.TotalSeconds;
            return sum;
        }

        public string ExportCsv(DateTime from, DateTime to)
        {
            var sb = new StringBuilder();
            sb.Append('\uFEFF'); // BOM，Excel 直接打开不乱码
            sb.Append("日期,星期,星期几,总时长(分钟),次数,最长单次(分钟),上限(分钟)\r\n");
            string[] wk = { "周日", "周一", "周二", "周三", "周四", "周五", "周六" };
            foreach (var d in Range(from, to))
            {
                DateTime dt;
                bool okd = DateTime.TryParseExact(d.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt);
                int longest = 0;
                if (d.Sessions != null)
                    foreach (var s in d.Sessions) if (s.Seconds > longest) longest = s.Seconds;
                sb.AppendFormat(CultureInfo.InvariantCulture, "{0},{1},{2},{3:0.0},{4},{5:0.0},{6}\r\n",
                    d.Date,
                    okd ? ((int)dt.DayOfWeek).ToString() : "?",
                    okd ? wk[(int)dt.DayOfWeek] : "?",
                    d.TotalSeconds / 60.0,
                    d.Sessions == null ? 0 : d.Sessions.Count,
                    longest / 60.0,
                    d.LimitMinutesSnapshot);
            }
            sb.Append("\r\n应用使用排行\r\n");
            sb.Append("应用,总时长(分钟),占比\r\n");
            var rank = AppTotals(from, to, 0);
            int total = RangeTotalSeconds(from, to);
            foreach (var kv in rank)
            {
                // Share is per app over the range total, e.g. 1800 s of 3600 s prints 50.0%; a
                // zero total prints 0.0% instead of dividing by zero.
                double pct = total > 0 ? kv.Value * 100.0 / total : 0;
                sb.AppendFormat(CultureInfo.InvariantCulture, "{0},{1:0.0},{2:0.0}%\r\n", AppNames.Friendly(kv.Key), kv.Value / 60.0, pct);
            }
            return sb.ToString();
        }

        public int CleanupOld(int keepDays)
        {
            int removed = 0;
            try
            {
                if (!Directory.Exists(Paths.UsageDir)) return 0;
                // keepDays = 30 removes files dated more than 30 days before today; a file dated
                // exactly on the cutoff is kept.
                DateTime cutoff = DateTime.Today.AddDays(-keepDays);
                foreach (string f in Directory.GetFiles(Paths.UsageDir, "usage-*.json"))
                {
                    string name = Path.GetFileNameWithoutExtension(f); // usage-yyyy-MM-dd
                    if (name.Length < 16) continue; // 至少 "usage-YYYY-MM-DD"
                    // The ten characters after the "usage-" prefix; names whose slice is not a
                    // valid date are skipped.
                    string dateStr = name.Substring(6, 10);
                    DateTime d;
                    if (!DateTime.TryParseExact(dateStr, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) continue;
                    if (d >= cutoff) continue;
                    // A failed delete is ignored and not counted, so the result is the number of
                    // files actually removed.
                    try { File.Delete(f); removed++; } catch { }
                }
                // 内存里超过 keepDays 天的缓存一起扔掉，下次读取时重建；
                // 否则内存缓存会一直持有旧天数据导致“删除文件但统计还有”的假象。
                lock (_sync)
                {
                    var stale = new List<string>();
                    foreach (var kv in _cache)
                    {
                        DateTime kd;
                        if (DateTime.TryParseExact(kv.Key, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out kd))
                            if (kd < cutoff) stale.Add(kv.Key);
                    }
                    foreach (string k in stale) _cache.Remove(k);
                }
            }
            catch (Exception ex) { Log.Error("清理历史记录失败", ex); }
            // After any logged error, the count reached so far is returned.
            return removed;
        }
    }
}
