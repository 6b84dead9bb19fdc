using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using KidsPCGuard.Core;
using Xunit;

namespace KidsPCGuard.Tests
{
    /// <summary>The guard's tick as GuardEngine runs it, with the clock, idle time and program handed in.</summary>
    public class EngineTests
    {
        private static readonly DateTime T0 = DateTime.Today.AddHours(12);

        private static GuardEngine NewEngine(Action<AppConfig, DayRule> setup)
        {
            ConfigStore store = Fixture.FreshStore();
            store.SetPassword("secret1", "");
            store.Mutate(delegate(AppConfig c)
            {
                c.KillBrowsersOnExhausted = false;
                setup(c, store.GetDay(T0.DayOfWeek));
            });
            return new GuardEngine(store);
        }

        /// <summary>Ticks every 10 seconds from T0 + from to T0 + to (seconds).</summary>
        private static void Run(GuardEngine e, int from, int to, int idle)
        {
            for (int s = from; s <= to; s += 10) e.Step(T0.AddSeconds(s), idle, "notepad");
        }

        [Fact]
        public void TimeCountsWhileActiveAndStopsAtTheLimit()
        {
            GuardEngine e = NewEngine(delegate(AppConfig c, DayRule d) { d.LimitMinutes = 1; });
            Run(e, 0, 40, 0);
            Assert.Equal(40, e.Tracker.TodaySeconds);
            Assert.Equal(PauseReason.None, e.Tracker.Reason);

            Run(e, 50, 80, 0);
            Assert.Equal(60, e.Tracker.TodaySeconds);
            Assert.Equal(PauseReason.LimitReached, e.Tracker.Reason);
            Assert.True(e.Tracker.NeedsEnforcement(T0.AddSeconds(80)));
            Assert.True(e.LockCountdownSeconds() >= 0);

            // the 30-second countdown ends in the workstation lock
            Run(e, 90, 120, 0);
            Assert.Equal(-1, e.LockCountdownSeconds());
            Assert.Equal(60, e.Stats.Load(TimeEngine.DateKey(T0)).TotalSeconds);
        }

        [Fact]
        public void ForbiddenPeriodAndIdleSpellStopTheCount()
        {
            int m = TimeEngine.MinuteOfDay(T0);
            GuardEngine e = NewEngine(delegate(AppConfig c, DayRule d)
            {
                c.IdlePauseMinutes = 1;
                d.ForbiddenPeriods.Add(new TimeRange(m + 5, m + 10));
            });
            Run(e, 0, 30, 0);
            Run(e, 40, 100, 120);
            Assert.Equal(PauseReason.Idle, e.Tracker.Reason);
            Assert.Equal(30, e.Tracker.TodaySeconds);

            Run(e, 110, 150, 0);
            Assert.Equal(PauseReason.None, e.Tracker.Reason);
            Run(e, 300, 360, 0);
            Assert.Equal(PauseReason.Forbidden, e.Tracker.Reason);
            Assert.Equal(70, e.Tracker.TodaySeconds);
        }

        [Fact]
        public void BonusRaisesTheLimitAndRemovingItTakesItBack()
        {
            GuardEngine e = NewEngine(delegate(AppConfig c, DayRule d) { d.LimitMinutes = 1; });
            Run(e, 0, 70, 0);
            Assert.Equal(PauseReason.LimitReached, e.Tracker.Reason);

            e.AddBonus(1, TimeEngine.DateKey(T0), -1, "test");
            Assert.Equal(2, e.Time.EffectiveLimitMinutes(T0));
            Run(e, 80, 100, 0);
            Assert.Equal(PauseReason.None, e.Tracker.Reason);
            Assert.Equal(1, e.Snapshot().BonusMinutes);

            e.RemoveBonus(0);
            Run(e, 110, 110, 0);
            Assert.Equal(PauseReason.LimitReached, e.Tracker.Reason);
            Assert.True(new ConfigStore().Current.Bonus[0].Deleted);

            // a negative bonus that takes the whole limit leaves no time, not unlimited time
            e.AddBonus(-1, TimeEngine.DateKey(T0), -1, "test");
            Run(e, 120, 120, 0);
            Assert.Equal(PauseReason.LimitReached, e.Tracker.Reason);
            Assert.False(e.Snapshot().Unlimited);
        }

        [Fact]
        public void ReleaseTodayLiftsTheLock()
        {
            GuardEngine e = NewEngine(delegate(AppConfig c, DayRule d) { d.LimitMinutes = 1; });
            Run(e, 0, 70, 0);
            Assert.True(e.Tracker.ShouldLockWorkstation(T0.AddSeconds(70)));

            e.ReleaseToday();
            Run(e, 80, 80, 0);
            Assert.Equal(PauseReason.Released, e.Tracker.Reason);
            Assert.False(e.Tracker.NeedsEnforcement(T0.AddSeconds(80)));
            Assert.Equal(-1, e.LockCountdownSeconds());
        }

        [Fact]
        public void WarningsFireOnceAndAreNoPause()
        {
            GuardEngine e = NewEngine(delegate(AppConfig c, DayRule d) { d.LimitMinutes = 12; });
            List<NoticeKind> seen = new List<NoticeKind>();
            e.Tracker.Notice += delegate(object s, NoticeEventArgs a) { seen.Add(a.Kind); };
            Run(e, 0, 200, 0);
            Assert.Single(seen.FindAll(k => k == NoticeKind.Warning));
            Assert.DoesNotContain(NoticeKind.Resume, seen);
        }

        [Fact]
        public void BreakShowsTheEndedSessionAndTheParentCanEndIt()
        {
            GuardEngine e = NewEngine(delegate(AppConfig c, DayRule d) { c.MaxContinuousMinutes = 1; c.BreakMinutes = 10; });
            Run(e, 0, 70, 0);
            GuardStatus s = e.Snapshot();
            Assert.True(s.InBreak);
            Assert.Equal(60, s.ContinuousSeconds);

            // the parent passed the password on the break screen
            e.Tracker.EndBreak();
            Run(e, 80, 130, 0);
            Assert.Equal(PauseReason.None, e.Tracker.Reason);
            Run(e, 140, 150, 0);
            Assert.True(e.Tracker.InBreak);
        }

        [Fact]
        public void NoticesOfTheFirstTickReachWhoSubscribesAfterStart()
        {
            GuardEngine e = NewEngine(delegate(AppConfig c, DayRule d) { d.LimitMinutes = 2; });
            e.Start();
            List<NoticeKind> seen = new List<NoticeKind>();
            e.Tracker.Notice += delegate(object s, NoticeEventArgs a) { seen.Add(a.Kind); };
            Stopwatch w = Stopwatch.StartNew();
            while (seen.Count == 0 && w.ElapsedMilliseconds < 5000) System.Windows.Forms.Application.DoEvents();
            e.Stop();
            Assert.Contains(NoticeKind.Warning, seen);
        }

        [Fact]
        public void BlockedProgramIsEnded()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) return;
            string exe = Path.Combine(Path.GetTempPath(), "kpgblocked");
            File.Copy("/bin/sleep", exe, true);
            using (Process p = Process.Start(exe, "60"))
            {
                GuardEngine e = NewEngine(delegate(AppConfig c, DayRule d) { c.BlockedApps.Add("kpgblocked"); });
                e.Step(T0, 0, "notepad");
                Assert.True(p.WaitForExit(5000));
            }
        }
    }
}
