using System;
using System.Collections.Generic;
using System.Globalization;
using KidsPCGuard.UI;

namespace KidsPCGuard.Core
{
    /// <summary>
    /// 把各部件串起来：TimeEngine 判定规则、UsageTracker 计时、StatsStore 落盘、
    /// ProcessGuard 结束程序、EnforcedScreen / SiteBlockBanner 提示、hosts 规则巡检。
    /// Start 之后每秒在 UI 线程上走一拍；构造函数什么也不启动（UiLint 只构造不 Start）。
    /// </summary>
    internal sealed class GuardEngine
    {
        private const int TickMs = 1000;
        private const int HostsCheckSeconds = 60;
        public const int KeepUsageDays = 180;

        private readonly ConfigStore _store;
        private readonly TimeEngine _time;
        private readonly StatsStore _stats;
        private readonly UsageTracker _tracker;

        private System.Windows.Forms.Timer _timer;
        private EnforcedScreen _screen;
        private SiteBlockBanner _banner;
        private PauseReason _lastReason = PauseReason.None;
        /// <summary>锁屏倒计时的到点时刻；MinValue = 没有倒计时。</summary>
        private DateTime _lockAt = DateTime.MinValue;
        private bool _lockedThisEpisode;
        private DateTime _lastHostsCheck = DateTime.MinValue;

        public GuardEngine(ConfigStore store)
        {
            _store = store;
            _time = new TimeEngine(store);
            _stats = new StatsStore();
            _tracker = new UsageTracker(store, _stats, _time);
        }

        public ConfigStore Store { get { return _store; } }
        public TimeEngine Time { get { return _time; } }
        public StatsStore Stats { get { return _stats; } }
        public UsageTracker Tracker { get { return _tracker; } }

        public void Start()
        {
            // Calling Start again does nothing.
            if (_timer != null) return;
            // Records older than 180 days are pruned once per Start.
            int removed = _stats.CleanupOld(KeepUsageDays);
            if (removed > 0) Log.Info("已清理 " + removed + " 个超过 " + KeepUsageDays + " 天的使用记录");
            _timer = new System.Windows.Forms.Timer();
            _timer.Interval = TickMs;
            // The WinForms timer fires on the UI thread, so ticks never overlap and may create
            // forms.
            _timer.Tick += delegate { Tick(); };
            _timer.Start();
            // 第一拍由计时器在消息循环里走，那时主窗口已订阅 Tracker.Notice，开机就到点的提醒不会丢。
            Log.Info("管控引擎已启动");
        }

        /// <summary>停止计时并把正在进行的片段存盘，正常退出不丢时间。</summary>
        public void Stop()
        {
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Dispose();
                _timer = null;
            }
            // Runs even if Start was never called.
            _tracker.Shutdown(DateTime.Now);
            Log.Info("管控引擎已停止");
        }

        private void Tick()
        {
            try
            {
                // Exceptions are logged and swallowed so one bad tick does not stop the timer.
                Step(DateTime.Now, Native.IdleSeconds(), Native.GetForegroundProcessName());
            }
            catch (Exception ex)
            {
                Log.Error("管控节拍异常", ex);
            }
        }

        /// <summary>一拍：计时、结束被禁程序、标题兜底、到点处理、hosts 巡检。</summary>
        internal void Step(DateTime now, int idleSeconds, string foregroundApp)
        {
            AppConfig cfg = _store.Current;
            // The tracker is updated first so Reason reflects this tick.
            _tracker.Update(now, idleSeconds, foregroundApp);
            PauseReason reason = _tracker.Reason;

            string skipped;
            // Runs every tick, so a relaunched blocked program is ended within about a second.
            if (cfg.BlockedApps != null && cfg.BlockedApps.Count > 0)
                ProcessGuard.KillApps(cfg.BlockedApps, cfg.ProtectedProcesses, out skipped);

            if (cfg.TitleWatchEnabled && cfg.BlockedSites != null && cfg.BlockedSites.Count > 0
                && (_banner == null || _banner.IsDisposed))
            {
                string title = Native.GetWindowTitle(Native.GetForegroundWindow());
                string site = ProcessGuard.MatchBlockedSiteInTitle(title, foregroundApp, cfg.BlockedSites, cfg.WatchedBrowsers);
                if (site != null)
                {
                    Log.Info("标题兜底命中被禁网站 " + site);
                    _banner = new SiteBlockBanner(site);
                    _banner.Flash();
                }
            }

            // Browsers are ended only on the transition into LimitReached. They are not ended
            // again until the reason leaves it and comes back.
            if (reason == PauseReason.LimitReached && _lastReason != PauseReason.LimitReached && cfg.KillBrowsersOnExhausted)
                ProcessGuard.KillAllBrowsers(cfg.WatchedBrowsers, cfg.ProtectedProcesses, out skipped);
            _lastReason = reason;

            if (_tracker.NeedsEnforcement(now))
            {
                if (_screen == null || _screen.IsDisposed) _screen = new EnforcedScreen(this);
                _screen.ShowOnTop();
            }

            if (_tracker.ShouldLockWorkstation(now))
            {
                // The countdown is armed once per episode. After locking, it does not re-arm until
                // the lock condition clears, so unlocking does not relock at once.
                if (_lockAt == DateTime.MinValue && !_lockedThisEpisode)
                    _lockAt = now.AddSeconds(Math.Max(0, _tracker.LockDelaySeconds()));
                if (_lockAt != DateTime.MinValue && now >= _lockAt)
                {
                    _lockAt = DateTime.MinValue;
                    _lockedThisEpisode = true;
                    Log.Info("倒计时结束，锁定电脑（" + TimeEngine.DescribeReason(reason) + "）");
                    Native.LockWorkStation();
                }
            }
            else
            {
                // Leaving the lock condition cancels any countdown and allows the next episode to
                // lock again.
                _lockAt = DateTime.MinValue;
                _lockedThisEpisode = false;
            }

            // Starting from MinValue makes the first tick check hosts immediately.
            if ((now - _lastHostsCheck).TotalSeconds >= HostsCheckSeconds)
            {
                _lastHostsCheck = now;
                CheckHosts(cfg);
            }
        }

