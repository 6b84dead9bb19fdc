using System.Collections.Generic;
using KidsPCGuard.Core;
using Xunit;

namespace KidsPCGuard.Tests
{
    public class HostsBlockerTests
    {
        [Theory]
        [InlineData("https://www.Bilibili.com/video/1?x=2", "bilibili.com")]
        [InlineData("douyin.com", "douyin.com")]
        [InlineData("m.example.co.uk:8080", "m.example.co.uk")]
        [InlineData("not a site", null)]
        [InlineData("localhost", null)]
        [InlineData("bad_name.com", null)]
        public void NormalizeDomainKeepsTheHostOrRejects(string raw, string expected)
        {
            Assert.Equal(expected, HostsBlocker.NormalizeDomain(raw));
        }

        [Fact]
        public void BuildEntriesPointsEachSiteAndItsWwwAtNowhereOnce()
        {
            List<string> lines = HostsBlocker.BuildEntries(new List<string> { "https://www.example.com/", "EXAMPLE.com", "???", "game.cn" });
            Assert.Equal(new[] { "0.0.0.0 example.com", "0.0.0.0 www.example.com", "0.0.0.0 game.cn", "0.0.0.0 www.game.cn" }, lines);
        }
    }
}
