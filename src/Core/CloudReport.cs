/*
 * Plain data classes that form one upload report: a header with device, version and generation
 * time, then per-day totals, the top apps and the schedule rules. Each is held in public fields,
 * and the lists start empty rather than null.
 */
using System;
using System.Collections.Generic;

namespace KidsPCGuard.Core
{
    // 上行报告 DTO：这个类就是“上传白名单”本身——序列化时只会输出这些字段。
    internal sealed class CloudReport
    {
        public long GeneratedAt;
        public int Days;
        public string DeviceId = "";
        public string Version = "";
        public string DateKey = "";
        public List<CloudDayStat> Daily = new List<CloudDayStat>();
        public List<CloudAppStat> Top = new List<CloudAppStat>();
        public List<CloudScheduleRule> Schedule = new List<CloudScheduleRule>();
    }

    internal sealed class CloudDayStat
    {
        public string Date = "";
        public int TotalSeconds;
        public int Sessions;
        /// <summary>
        /// Minus one stays only until the builder sets the looked-up limit for the day.
        /// </summary>
        public int LimitMinutes = -1;
        public bool OverLimit;
    }

    internal sealed class CloudAppStat
    {
        public string Key = "";
        public string Label = "";
        public int Seconds;
    }

    internal sealed class CloudScheduleRule
    {
        public int Day;
        public int Enabled;
        public int LimitMinutes;
        public List<int[]> Periods = new List<int[]>();
        public List<int[]> ForbiddenPeriods = new List<int[]>();
    }
}
