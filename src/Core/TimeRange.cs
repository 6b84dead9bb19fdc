/*
 * Defines the serializable settings and usage records: a time window in minutes since midnight, a
 * per-weekday rule built from such windows, bonus-time entries, the full application configuration
 * with its defaults, and per-day usage split into sessions and per-app slices. TimeRange holds the
 * only logic, formatting minutes as HH:mm and testing whether a minute lies inside a window,
 * including one that crosses midnight. The Clone methods copy rules deeply so that editing a copy
 * leaves the original untouched.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace KidsPCGuard.Core
{
    [Serializable]
    public class TimeRange
    {
        /// <summary>
        /// Minutes since midnight; nothing here enforces a range, but FormatMinutes clamps to 0
        /// through 1440 for display.
        /// </summary>
        public int Start;
        public int End;

        public TimeRange()
        {
        }

        public TimeRange(int start, int end)
        {
            Start = start;
            End = end;
        }

        /// <summary>
        /// Converts hours and minutes to minutes of day without checking them: FromClock(8, 30, 21,
        /// 0) gives 510 to 1260.
        /// </summary>
        public static TimeRange FromClock(int sh, int sm, int eh, int em)
        {
            return new TimeRange(sh * 60 + sm, eh * 60 + em);
        }

        /// <summary>
        /// Clamps to 0 through 1440 before splitting, so 1440 prints "24:00", 510 prints "08:30"
        /// and -5 prints "00:00".
        /// </summary>
        public static string FormatMinutes(int m)
        {
            m = Math.Max(0, Math.Min(24 * 60, m));
            return string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}", m / 60, m % 60);
        }

        public string Display()
        {
            return FormatMinutes(Start) + " - " + FormatMinutes(End);
        }

        /// <summary>
        /// True when End is at or after Start; a range that crosses midnight, with End before
        /// Start, reports false here.
        /// </summary>
        public bool IsValid
        {
            get { return End > Start || End == Start; }
        }

        /// <summary>
        /// Start equal to End means the whole day. Otherwise the window includes Start and excludes
        /// End, so 510..1260 holds 510 but not 1260. When End is before Start it wraps past
        /// midnight: 1320..420 holds 1380 and 60 but not 600.
        /// </summary>
        public bool Contains(int minuteOfDay)
        {
            if (End == Start)
            {
                return true;
            }
            if (End > Start)
            {
                return minuteOfDay >= Start && minuteOfDay < End;
            }
            return minuteOfDay >= Start || minuteOfDay < End;
        }

        public TimeRange Clone()
        {
            return new TimeRange(Start, End);
        }
    }

    [Serializable]
    public class DayRule
    {
        /// <summary>
        /// Holds a DayOfWeek value as an int, so Sunday is 0 and Saturday 6.
        /// </summary>
        public int Day;
        public bool Enabled = true;
        public int LimitMinutes = 120;
        public List<TimeRange> Periods = new List<TimeRange>();
        public List<TimeRange> ForbiddenPeriods = new List<TimeRange>();

        public DayRule()
        {
        }

        /// <summary>
        /// ForbiddenPeriods keeps its initializer's empty list; Periods takes the caller's list
        /// itself, not a copy.
        /// </summary>
        public DayRule(DayOfWeek d, bool enabled, int limit, List<TimeRange> periods)
        {
            Day = (int)d;
            Enabled = enabled;
            LimitMinutes = limit;
            Periods = periods;
        }

        /// <summary>
        /// Each TimeRange is copied, so the clone shares no list or range with the original; a null
        /// ForbiddenPeriods becomes an empty list in the copy.
        /// </summary>
        public DayRule Clone()
        {
            DayRule r = new DayRule();
            r.Day = Day;
            r.Enabled = Enabled;
            r.LimitMinutes = LimitMinutes;
            r.Periods = new List<TimeRange>();
            foreach (TimeRange p in Periods)
            {
                r.Periods.Add(p.Clone());
            }
            r.ForbiddenPeriods = new List<TimeRange>();
            if (ForbiddenPeriods != null)
            {
                foreach (TimeRange f in ForbiddenPeriods)
                {
                    r.ForbiddenPeriods.Add(f.Clone());
                }
            }
            return r;
        }
    }

    [Serializable]
    public class BonusRecord
    {
        public int Minutes;
        public bool Deleted;
        /// <summary>
        /// Defaults are empty strings and -1 for Day rather than null and 0.
        /// </summary>
        public string DateKey = "";
        public int Day = -1;
        public string Note = "";
        public string CreatedAt = "";
    }

    [Serializable]
    public class AppConfig
    {
        public int Version = 1;
        public bool Initialized;
        public string PasswordHash = "";
        public string PasswordSalt = "";
        /// <summary>
        /// With PasswordHash and PasswordSalt these match the Material fields, and the iteration
        /// default is the same one Password falls back to.
        /// </summary>
        public int PasswordIterations = Password.DefaultIterations;
        public string PasswordHint = "";
        public long PasswordChangedAt;
        public int MaxPasswordFailuresBeforeFreeze = 3;
        public int WrongPasswordFreezeSeconds = 30;
        public int MaxContinuousMinutes;
        public bool LockOutsidePeriod;
        public List<DayRule> Days = new List<DayRule>();
        public List<BonusRecord> Bonus = new List<BonusRecord>();
        public int IdlePauseMinutes = 5;
        public int BreakMinutes = 10;
        public int StandUpReminderMinutes = 90;
        public bool PauseOnWhitelist = true;
        public List<string> ReleasedDates = new List<string>();
        public bool LockOnExhausted = true;
        public int LockDelaySeconds = 30;
        public bool KillBrowsersOnExhausted = true;
        public int OutsidePeriodLockDelaySeconds = 10;
        public bool LockInForbiddenPeriod = true;
        public int ForbiddenLockDelaySeconds = 10;
        public List<string> WhitelistApps = new List<string>();
        public List<string> BlockedApps = new List<string>();
        public List<string> ProtectedProcesses = new List<string>();
        public bool HostsBlockEnabled = true;
        public bool TitleWatchEnabled = true;
        public List<string> BlockedSites = new List<string>();
        public List<string> WatchedBrowsers = new List<string>();
        public int WarnMinutes1 = 10;
        public int WarnMinutes2 = 3;
        public bool BalloonNotify = true;
        public bool SoundNotify = true;
        public bool StrictMode;
        public bool LocalApiEnabled = true;
        /// <summary>
        /// Default ports and the sync interval come from constants on other classes, so changing
        /// those constants changes what a fresh config starts with.
        /// </summary>
        public int LocalApiPort = LocalApiServer.DefaultPort;
        public const string DefaultCloudSyncUrl = "https://cloud.example/kgc";
        /// <summary>
        /// Starts from the DefaultCloudSyncUrl const, whose value is fixed at compile time.
        /// </summary>
        public string CloudSyncUrl = DefaultCloudSyncUrl;
        public string CloudDeviceToken = "";
        public string CloudPairedOpenId = "";
        public bool CloudAllowRemoteControl = true;
        public bool CloudSyncEnabled;
        public long CloudPairedAt;
        public long CloudLastSyncAt;
        public long CloudLastCommandAt;
        public int CloudSyncIntervalMinutes = SyncAgent.DefaultIntervalMinutes;
        public bool LanBoardEnabled;
        public int LanBoardPort = LanBoardServer.DefaultPort;
        /// <summary>
        /// Both bounds default to -1.
        /// </summary>
        public int LanBoardOpenFrom = -1;
        public int LanBoardOpenTo = -1;
        public string UpdateManifestUrl = "";
        public string UpdateChannel = "";
        public bool AutoStart = true;
        public bool RunElevated = true;
        public bool WatchdogEnabled = true;
        public bool WriteLog = true;
        public string InstallDir = "";

        public AppConfig()
        {
        }
    }

    [Serializable]
    public class AppSlice
    {
        public int Seconds;
        public string Name = "";

        public AppSlice()
        {
        }
    }

    [Serializable]
    public class SessionRecord
    {
        public int Seconds;
        public string Start = "";
        public string End = "";
        /// <summary>
        /// Per-application time within the session, one AppSlice per entry.
        /// </summary>
        public List<AppSlice> Apps = new List<AppSlice>();

        public SessionRecord()
        {
        }
    }

    [Serializable]
    public class DayUsage
    {
        public string Date = "";
        public int DayOfWeek;
        public int LimitMinutesSnapshot = -1;
        public int TotalSeconds;
        public List<SessionRecord> Sessions = new List<SessionRecord>();

        public DayUsage()
        {
        }

        /// <summary>
        /// Ignores this instance and formats the given date as yyyy-MM-dd with the invariant
        /// culture, the same form Empty writes into Date.
        /// </summary>
        public string ToKey(DateTime d)
        {
            return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns a record for d with no sessions and zero seconds, Date as yyyy-MM-dd and
        /// DayOfWeek as its int value, Sunday being 0.
        /// </summary>
        public static DayUsage Empty(DateTime d)
        {
            return new DayUsage { Date = d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), DayOfWeek = (int)d.DayOfWeek };
        }
    }
}
