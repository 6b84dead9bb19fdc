/*
 * Turns periodic ticks into today's usage total, continuous-use sessions and per-app time, and
 * decides why counting is paused. Update is the single entry point. It first switches the stats
 * day if the date changed, then starts or ends the forced break, asks TimeEngine for a pause
 * reason, and either extends the current session or closes it. Afterwards the warning, limit,
 * idle, forbidden, period-end and stand-up notices are guarded by one-shot flags. Those flags are
 * re-armed when the condition clears, the day rolls over or the limit is raised. The day record is
 * saved every 20 seconds, whenever a session ends, on a day change and on Shutdown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace KidsPCGuard.Core
{
    /// <summary>核心计时器：按真实秒数累计今日使用时间，处理会话、暂停原因、提醒触发和持久化。</summary>
    internal sealed class UsageTracker
    {
        private readonly ConfigStore _store;
        private readonly StatsStore _stats;
        private readonly TimeEngine _time;

        /// <summary>
        /// Date key of the record held in _today; EnsureDay reloads whenever the key for the
        /// current time differs.
        /// </summary>
        private string _dayKey = "";
        private DayUsage _today;

        /// <summary>
        /// Open continuous-use segment, null while paused; its Seconds drive the forced break and
        /// the stand-up reminder, so any pause restarts that count.
        /// </summary>
        private SessionRecord _session;
        /// <summary>
        /// Foreground app currently being credited, and its seconds not yet folded into the
        /// session's Apps list; CommitAppSlice moves them over.
        /// </summary>
        private string _sessionApp = "";
        private int _sessionAppSeconds;
        /// <summary>
        /// Set by StartSession so the tick that opens a session adds nothing, meaning time before
        /// counting resumed is never credited.
        /// </summary>
        private bool _justStartedSession;
        /// <summary>
        /// Time of the last counted tick; MinValue means there is no baseline yet, so DeltaSeconds
        /// only records the time.
        /// </summary>
        private DateTime _lastTickAt = DateTime.MinValue;

        /// <summary>
        /// Start of the forced break; MinValue means no break, which is exactly what InBreak tests.
        /// </summary>
        private DateTime _breakStart = DateTime.MinValue;

        private bool _warn1Fired, _warn2Fired, _standUpFired, _periodEndFired, _idleFired, _limitFired, _forbiddenFired;
        /// <summary>
        /// Limit seen on the previous CheckLimit; -1 makes the first comparison only record the
        /// value without re-arming warnings.
        /// </summary>
        private int _lastKnownLimit = -1;
        private DateTime _lastFlush = DateTime.MinValue;

        public event EventHandler<NoticeEventArgs> Notice;

        public UsageTracker(ConfigStore store, StatsStore stats, TimeEngine time)
        {
            _store = store; _stats = stats; _time = time;
        }

        // ----------------------- 访问器 -----------------------
        public DayUsage Today { get { return _today; } }
        public int TodaySeconds { get { return _today == null ? 0 : _today.TotalSeconds; } }
        public int SessionSeconds { get { return _session == null ? 0 : _session.Seconds; } }
        public SessionRecord CurrentSession { get { return _session; } }
        public bool InBreak { get { return _breakStart != DateTime.MinValue; } }
        public DateTime BreakStart { get { return _breakStart; } }
        public PauseReason Reason { get; private set; }
        public string ForegroundApp { get; private set; }
        public string TodayKey { get { return _dayKey; } }

        /// <summary>距离上限的剩余秒数；无限制时为 -1。</summary>
        public int RemainingSeconds(DateTime now)
        {
            // Example: a limit of 90 minutes with 5000 seconds used gives 5400 - 5000 = 400; past
            // the limit the result stays 0, so only -1 means unlimited.
            int limit = _time.EffectiveLimitMinutes(now);
            if (limit <= 0) return -1;
            return Math.Max(0, limit * 60 - TodaySeconds);
        }

        public int LimitMinutes(DateTime now) { return _time.EffectiveLimitMinutes(now); }

        public bool NeedsEnforcement(DateTime now)
        {
            // A break needs enforcement even though ShouldLockWorkstation returns false for it;
            // outside the allowed period it follows LockOutsidePeriod, and idle or running states
            // need none.
            if (InBreak) return true;
            switch (Reason)
            {
                case PauseReason.LimitReached: return true;
                case PauseReason.Forbidden: return true;
                case PauseReason.OutsidePeriod: return _store.Current.LockOutsidePeriod;
            }
            return false;
        }

        /// <summary>此刻是否应锁屏：配置了对应场景 + 计时器认定的暂停原因属于该场景。</summary>
        public bool ShouldLockWorkstation(DateTime now)
        {
            if (InBreak) return false;
            switch (Reason)
            {
                case PauseReason.LimitReached:
                    return _store.Current.LockOnExhausted;
                case PauseReason.Forbidden:
                    return _store.Current.LockInForbiddenPeriod;
                case PauseReason.OutsidePeriod:
                    return _store.Current.LockOutsidePeriod;
            }
            return false;
        }

        /// <summary>进入锁定场景后，距离真正锁定的延迟（秒）；不需要锁定时返回 -1。休息中也返回 -1。</summary>
        public int LockDelaySeconds()
        {
            if (InBreak) return -1;
            AppConfig cfg = _store.Current;
            switch (Reason)
            {
                case PauseReason.LimitReached:
                    if (!cfg.LockOnExhausted) return -1;
                    // Negative configured delays are clamped to 0, meaning lock at once, so -1
                    // stays reserved for no lock.
                    return Math.Max(0, cfg.LockDelaySeconds);
                case PauseReason.Forbidden:
                    if (!cfg.LockInForbiddenPeriod) return -1;
                    return Math.Max(0, cfg.ForbiddenLockDelaySeconds);
                case PauseReason.OutsidePeriod:
                    if (!cfg.LockOutsidePeriod) return -1;
                    return Math.Max(0, cfg.OutsidePeriodLockDelaySeconds);
            }
            return -1;
        }

        /// <summary>休息还剩多少秒；不在休息中时返回 0。</summary>
        public int BreakSecondsLeft(DateTime now)
        {
            if (!InBreak) return 0;
            AppConfig cfg = _store.Current;
            // BreakMinutes below 1 counts as 1 minute here. Example: a 5-minute break with 100.2 s
            // elapsed leaves 199.8, rounded up to 200, so the display reaches 0 only when the
            // break is over.
            double total = Math.Max(1, cfg.BreakMinutes) * 60.0;
            double left = total - (now - _breakStart).TotalSeconds;
            if (left <= 0) return 0;
            return (int)Math.Ceiling(left);
        }

        // ----------------------- 主节拍 -----------------------
        public void Update(DateTime now, int idleSeconds, string foregroundApp)
        {
            // A null app name becomes empty so the comparison in Accumulate and the slice naming
            // work.
            ForegroundApp = foregroundApp ?? "";
            // Runs first so a date change closes the old day's session before anything is counted
            // into the new day.
            EnsureDay(now);

            AppConfig cfg = _store.Current;

            // 1. 连续使用时长触发“休息一下”
            bool breakJustStarted = false;
            // The threshold uses only the current session's seconds, so usage split by any pause
            // does not add up toward a break.
            if (!InBreak && cfg.MaxContinuousMinutes > 0 && _session != null &&
                _session.Seconds >= cfg.MaxContinuousMinutes * 60)
            {
                _breakStart = now;
                breakJustStarted = true;
            }

            // 2. 休息结束判断
            if (InBreak && cfg.BreakMinutes > 0)
            {
                TimeSpan bs = now - _breakStart;
                if (bs.TotalMinutes >= cfg.BreakMinutes) EndBreak();
            }

            // 3. 计时器：用真实流逝时间累计
            PauseReason reason = _time.Evaluate(now, TodaySeconds, idleSeconds, ForegroundApp);
            if (InBreak) reason = PauseReason.InBreak;
            bool running = reason == PauseReason.None;

            // While running, the session is opened first, and on its opening tick Accumulate adds
            // 0. Any pause ends the session, which also resets the continuous count used for
            // breaks and stand-up.
            if (running)
            {
                StartSession(now);
                Accumulate(now);
                // Resume is announced only if a pause-type notice had fired; forbidden and
                // period-end latches are not checked, and the warnings are no pause.
                if (_idleFired || _limitFired)
                    Fire(NoticeKind.Resume, "开始计时。");
                // Cleared on every running tick so the next idle or limit episode is announced
                // again.
                _idleFired = _limitFired = false;
            }
            else
            {
                EndSession(now);
            }

            // Reason is stored before BreakStart fires, so handlers already see InBreak.
            Reason = reason;
            if (breakJustStarted)
                Fire(NoticeKind.BreakStart, "已连续使用超过 " + cfg.MaxContinuousMinutes + " 分钟，先休息一下。");

            // 4. 禁用时段：首次进入提醒一次
            if (reason == PauseReason.Forbidden) _forbiddenFired = CheckForbidden(now);
            else _forbiddenFired = false;

            // 5. 上限提醒 / 用完
            CheckLimit(now, reason);

            // 6. 允许时段结束提醒
            CheckPeriodEnd(reason);

            // 7. 闲置提醒
            CheckIdle(reason);

            // 8. 护眼提醒（单次片段内）
            CheckStandUp(cfg);

            // 9. 周期性落盘
            if ((now - _lastFlush).TotalSeconds >= 20) Flush();
        }

        /// <summary>结束休息：到点时，或家长在休息界面验证密码后提前结束；不在休息中时什么也不做。</summary>
        public void EndBreak()
        {
            if (!InBreak) return;
            _breakStart = DateTime.MinValue;
            _standUpFired = false; // 允许休息后再次提醒起身
            Fire(NoticeKind.BreakEnd, "休息结束，可以继续使用了。");
        }

        // ----------------------- 内部逻辑 -----------------------
        private void EnsureDay(DateTime now)
        {
            string key = TimeEngine.DateKey(now);
            // Returns early while the key matches; the first call always loads because _today is
            // still null.
            if (_today != null && _dayKey == key) return;

            if (_today != null)
            {
                // Credits the remaining seconds and closes the session against the old record
                // before it is replaced; the Flush calls save that old record.
                Accumulate(now);
                EndSession(now);
            }
            Flush();

            // Computed before _today is replaced, so the first load at startup is not announced as
            // a rollover.
            bool rollover = _today != null;
            _dayKey = key;
            _today = _stats.Load(key);
            // The snapshot keeps, in the saved record, the limit that was in force when the day
            // was loaded.
            _today.DayOfWeek = (int)now.DayOfWeek;
            _today.LimitMinutesSnapshot = _time.EffectiveLimitMinutes(now);
            // All latches and the break are reset, so the new day starts with fresh reminders and
            // no carried-over break.
            _warn1Fired = _warn2Fired = _limitFired = _periodEndFired = _standUpFired = _idleFired = false;
            _forbiddenFired = false;
            _lastKnownLimit = -1;
            _breakStart = DateTime.MinValue;
            _lastTickAt = DateTime.MinValue;
            Log.Info("统计日切换 → " + key);
            if (rollover) Fire(NoticeKind.DayRollover, "新的一天，今日时长已重置。");
        }

        private void StartSession(DateTime now)
        {
            // A no-op while a session is open, so Update can call it on every running tick.
            if (_session != null) return;
            _session = new SessionRecord();
            _session.Start = now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            _session.End = "";
            _session.Seconds = 0;
            _session.Apps = new List<AppSlice>();
            _sessionApp = ForegroundApp;
            _sessionAppSeconds = 0;
            _justStartedSession = true;
            // Sets the baseline so the next tick measures real time from this moment.
            _lastTickAt = now;
            _standUpFired = false;
            Log.Info("开始使用片段 " + _dayKey + " " + _session.Start);
        }

        private void EndSession(DateTime now)
        {
            if (_session == null) return;
            // Pending app seconds are committed before the end time is stamped.
            CommitAppSlice();
            _session.End = now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            // Zero-length sessions, such as one opened and paused on the next tick, are dropped
            // rather than stored.
            if (_session.Seconds > 0 && _today != null) _today.Sessions.Add(_session);
            Log.Info("结束使用片段，本次 " + TimeEngine.Clock(_session.Seconds));
            _session = null;
            _sessionApp = "";
            _sessionAppSeconds = 0;
            _justStartedSession = false;
            // Resetting the baseline means paused time is never measured as elapsed when counting
            // restarts.
            _lastTickAt = now;
            Flush();
        }

        private void Accumulate(DateTime now)
        {
            if (_session == null) return;
            int delta = DeltaSeconds(now);
            if (delta <= 0) return;

            // A foreground change closes the previous app's pending seconds; the whole delta then
            // goes to the new app, even if it changed mid-interval.
            if (!string.Equals(ForegroundApp, _sessionApp, StringComparison.OrdinalIgnoreCase))
            {
                CommitAppSlice();
                _sessionApp = ForegroundApp;
                _sessionAppSeconds = 0;
            }
            _session.Seconds += delta;
            _sessionAppSeconds += delta;
            if (_today != null) _today.TotalSeconds += delta;
        }

        /// <summary>本次节拍要累计的秒数。第一拍给 0，之后按真实流逝时间算（不足 1 秒按 1 秒），封顶 10 秒。</summary>
        private int DeltaSeconds(DateTime now)
        {
            if (_justStartedSession) { _justStartedSession = false; return 0; }
            if (_lastTickAt == DateTime.MinValue) { _lastTickAt = now; return 0; }
            // Examples: 0.4 s gives 1, 2.5 s gives 3 (midpoint away from zero), 37 s gives 10, so
            // sleep or a stalled timer cannot add a large jump; a clock moving backwards gives 0.
            double elapsed = (now - _lastTickAt).TotalSeconds;
            _lastTickAt = now;
            if (elapsed <= 0) return 0;
            if (elapsed < 1) return 1;
            if (elapsed > 10) return 10;
            return (int)Math.Round(elapsed, MidpointRounding.AwayFromZero);
        }

        private void CommitAppSlice()
        {
            // Also called from Flush mid-session; zeroing _sessionAppSeconds afterwards keeps
            // those seconds from being added twice.
            if (_session == null || _sessionAppSeconds <= 0) return;
            string name = string.IsNullOrEmpty(_sessionApp) ? "unknown" : _sessionApp;
            AppSlice slice = null;
            // Slices are merged by case-insensitive name, so returning to an app within one
            // session extends its existing entry; an empty name is filed as unknown.
            for (int i = 0; i < _session.Apps.Count; i++)
            {
                if (string.Equals(_session.Apps[i].Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    slice = _session.Apps[i]; break;
                }
            }
            if (slice == null)
            {
                slice = new AppSlice();
                slice.Name = name;
                _session.Apps.Add(slice);
            }
            slice.Seconds += _sessionAppSeconds;
            _sessionAppSeconds = 0;
        }

        private void CheckLimit(DateTime now, PauseReason reason)
        {
            int limit = _time.EffectiveLimitMinutes(now);
            // Example: a bonus raising the limit from 60 to 90 minutes re-arms both warnings and
            // the limit notice; a lower limit only records the new value.
            if (limit != _lastKnownLimit)
            {
                if (_lastKnownLimit >= 0 && limit > _lastKnownLimit)
                    _warn1Fired = _warn2Fired = _limitFired = false; // 加时后允许再次提醒
                _lastKnownLimit = limit;
            }
            // A limit of 0 or less means unlimited, so no warnings or limit notice.
            if (limit <= 0) return;

            if (reason == PauseReason.LimitReached)
            {
                if (!_limitFired)
                {
                    _limitFired = true;
                    Fire(NoticeKind.LimitReached, "今天的 " + limit + " 分钟已经用完啦。");
                }
                return;
            }

            // Example: limit 60, WarnMinutes1 10 and 3000 s used gives remain 600 ≤ 600, so the
            // first warning fires with 10 minutes left. If both thresholds are already crossed,
            // both fire in the same tick.
            int remain = limit * 60 - TodaySeconds;
            if (remain <= 0) return;
            AppConfig cfg = _store.Current;
            if (!_warn1Fired && cfg.WarnMinutes1 > 0 && remain <= cfg.WarnMinutes1 * 60)
            {
                _warn1Fired = true;
                Fire(NoticeKind.Warning, "还剩 " + TimeEngine.HumanDuration(remain) + "，注意安排时间哦。");
            }
            if (!_warn2Fired && cfg.WarnMinutes2 > 0 && remain <= cfg.WarnMinutes2 * 60)
            {
                _warn2Fired = true;
                Fire(NoticeKind.Warning, "只剩 " + TimeEngine.HumanDuration(remain) + "了！");
            }
        }

        private void CheckPeriodEnd(PauseReason reason)
        {
            // Leaving the outside-period state re-arms the notice for the next time it applies.
            if (reason != PauseReason.OutsidePeriod) { _periodEndFired = false; return; }
            if (_periodEndFired) return;
            _periodEndFired = true;
            Fire(NoticeKind.PeriodEnded, "今天的允许使用时段已经结束。");
        }

        /// <summary>禁用时段：首次进入时提醒一次，返回是否已提醒。</summary>
        private bool CheckForbidden(DateTime now)
        {
            if (!_forbiddenFired)
            {
                string summary = _time.ForbiddenSummary(now);
                // The detail line is left null when ForbiddenMinutesLeft returns a negative value.
                int minLeft = _time.ForbiddenMinutesLeft(now);
                Fire(NoticeKind.ForbiddenStart,
                     "现在处于禁用时段（" + summary + "），不能使用电脑。",
                     minLeft >= 0 ? TimeEngine.HumanDuration(minLeft * 60) + "后恢复正常" : null);
                return true;
            }
            return true;
        }

        private void CheckIdle(PauseReason reason)
        {
            // _idleFired is cleared only on a running tick, so an idle stretch is announced once
            // however long it lasts.
            if (reason != PauseReason.Idle || _idleFired) return;
            _idleFired = true;
            Fire(NoticeKind.IdleStart, "检测到长时间没有操作，已自动暂停计时。");
        }

        private void CheckStandUp(AppConfig cfg)
        {
            // _standUpFired is re-armed by StartSession and EndBreak, so each continuous session
            // gets at most one reminder.
            if (cfg.StandUpReminderMinutes <= 0 || _session == null || _standUpFired) return;
            if (_session.Seconds < cfg.StandUpReminderMinutes * 60) return;
            _standUpFired = true;
            Fire(NoticeKind.StandUp, "已连续使用 " + cfg.StandUpReminderMinutes + " 分钟，起来活动一下眼睛吧。");
        }

        private void Fire(NoticeKind kind, string msg)
        {
            Fire(kind, msg, null);
        }

        private void Fire(NoticeKind kind, string msg, string detail)
        {
            // Copies the delegate before invoking; an exception from a subscriber is logged so
            // Update's remaining checks still run.
            EventHandler<NoticeEventArgs> h = Notice;
            if (h == null) return;
            try { h(this, new NoticeEventArgs(kind, msg, detail)); }
            catch (Exception ex) { Log.Error("触发提醒事件失败", ex); }
        }

        /// <summary>把当前累计值写盘。</summary>
        public void Flush()
        {
            if (_today == null) return;
            _lastFlush = DateTime.Now;
            // A negative snapshot is replaced with the current effective limit before saving.
            if (_today.LimitMinutesSnapshot < 0)
                _today.LimitMinutesSnapshot = _time.EffectiveLimitMinutes(DateTime.Now);
            // Folds in pending app seconds; only closed sessions are in Sessions, since the open
            // one is added by EndSession.
            CommitAppSlice();
            _stats.Save(_today);
        }

        /// <summary>程序退出时调用：收尾当前片段并保存。</summary>
        public void Shutdown(DateTime now)
        {
            // Credits the seconds since the last tick, then closes the session, which also saves;
            // the final Flush covers the case with no open session.
            if (_session != null)
            {
                Accumulate(now);
                EndSession(now);
            }
            Flush();
        }
    }
}
