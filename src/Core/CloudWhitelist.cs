using System;
using System.Web.Script.Serialization;

namespace KidsPCGuard.Core
{
    // 上传白名单：允许往云端发的字段只能在这里声明，CloudReport 的 DTO 字段必须和声明一致。
    internal static class CloudWhitelist
    {
        // CloudReport 允许出现的顶层字段
        public static readonly string[] ReportFields = new[]
        {
            "DeviceId", "Version", "GeneratedAt", "DateKey", "Days", "Daily", "Top", "Schedule"
        };

        // CloudDayStat 每日统计白名单
        public static readonly string[] DayFields = new[]
        {
            "Date", "TotalSeconds", "Sessions", "LimitMinutes", "OverLimit"
        };

        // CloudAppStat 应用汇总白名单
        public static readonly string[] AppFields = new[]
        {
            "Key", "Label", "Seconds"
        };

        // CloudScheduleRule 时段规则白名单
        public static readonly string[] RuleFields = new[]
        {
            "Day", "Enabled", "LimitMinutes", "Periods", "ForbiddenPeriods"
        };

        // 明确禁止出现在上报载荷里的键名
        public static readonly string[] ForbiddenFields = new[]
        {
            "Start", "End", "Title", "Apps", "Url", "Site", "Note", "Password", "Token", "Host", "Window"
        };
    }
}
