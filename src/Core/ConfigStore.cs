using System;
using System.Collections.Generic;

namespace KidsPCGuard.Core
{
    /// <summary>
    /// 配置的唯一持有者：Current 是活的那一份，所有修改都走 Mutate（加锁改完立即落盘到 config.json）。
    /// UI 线程和云同步线程都会调它，所以一把锁管到底（Monitor 可重入，委托里再调 GetDay 也没问题）。
    /// </summary>
    internal sealed class ConfigStore
    {
        private static readonly object InstanceLock = new object();
        private static ConfigStore _instance;

        private readonly object _sync = new object();
        private AppConfig _current;

        public static ConfigStore Instance
        {
            get
            {
                lock (InstanceLock)
                {
                    // Created lazily under the lock; the first access reads config.json from disk.
                    if (_instance == null) _instance = new ConfigStore();
                    return _instance;
                }
            }
        }

        /// <summary>从 Paths.ConfigFile 读一份；文件不存在或读坏时用一份新的默认配置。</summary>
        internal ConfigStore()
        {
            // A null result means the file is missing or could not be read.
            AppConfig c = Json.Load(Paths.ConfigFile, (AppConfig)null);
            if (c == null)
            {
                c = new AppConfig();
                // The default has seven rules, Sunday (0) to Saturday (6), each enabled with 120
                // minutes and no periods.
                for (int i = 0; i < 7; i++)
                    c.Days.Add(new DayRule((DayOfWeek)i, true, 120, new List<TimeRange>()));
                c.WatchedBrowsers = AppNames.DefaultBrowsers();
                c.ProtectedProcesses = AppNames.DefaultProtected();
            }
            _current = c;
        }

        /// <summary>
        /// This is read without the lock and is the live instance. It can change mid-read while
        /// another thread runs Mutate.
        /// </summary>
        public AppConfig Current { get { return _current; } }

        public string Hint { get { return _current.PasswordHint ?? ""; } }

        /// <summary>在锁内修改活配置，然后保存。</summary>
        public void Mutate(Action<AppConfig> edit)
        {
            lock (_sync)
            {
                // If edit throws, the partly edited config stays in memory and is not saved.
                edit(_current);
                Json.Save(Paths.ConfigFile, _current);
            }
        }

        /// <summary>某一天的活规则；没有就建一条默认的（与 GuardCommands.ApplySchedule 相同）。</summary>
        public DayRule GetDay(DayOfWeek d)
        {
            lock (_sync)
            {
                AppConfig c = _current;
                if (c.Days == null) c.Days = new List<DayRule>();
                foreach (DayRule r in c.Days)
                {
                    if (r != null && r.Day == (int)d) return r;
                }
                // The added rule lives in memory only; it is written out with the next Mutate.
                DayRule nr = new DayRule(d, true, 120, new List<TimeRange>());
                c.Days.Add(nr);
                return nr;
            }
        }

        /// <summary>深拷贝，给别的线程只读用。</summary>
        public AppConfig Clone()
        {
            lock (_sync)
            {
                // A JSON round trip, so the copy shares no objects with the live config.
                return Json.Deserialize<AppConfig>(Json.SerializeCompact(_current));
            }
        }

        public void SetPassword(string pwd, string hint)
        {
            // Hashing happens before Mutate takes the lock, so the iterations do not hold up other
            // callers.
            Password.Material m = Password.Create(pwd, Password.DefaultIterations);
            Mutate(delegate(AppConfig c)
            {
                c.PasswordHash = m.Hash;
                c.PasswordSalt = m.Salt;
                c.PasswordIterations = m.Iterations;
                c.PasswordHint = hint ?? "";
                c.PasswordChangedAt = GuardCommands.ToUnix(DateTime.Now);
                c.Initialized = true;
            });
            PasswordFailures.Reset();
        }

        /// <summary>
        /// 校验家长密码。冻结期间一律拒绝；freezeSecondsLeft &gt; 0 表示当前处于冻结。
        /// </summary>
        public bool VerifyPassword(string pwd, out int freezeSecondsLeft)
        {
            // While frozen, even the right password is rejected and no failure is counted.
            freezeSecondsLeft = PasswordFailures.StillFrozenSeconds();
            if (freezeSecondsLeft > 0) return false;
            AppConfig c = _current;
            if (Password.Verify(pwd, c.PasswordHash, c.PasswordSalt, c.PasswordIterations))
            {
                PasswordFailures.Reset();
                return true;
            }
            freezeSecondsLeft = PasswordFailures.Fail(c.MaxPasswordFailuresBeforeFreeze, c.WrongPasswordFreezeSeconds);
            // The log mentions a freeze only when the counter returns a positive number of
            // seconds.
            Log.Warn("家长密码输入错误" + (freezeSecondsLeft > 0 ? "，冻结 " + freezeSecondsLeft + " 秒" : ""));
            return false;
        }
    }
}
