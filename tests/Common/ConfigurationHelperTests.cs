/*
 * Checks how ConfigurationHelper turns semicolon-separated setting strings into allowed networks,
 * listening endpoints, signed filter rules, an encryption key and a timeout, and how
 * IpInRangeNetwork and wildcard matching of excluded user names behave. The expected strings fix
 * both the output formats and the fallbacks taken on blank or malformed input.
 */
using System.Linq;
using System.Net;
using IDA.Common.Enums;
using IDA.Common.Helper;
using Xunit;

namespace IDA.Tests.Common
{
    public class ConfigurationHelperTests
    {
        [Fact]
        public void AllowedNetworks_NormaliseHostBits_SkipBadEntries_AndFallBackToEverything()
        {
            var networks = ConfigurationHelper.GetAllowedNetworks("10.1.2.3/8;192.168.1.5;not-an-ip;");
            Assert.Equal(new[] { "10.0.0.0/8", "192.168.1.5/32" }, networks.Select(n => n.ToString()));

            // A blank value yields exactly one network, and it is broad enough to hold an
            // arbitrary outside address.
            var all = Assert.Single(ConfigurationHelper.GetAllowedNetworks("  "));
            Assert.True(IPNetwork.Contains(all, IPAddress.Parse("203.0.113.7")));
        }

        [Fact]
        public void ListeningEndpoints_ParseEntries_OrFallBackToPort9999OnAnyMalformedEntry()
        {
            // The repeated entry is expected once and bad:1 is left out. ::1:9998 is split at its
            // last colon into address ::1 and port 9998.
            var endpoints = ConfigurationHelper.GetListeningIpAddresses("127.0.0.1:9999;127.0.0.1:9999;10.0.0.1:80;bad:1;::1:9998");
            Assert.Equal(new[] { "127.0.0.1:9999", "10.0.0.1:80", "[::1]:9998" }, endpoints.Select(e => e.ToString()));

            Assert.Equal("0.0.0.0:9999", Assert.Single(ConfigurationHelper.GetListeningIpAddresses("")).ToString());
            Assert.Equal("0.0.0.0:9999", Assert.Single(ConfigurationHelper.GetListeningIpAddresses("127.0.0.1:1;127.0.0.2")).ToString());
            Assert.Equal("0.0.0.0:9999", Assert.Single(ConfigurationHelper.GetListeningIpAddresses("127.0.0.1:70000")).ToString());
        }

        [Fact]
        public void FilteredIps_KeepRuleOrderAndSigns_DropMalformedRules()
        {
            // These are six rules with Allow as the default. Only the signed IPv4 address, range
            // and network survive. The unsigned address, the IPv6 address and the range whose ends
            // are reversed are dropped.
            var rules = ConfigurationHelper.GetFilteredIPAddresses("+10.0.0.1;-10.0.0.2-10.0.0.9;10.0.0.3;-10.1.0.0/16;+::1;-10.0.0.9-10.0.0.2", ActionState.Allow);

            Assert.Equal(new[] { "10.0.0.1", "10.0.0.2-10.0.0.9", "10.1.0.0/16" }, rules.Select(r => r.IPAddress));
            Assert.Equal(new[] { ActionState.Allow, ActionState.Deny, ActionState.Deny }, rules.Select(r => r.IPFilterAction).ToArray());
        }

        [Fact]
        public void FilteredIps_BlankOrUnparsablePrefix_GiveOneRuleForEveryAddressWithTheDefaultAction()
        {
            foreach (var value in new[] { " ", "+10.0.0.1;-10.0.0.0/x" })
            {
                var rule = Assert.Single(ConfigurationHelper.GetFilteredIPAddresses(value, ActionState.Deny));
                Assert.Equal("0.0.0.0", rule.IPAddress);
                Assert.Equal(ActionState.Deny, rule.IPFilterAction);
            }
        }

        [Theory]
        [InlineData("10.0.0.1", true)]
        [InlineData("10.0.0.1-10.0.0.5", true)]
        [InlineData("10.0.0.0/24", true)]
        [InlineData("10.0.0.5-10.0.0.1", false)]
        [InlineData("10.0.0.1-fe80::1", false)]
        [InlineData("fe80::/64", false)]
        [InlineData("fe80::1", false)]
        [InlineData("10.0.0.1/8/9", false)]
        public void IpInRangeNetwork_AcceptsIPv4AddressRangeAndNetworkOnly(string text, bool expected)
        {
            Assert.Equal(expected, ConfigurationHelper.IpInRangeNetwork(text));
        }

        [Fact]
        public void EncryptionKeyAndTimeout_ParseOrFallBack()
        {
            // Seven hex digits give three bytes because the odd last digit is dropped. A non-hex
            // digit or a null value gives null.
            Assert.Equal(new byte[] { 0x01, 0xAF, 0x3E }, ConfigurationHelper.GetEncryptionKey("01AF3E1"));
            Assert.Null(ConfigurationHelper.GetEncryptionKey("01ZZ"));
            Assert.Null(ConfigurationHelper.GetEncryptionKey(null));

            Assert.Equal(120, ConfigurationHelper.GetUserTimeOut("120"));
            Assert.Equal(60, ConfigurationHelper.GetUserTimeOut("ten"));
        }

        [Fact]
        public void ExcludedUserPatterns_MatchWholeNameIgnoringCase()
        {
            var patterns = ConfigurationHelper.GetValuesAsList("svc*@corp.example; ;adm?n@corp.example;");

            // The * spans _backup and letter case is ignored. The ? stands for the single letter
            // in adm?n.
            Assert.True(WildcardHelper.AnyMatch("SVC_backup@Corp.Example", patterns));
            Assert.True(WildcardHelper.AnyMatch("admin@corp.example", patterns));
            // Matching is anchored at both ends, so text before svc or after the domain makes the
            // name fail.
            Assert.False(WildcardHelper.AnyMatch("alice.svc@corp.example", patterns));
            Assert.False(WildcardHelper.AnyMatch("svc@corp.example.org", patterns));
            Assert.False(WildcardHelper.AnyMatch("svc@corp.example", new string[0]));
        }
    }
}
