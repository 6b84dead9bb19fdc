using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using KidsPCGuard.Core;
using Microsoft.Win32;
using Xunit;

namespace KidsPCGuard.Tests
{
    /// <summary>The command-line modes that end by themselves, run as the program runs them.</summary>
    public class ProgramTests
    {
        [Fact]
        public void SetPasswordThenVerify()
        {
            Fixture.FreshStore();
            string output;
            Assert.Equal(2, Fixture.RunProgram("--setpassword abc", out output));
            Assert.Equal(0, Fixture.RunProgram("--setpassword abcd1234 --hint 生日", out output));
            Assert.Equal(0, Fixture.RunProgram("--verify abcd1234", out output));
            Assert.Contains("OK", output);
            Assert.Equal(1, Fixture.RunProgram("--verify abcd", out output));
            Assert.Contains("FAIL", output);
            Assert.Equal("生日", new ConfigStore().Hint);

            // a child's own account, not an administrator, may not reset the parent's password
            if (System.Environment.OSVersion.Platform != System.PlatformID.Win32NT)
                Assert.Equal(1, Fixture.RunProgram("--setpassword kid12345", out output, "nobody"));
        }

        [Fact]
        public void SelfTestOnAFreshDataFolderReportsTheMissingPassword()
        {
            Fixture.FreshStore();
            string report = Path.Combine(Paths.DataDir, "selftest.txt");
            string output;
            Assert.Equal(1, Fixture.RunProgram("--selftest --out \"" + report + "\"", out output));
            Assert.Contains("家长密码", File.ReadAllText(report));

            Fixture.RunProgram("--setpassword abcd1234", out output);
            Assert.Equal(0, Fixture.RunProgram("--selftest", out output));
            Assert.Contains("SELFTEST OK", output);

            // today's stored record and the rules for it: 754 s against a 10-minute limit
            ConfigStore store = new ConfigStore();
            store.Mutate(delegate(AppConfig c) { store.GetDay(System.DateTime.Now.DayOfWeek).LimitMinutes = 10; });
            DayUsage day = DayUsage.Empty(System.DateTime.Now);
            day.TotalSeconds = 754;
            new StatsStore().Save(day);
            Fixture.RunProgram("--selftest", out output);
            Assert.Contains("今天的时长已用完，今日已用 12 分 34 秒 / 上限 10 分钟", output);
        }

        [Fact]
        public void LintWritesItsReport()
        {
            Fixture.FreshStore();
            string report = Path.Combine(Paths.DataDir, "lint.txt");
            string output;
            int rc = Fixture.RunProgram("--lint --out \"" + report + "\"", out output);
            string text = File.ReadAllText(report);
            Assert.True(rc == 0, text);
            Assert.Contains("LAYOUT OK", text);

            // a fixed label one line high, holding two short lines, is clipped
            Label two = new Label { AutoSize = false, Font = KidsPCGuard.UI.Theme.Body, Text = "第一行\n第二行" };
            two.SetBounds(0, 0, 300, TextRenderer.MeasureText("中", two.Font, new System.Drawing.Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding).Height + 4);
            List<string> problems = new List<string>();
            typeof(UiLint).GetMethod("Inspect", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { two, "test", problems });
            Assert.Single(problems);
        }

        [Fact]
        public void AutoStartRegistersAndRemovesTheRunKeyAndTheTask()
        {
            Fixture.FreshStore();
            Assert.True(AutoStart.SetAutoStart(true, false));
            Assert.True(AutoStart.IsAutoStartSet());
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.EndsWith("--autostart", (string)k.GetValue("KidsPCGuard"));
            Assert.True(AutoStart.SetWatchdogTask(true));
            Assert.True(AutoStart.IsWatchdogTaskInstalled());

            AutoStart.RemoveAll();
            Assert.False(AutoStart.IsAutoStartSet());
            Assert.False(AutoStart.IsWatchdogTaskInstalled());
        }
    }
}
