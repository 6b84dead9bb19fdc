using System;
using System.Threading;
using KidsPCGuard.Core;
using Xunit;

namespace KidsPCGuard.Tests
{
    public class ConfigStoreTests
    {
        [Fact]
        public void ChangeThroughMutateIsThereAfterAFreshLoad()
        {
            ConfigStore store = Fixture.FreshStore();
            Assert.Equal(7, store.Current.Days.Count);
            Assert.Contains("chrome", store.Current.WatchedBrowsers);
            store.Mutate(delegate(AppConfig c) { store.GetDay(DayOfWeek.Monday).LimitMinutes = 45; c.BlockedApps.Add("game"); });

            ConfigStore again = new ConfigStore();
            Assert.Equal(45, again.GetDay(DayOfWeek.Monday).LimitMinutes);
            Assert.Equal(new[] { "game" }, again.Current.BlockedApps);
        }

        [Fact]
        public void PasswordIsCheckedAfterItIsSet()
        {
            ConfigStore store = Fixture.FreshStore();
            store.SetPassword("secret1", "pet");
            int frozen;
            Assert.True(store.VerifyPassword("secret1", out frozen));
            Assert.False(store.VerifyPassword("secret2", out frozen));
            Assert.Equal(0, frozen);

            ConfigStore again = new ConfigStore();
            Assert.True(again.Current.Initialized);
            Assert.Equal("pet", again.Hint);
            Assert.True(again.VerifyPassword("secret1", out frozen));
        }

        [Fact]
        public void WrongPasswordsFreezeEveryPromptAndTheFreezeDoubles()
        {
            ConfigStore store = Fixture.FreshStore();
            store.SetPassword("secret1", "");
            store.Mutate(delegate(AppConfig c) { c.MaxPasswordFailuresBeforeFreeze = 2; c.WrongPasswordFreezeSeconds = 1; });
            int frozen;

            // a right password in between starts the count again
            store.VerifyPassword("x", out frozen);
            Assert.True(store.VerifyPassword("secret1", out frozen));
            Assert.False(store.VerifyPassword("x", out frozen));
            Assert.Equal(0, frozen);

            Assert.False(store.VerifyPassword("x", out frozen));
            Assert.Equal(1, frozen);
            Assert.True(PasswordFailures.StillFrozenSeconds() > 0);
            Assert.False(store.VerifyPassword("secret1", out frozen));   // refused while frozen
            Assert.True(frozen > 0);

            Thread.Sleep(1100);
            store.VerifyPassword("x", out frozen);
            store.VerifyPassword("x", out frozen);
            Assert.Equal(2, frozen);
        }
    }
}
