/*
 * Drives AuthenticationManager with hand-built logon, logoff and group change events. It checks
 * the listed users, as name, address and groups, and the UserChanged events that Watch records as
 * action, short name and address in the order they are raised. Harness.Sid builds a SID from a
 * relative id, and harness.SetGroups changes a user's groups between calls, as the expected group
 * names show. The last test checks ADHelper on its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using IDA.Authentication;
using AuthenticationManager = IDA.Authentication.AuthenticationManager;
using IDA.Enums;
using IDA.Parser.Model;
using IDA.Utils;
using Xunit;

namespace IDA.Tests.Service
{
    public class AuthenticationManagerTests
    {
        /// <summary>
        /// xUnit creates the class anew for each test, so every test has its own harness and change
        /// list.
        /// </summary>
        private readonly Harness harness = new Harness();
        private readonly List<string> changes = new List<string>();

        private AuthenticationManager Watch(AuthenticationManager manager)
        {
            manager.UserChanged += (s, e) => changes.Add($"{e.Action} {e.User.Account.Name} {e.User.IpAddress}");
            return manager;
        }

        private static UserEvent Logon(string name, int rid, string ip, DateTime? time = null, bool isLogin = true) =>
            new UserEvent(isLogin) { Name = name, Domain = "CORP", Sid = Harness.Sid(rid), IpAddress = IPAddress.Parse(ip), TimeCreated = time ?? DateTime.Now };

        [Fact]
        public void LogOn_AddsDirectoryUsersWithTheirGroups_AndRefusesUsersWithoutGroupsOrExcluded()
        {
            // Of the five logons only alice and bob are expected. svc_backup matches the
            // exclusion, and the test name ties the refusal of carol and mallory to their having
            // no groups.
            var manager = Watch(Harness.NewManager(excluded: "svc*@corp.example"));
            manager.LogOnUser(Logon("alice", 1201, "10.0.0.5"));
            manager.LogOnUser(Logon("carol", 1203, "10.0.0.6"));
            manager.LogOnUser(Logon("mallory", 1299, "10.0.0.7"));
            manager.LogOnUser(Logon("svc_backup", 1204, "10.0.0.8"));
            // bob arrives as a full name with no Domain and still resolves to the same listed
            // form.
            manager.LogOnUser(new UserEvent { Name = "bob@corp.example", Sid = Harness.Sid(1202), IpAddress = IPAddress.Parse("10.0.0.9"), TimeCreated = DateTime.Now });

            Assert.Equal(new[] { "alice@corp.example 10.0.0.5 Domain Users,Staff,Sales", "bob@corp.example 10.0.0.9 Domain Users,Staff,Engineering" }, Harness.Users(manager));
            Assert.Equal(new[] { "TicketGranted alice 10.0.0.5", "TicketGranted bob 10.0.0.9" }, changes);
        }

        [Fact]
        public void LogOff_RemovesOnlyTheSameUserAtThatAddress()
        {
            var manager = Watch(Harness.NewManager());
            manager.LogOnUser(Logon("alice", 1201, "10.0.0.5"));
            // A logoff by another user at alice's address leaves her signed in.
            manager.LogOffUser(Logon("bob", 1202, "10.0.0.5", isLogin: false));
            Assert.Single(manager.GetLoginUsers());

            manager.LogOffUser(Logon("alice", 1201, "10.0.0.5", isLogin: false));
            Assert.Empty(manager.GetLoginUsers());
            Assert.Equal("TicketLogout alice 10.0.0.5", changes.Last());
        }

        [Fact]
        public void RepeatedLogon_IsIgnoredWithinTheRefreshLimit_AndReplacesTheEntryAfterItOrForAnotherUser()
        {
            var manager = Watch(Harness.NewManager(refresh: TimeSpan.FromMinutes(1)));
            var start = DateTime.Now;
            manager.LogOnUser(Logon("alice", 1201, "10.0.0.5", start));
            // Thirty seconds later, the same user at the same address raises no event.
            manager.LogOnUser(Logon("alice", 1201, "10.0.0.5", start.AddSeconds(30)));
            Assert.Equal(new[] { "TicketGranted alice 10.0.0.5" }, changes);

            harness.SetGroups("alice", 513);
            // This logon is still inside the one-minute limit, but alice's groups have changed
            // since the last one, and the expected events show her entry replaced. At 110 s, which
            // is 70 s after that entry, she is replaced again. At 120 s bob takes the address
            // after only 10 s because he is another user.
            manager.LogOnUser(Logon("alice", 1201, "10.0.0.5", start.AddSeconds(40)));
            manager.LogOnUser(Logon("alice", 1201, "10.0.0.5", start.AddSeconds(110)));
            manager.LogOnUser(Logon("bob", 1202, "10.0.0.5", start.AddSeconds(120)));
            Assert.Equal(new[] { "TicketGranted alice 10.0.0.5", "TicketLogout alice 10.0.0.5", "TicketGranted alice 10.0.0.5",
                "TicketLogout alice 10.0.0.5", "TicketGranted alice 10.0.0.5", "TicketLogout alice 10.0.0.5", "TicketGranted bob 10.0.0.5" }, changes);
            Assert.Equal(new[] { "bob@corp.example 10.0.0.5 Domain Users,Staff,Engineering" }, Harness.Users(manager));
        }

        [Fact]
        public void GroupChange_RereadsGroupsOfAffectedUsers_AndLogsOutAUserLeftWithoutGroups()
        {
            var manager = Watch(Harness.NewManager());
            manager.LogOnUser(Logon("alice", 1201, "10.0.0.5"));
            manager.LogOnUser(Logon("bob", 1202, "10.0.0.6"));

            // The expected text shows groups 513, 1101 and 1102 read as Domain Users, Staff and
            // Sales. The change to Staff re-grants both signed-in users, as the third and fourth
            // expected events show.
            harness.SetGroups("bob", 513, 1101, 1102);
            manager.UpdateGroupMembershipsForUsers(new GroupChangeEvent { Name = "Staff", Domain = "CORP", Sid = Harness.Sid(1101) });
            Assert.Contains("bob@corp.example 10.0.0.6 Domain Users,Staff,Sales", Harness.Users(manager));

            harness.SetGroups("alice");
            // The event carries alice's own SID, and with her groups now empty she is logged out
            // rather than re-granted.
            manager.UpdateGroupMembershipsForUsers(new GroupChangeEvent { Name = "Sales", Domain = "CORP", Sid = Harness.Sid(1201) });
            Assert.Equal(new[] { "bob@corp.example 10.0.0.6 Domain Users,Staff,Sales" }, Harness.Users(manager));
            Assert.Equal(new[] { "TicketGranted alice 10.0.0.5", "TicketGranted bob 10.0.0.6", "TicketGranted alice 10.0.0.5",
                "TicketGranted bob 10.0.0.6", "TicketLogout alice 10.0.0.5" }, changes);
        }

        [Fact]
        public void Timeout_RemovesTheUserAndAnnouncesTheLogout()
        {
            var manager = Watch(Harness.NewManager(timeout: TimeSpan.FromSeconds(1)));
            manager.LogOnUser(Logon("alice", 1201, "10.0.0.5"));
            // bob's logon is stamped 500 ms later, so with a one-second timeout alice expires
            // first and the logouts come in that order.
            manager.LogOnUser(Logon("bob", 1202, "10.0.0.6", DateTime.Now.AddMilliseconds(500)));

            Assert.True(Harness.WaitFor(() => !manager.GetLoginUsers().Any()));
            Assert.Equal(new[] { "TicketLogout alice 10.0.0.5", "TicketLogout bob 10.0.0.6" }, changes.Skip(2));
        }

        [Fact]
        public void GlobalCatalog_AddsTheCatalogPassAndResolvesVirtualIpUsersSids()
        {
            // The true argument selects the global catalog, per the test name, with one listed
            // domain. A domain outside that list gets no groups, and an unknown user gets no SID.
            var helper = new ADHelper(true, new List<string> { "corp.example" });
            Assert.Equal(new[] { "Domain Users", "Staff", "Sales" }, helper.GetUserGroups("alice@corp.example", "corp.example").Select(g => g.Name));
            Assert.True(helper.TryGetUserSID("alice@corp.example", null, out var sid));
            Assert.Equal(Harness.Sid(1201), sid);
            Assert.False(helper.TryGetUserSID("mallory@corp.example", null, out _));
            Assert.Empty(helper.GetUserGroups("alice@other.example", "other.example"));
        }
    }
}
