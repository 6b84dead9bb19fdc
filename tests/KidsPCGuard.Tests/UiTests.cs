/*
 * Tests for the Stepper, SchedulePage, SitesPage and TimeRangeDialog controls, driven without a
 * visible window. Protected or private handlers are invoked through reflection, and controls
 * inside a page are located by a recursive search of its control tree. Page tests start from
 * Fixture.FreshStore, then check what reaches the config file on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using KidsPCGuard.Core;
using KidsPCGuard.UI;
using KidsPCGuard.UI.Pages;
using Xunit;

namespace KidsPCGuard.Tests
{
    public class UiTests
    {
        [Fact]
        public void StepperStepsAndStaysWithinItsRange()
        {
            // Trace: 28 + 5 clamps to 30 (one change), a second up click leaves 30 with no event,
            // a down click gives 25 (second change).
            Stepper s = new Stepper(28, 0, 30, 5, "分钟");
            s.Size = new System.Drawing.Size(160, 38);
            int changes = 0;
            s.ValueChanged += delegate { changes++; };
            // x = 150 is near the right edge of the 160-wide control and x = 5 near the left edge,
            // which the assertions treat as up and down.
            Click(s, 150);
            Assert.Equal(30, s.Value);
            Click(s, 150);
            Assert.Equal(30, s.Value);
            Assert.Equal(1, changes);
            Click(s, 5);
            Assert.Equal(25, s.Value);
            // -4 is clamped to the minimum 0, and the count stays at 2, so the silent setter
            // raises no ValueChanged.
            s.SetValueSilent(-4);
            Assert.Equal(0, s.Value);
            Assert.Equal(2, changes);
        }

        /// <summary>
        /// OnMouseDown is protected, so reflection stands in for a real left-button press at (x,
        /// 10).
        /// </summary>
        private static void Click(Stepper s, int x)
        {
            typeof(Stepper).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(s, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, 10, 0) });
        }

        [Fact]
        public void SchedulePageLoadLeavesTheParentsPlanAsItWas()
        {
            ConfigStore store = Fixture.FreshStore();
            store.Mutate(delegate(AppConfig c)
            {
                DayRule d = store.GetDay(DayOfWeek.Wednesday);
                d.LimitMinutes = 45;
                d.Periods.Add(new TimeRange(16 * 60, 21 * 60));
                c.LockInForbiddenPeriod = false;
            });
            // The file text is captured after the mutation, so any write-back from loading the
            // page would change it.
            string before = File.ReadAllText(Paths.ConfigFile);

            using (SchedulePage page = new SchedulePage(new GuardEngine(store)))
            {
                page.RefreshView();
            }
            Assert.Equal(before, File.ReadAllText(Paths.ConfigFile));
        }

        [Fact]
        public void SiteTypedIntoTheSitesPageReachesConfigJson()
        {
            ConfigStore store = Fixture.FreshStore();
            store.Mutate(delegate(AppConfig c) { c.BlockedSites.Add("example.org"); c.HostsBlockEnabled = false; });
            using (SitesPage page = new SitesPage(new GuardEngine(store)))
            {
                page.RefreshView();
                ListEditor editor = Find<ListEditor>(page);
                Find<InputBox>(editor).Inner.Text = "https://www.Example.com/watch?v=1";
                typeof(ListEditor).GetMethod("AddCurrent", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(editor, null);
            }
            // A new ConfigStore re-reads the file, so this checks the persisted list, not the
            // in-memory one.
            Assert.Equal(new[] { "example.org", "example.com" }, new ConfigStore().Current.BlockedSites);
        }

        [Fact]
        public void TimeRangeDialogPicksTheRangeInItsFourBoxes()
        {
            using (TimeRangeDialog d = new TimeRangeDialog(16 * 60, 21 * 60, "添加允许使用时段"))
            {
                List<ComboBox> boxes = new List<ComboBox>();
                Control ok = null, preview = null;
                // Only direct children are scanned, and the OK button is found by its caption.
                foreach (Control c in d.Controls)
                {
                    if (c is ComboBox) boxes.Add((ComboBox)c);
                    if (c.Text == "确定") ok = c;
                }
                Assert.Equal(4, boxes.Count);
                // The boxes are taken as start hour, start minute, end hour and end minute, in
                // control order.
                boxes[0].SelectedItem = "08"; boxes[1].SelectedItem = "05"; boxes[2].SelectedItem = "10"; boxes[3].SelectedItem = "30";
                foreach (Control c in d.Controls) if (c.Text.StartsWith("08:05 - 10:30")) preview = c;
                Assert.NotNull(preview);
                // Trace: 8 × 60 + 5 = 485 and 10 × 60 + 30 = 630 minutes after confirming.
                typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(ok, new object[] { EventArgs.Empty });
                Assert.Equal(8 * 60 + 5, d.StartMinutes);
                Assert.Equal(10 * 60 + 30, d.EndMinutes);
            }
        }

        /// <summary>
        /// Depth-first search that returns the first match in Controls order, or null if the
        /// subtree has none.
        /// </summary>
        private static T Find<T>(Control root) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                T hit = c as T ?? Find<T>(c);
                if (hit != null) return hit;
            }
            return null;
        }
    }
}