        /// <summary>开关开着、黑名单不空时，hosts 里的规则被删了就补回去。</summary>
        private void CheckHosts(AppConfig cfg)
        {
            if (!cfg.HostsBlockEnabled || cfg.BlockedSites == null || cfg.BlockedSites.Count == 0) return;
            // Only the count is compared: it rewrites when our section has fewer lines than the
            // blacklist produces.
            if (HostsBlocker.CurrentEntryCount() >= HostsBlocker.BuildEntries(cfg.BlockedSites).Count) return;
            HostsBlocker.Result r = HostsBlocker.Apply(cfg.BlockedSites);
            Log.Info("hosts 规则缺失，重新写入：" + r.Message);
        }

        public GuardStatus Snapshot()
        {
            DateTime now = DateTime.Now;
            GuardStatus s = new GuardStatus();
            s.Now = now;
            s.Reason = _tracker.Reason;
            s.ReasonText = TimeEngine.DescribeReason(s.Reason);
            // Time counts only when there is no pause reason.
            s.Counting = s.Reason == PauseReason.None;
            s.UsedSeconds = _tracker.TodaySeconds;
            s.LimitMinutes = _time.EffectiveLimitMinutes(now);
            // 上限被负的加时扣到 0 时已用完，不是不限时。
            s.Unlimited = s.LimitMinutes <= 0 && s.Reason != PauseReason.LimitReached;
            s.RemainingSeconds = _tracker.RemainingSeconds(now);
            s.BonusMinutes = _time.BonusMinutesFor(now);
            DayUsage today = _tracker.Today;
            // The session in progress counts as one more.
            s.SessionCount = (today == null ? 0 : today.Sessions.Count) + (_tracker.CurrentSession != null ? 1 : 0);
            // 休息中没有进行中的片段：连续使用时长取被休息打断的那一段。
            s.ContinuousSeconds = _tracker.InBreak && today != null && today.Sessions.Count > 0
                ? today.Sessions[today.Sessions.Count - 1].Seconds : _tracker.SessionSeconds;
            s.InBreak = _tracker.InBreak;
            s.BreakSecondsLeft = _tracker.BreakSecondsLeft(now);
            s.CurrentAppText = AppNames.Friendly(_tracker.ForegroundApp);
            s.PeriodText = _time.PeriodSummary(now);
            s.ForbiddenText = _time.ForbiddenSummary(now);
            s.ForbiddenLeftMinutes = _time.ForbiddenMinutesLeft(now);
            s.HostsEntryCount = HostsBlocker.CurrentEntryCount();
            s.HostsActive = _store.Current.HostsBlockEnabled && s.HostsEntryCount > 0;
            return s;
        }

        /// <summary>配置改了：马上按新配置走一拍（未启动时什么也不做），hosts 也马上复查。</summary>
        public void OnConfigChanged()
        {
            // Resetting this makes the Tick below, and the next one, recheck hosts.
            _lastHostsCheck = DateTime.MinValue;
            // Runs synchronously on the caller's thread; the local API calls this through the UI
            // thread.
            if (_timer != null) Tick();
        }

        public void AddBonus(int minutes, string dateKey, int day, string note)
        {
            BonusRecord b = new BonusRecord();
            b.Minutes = minutes;
            // An empty DateKey with day >= 0 means weekly on that day, and day < 0 means every
            // day.
            b.DateKey = dateKey ?? "";
            b.Day = day;
            b.Note = note ?? "";
            b.CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            _store.Mutate(delegate(AppConfig c)
            {
                if (c.Bonus == null) c.Bonus = new List<BonusRecord>();
                c.Bonus.Add(b);
            });
            Log.Info("加时 " + minutes + " 分钟（" + (string.IsNullOrEmpty(b.DateKey) ? (day >= 0 ? "每周" + day : "每天") : b.DateKey) + "）");
            OnConfigChanged();
        }

        /// <summary>index 是 Bonus 全表里的下标（含已删除的记录）。</summary>
        public void RemoveBonus(int index)
        {
            _store.Mutate(delegate(AppConfig c)
            {
                if (c.Bonus != null && index >= 0 && index < c.Bonus.Count && c.Bonus[index] != null)
                    c.Bonus[index].Deleted = true;
            });
            OnConfigChanged();
        }

        public void ReleaseToday()
        {
            _time.ReleaseToday(DateTime.Now);
            OnConfigChanged();
        }

        public void LockNow()
        {
            Log.Info("家长立即锁定电脑");
            Native.LockWorkStation();
        }

        /// <summary>锁屏倒计时剩余秒数；没有倒计时为 -1。</summary>
        public int LockCountdownSeconds()
        {
            if (_lockAt == DateTime.MinValue) return -1;
            // Rounded up, so 0.2 s left shows 1. Once past due it shows 0 until the next tick
            // locks.
            return Math.Max(0, (int)Math.Ceiling((_lockAt - DateTime.Now).TotalSeconds));
        }
    }
}
