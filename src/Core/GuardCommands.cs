/*
 * Stateless helpers that write remotely pushed schedule settings into the local AppConfig and read
 * them back. ToRanges turns raw [start,end] minute pairs into sorted TimeRange lists, and
 * ApplySchedule stores them with the enabled flag and limit in the matching DayRule. LimitFor
 * reads a day's limit back, while ResolveScope and ToUnix turn the current time into the date key,
 * weekday and Unix seconds the commands use. A null list from ToRanges passes through
 * ApplySchedule as "leave this field unchanged".
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace KidsPCGuard.Core
{
    // =======================================================================
    //  GuardCommands —— 远程 settings 落到本机 AppConfig 的工具方法
    //  （见接口文档 第 4 / 5 节）
    //  纯函数 + 静态方法，无状态；读/写都直接走 AppConfig 结构。
    // =======================================================================
    internal static class GuardCommands
    {
        // ----------------------------------------------------------------
        //  取某天当前配置的上限（分钟）。
        //   - day < 0 或 cfg 为空、或该星期没有规则 -> -1（"不知道"，不应据此判定）
        //   - 当天 Enabled=false -> 0（表示"当天不限制"）
        //   - 其余返回 DayRule.LimitMinutes
        // ----------------------------------------------------------------
        public static int LimitFor(AppConfig cfg, int day)
        {
            // Scans Days in order and returns the first rule whose Day matches, so later
            // duplicates for the same weekday are never seen; a disabled rule with LimitMinutes=90
            // still reports 0.
            if (day < 0 || cfg == null || cfg.Days == null) return -1;
            foreach (DayRule d in cfg.Days)
            {
                if (d.Day == day)
                {
                    return d.Enabled ? d.LimitMinutes : 0;
                }
            }
            return -1;
        }

        // ----------------------------------------------------------------
        //  把 status.scope 解析成 ("yyyy-MM-dd" 或 "", day (0..6 或 -1))。
        //    - today   = -1               -> dateKey = today
        //    - weekly  = (int)now.DayOfWeek -> dateKey = ""
        //    - daily   = -1               -> dateKey = ""
        //  其它未知值按 today 处理（接口文档把未知值都当 today）。
        // ----------------------------------------------------------------
        public static void ResolveScope(string scope, DateTime now, out string dateKey, out int day)
        {
            // A null scope becomes "today", and matching ignores case and surrounding spaces, so "
            // Weekly " takes the weekly branch.
            string s = (scope ?? "today").Trim().ToLowerInvariant();
            if (s == "weekly")
            {
                dateKey = "";
                day = (int)now.DayOfWeek;
            }
            else if (s == "daily")
            {
                dateKey = "";
                day = -1;
            }
            else
            {
                dateKey = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                day = -1;
            }
        }

        // ----------------------------------------------------------------
        //  DateTime -> Unix seconds（UTC）
        // ----------------------------------------------------------------
        public static long ToUnix(DateTime t)
        {
            // DateTimeOffset treats a DateTime whose Kind is not Utc as local time, so for such
            // values the result depends on the machine's time zone.
            return new DateTimeOffset(t).ToUnixTimeSeconds();
        }

        // ----------------------------------------------------------------
        //  套用 Schedule.PushDay 协议（接口文档 第 4 节关键行为）
        // ----------------------------------------------------------------
        public static void ApplySchedule(AppConfig cfg, int day, int enabled, int limitMinutes,
                                         List<TimeRange> periods, List<TimeRange> forbidden)
        {
            // Days outside 0..6 are ignored silently; the index follows DayOfWeek numbering
            // because it is cast to it below.
            if (cfg == null || day < 0 || day > 6) return;

            DayRule dr = null;
            if (cfg.Days != null)
            {
                foreach (DayRule d in cfg.Days)
                {
                    if (d != null && d.Day == day) { dr = d; break; }
                }
            }
            if (dr == null)
            {
                // A weekday with no rule yet gets one built from the arguments shown (true, 120,
                // empty list), and the pushed fields below then overwrite what was sent.
                dr = new DayRule((DayOfWeek)day, true, 120, new List<TimeRange>());
                if (cfg.Days == null) cfg.Days = new List<DayRule>();
                cfg.Days.Add(dr);
            }

            // Any other enabled value, such as -1, leaves the current flag untouched.
            if (enabled == 0) { dr.Enabled = false; }
            else if (enabled == 1) { dr.Enabled = true; }

            // A negative limit means unchanged; larger values are capped at one day, so 2000 is
            // stored as 1440.
            if (limitMinutes >= 0)
            {
                dr.LimitMinutes = Math.Min(1440, limitMinutes);
            }

            // periods / forbidden_periods 为 null = 不动
            if (periods != null) { dr.Periods = periods; }
            // The lists are assigned by reference, so the caller's list object becomes the rule's
            // own list.
            if (forbidden != null) { dr.ForbiddenPeriods = forbidden; }
        }

        // ----------------------------------------------------------------
        //  把 JSON 反序列化拿到的 [[s,e],[s,e]] 转成 List<TimeRange>（已排序）
        //  src 为 null -> 保持 null（调用方据此"不动"该字段）
        // ----------------------------------------------------------------
        public static List<TimeRange> ToRanges(int[][] src)
        {
            if (src == null) return null;
            List<TimeRange> list = new List<TimeRange>();
            foreach (int[] p in src)
            {
                // One malformed pair discards the whole list, which ApplySchedule then treats as
                // no change.
                if (p == null || p.Length != 2) return null; // 数据异常直接当 null
                // Each end is clamped to 0..1440 without swapping, so [-5,1500] becomes (0,1440)
                // and [1320,420] keeps its midnight-crossing order.
                int a = Math.Max(0, Math.Min(1440, p[0]));
                int b = Math.Max(0, Math.Min(1440, p[1]));
                list.Add(new TimeRange(a, b));
            }
            list.Sort(delegate(TimeRange x, TimeRange y) { return x.Start.CompareTo(y.Start); });
            return list;
        }
    }
}
