using System;

namespace KidsPCGuard.Core
{
    /// <summary>某一刻的状态快照（GuardEngine.Snapshot 生成；界面、本机管理端和局域网看板都读它）。</summary>
    internal sealed class GuardStatus
    {
        public DateTime Now;
        public PauseReason Reason;
        public string ReasonText = "";
        /// <summary>
        /// True only when Reason is None.
        /// </summary>
        public bool Counting;
        public int UsedSeconds;
        /// <summary>
        /// 0 or less means no limit unless Reason is LimitReached.
        /// </summary>
        public int LimitMinutes;
        public bool Unlimited;
        /// <summary>不限时为 -1。</summary>
        public int RemainingSeconds;
        public int BonusMinutes;
        public int SessionCount;
        public int ContinuousSeconds;
        public bool InBreak;
        public int BreakSecondsLeft;
        public string CurrentAppText = "";
        public string PeriodText = "";
        public string ForbiddenText = "";
        /// <summary>不在禁用时段为 -1。</summary>
        public int ForbiddenLeftMinutes = -1;
        /// <summary>
        /// True only when blocking is switched on and our section in hosts has at least one entry.
        /// </summary>
        public bool HostsActive;
        /// <summary>
        /// Counts lines read from hosts on disk, not from the config.
        /// </summary>
        public int HostsEntryCount;
    }
}
