/*
 * Runs EventLogMonitor over logs the harness writes to. Its LogParser denies one /16 network and
 * one address range and allows the rest, and it feeds an AuthenticationManager whose users are
 * then checked. Entries already in a log are expected to be applied by the time Start returns,
 * since those assertions do not wait. Entries written afterwards arrive later and are awaited
 * through Harness.WaitFor. The tests cover the Security and virtual IP logs, the parser's filters,
 * group changes and a named remote machine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IDA.Common.Enums;
using IDA.Common.Models;
using IDA.EventMonitor;
using IDA.Parser;
using Xunit;

namespace IDA.Tests.Service
{
    public class EventLogMonitorTests
    {
        private readonly Harness harness = new Harness();

        private static LogParser Parser(bool tsvip = false) =>
            new LogParser(tsvip, new List<FilteredIp> { new FilteredIp("10.99.0.0/16", ActionState.Deny), new FilteredIp("10.98.0.1-10.98.0.9", ActionState.Deny) }, ActionState.Allow);

        [Fact]
        public void Logons_AlreadyInTheLogAndWrittenLater_SignUsersOn()
        {
            var manager = Harness.NewManager();
            harness.Write(Harness.Security, Harness.Logon("alice", 1201, "10.0.0.5"));
            // bob's logon from two hours back is expected not to sign him in at start, unlike
            // alice's current one.
            harness.Write(Harness.Security, Harness.Logon("bob", 1202, "10.0.0.6", time: DateTime.UtcNow.AddHours(-2)));
            using (var monitor = new EventLogMonitor(Parser(), manager))
            {
                monitor.Start();
                Assert.Equal(new[] { "alice@corp.example 10.0.0.5 Domain Users,Staff,Sales" }, Harness.Users(manager));

                // A later event id 4768 with port 0 does sign bob in.
                harness.Write(Harness.Security, Harness.Logon("bob", 1202, "10.0.0.6", id: 4768, port: "0"));
                Assert.True(Harness.WaitFor(() => Harness.Users(manager).Count() == 2));
            }
        }

        [Fact]
        public void VirtualIpReleaseEvent_SignsTheUserOff()
        {
            harness.MakeSourceExist("Microsoft-Windows-TerminalServices-TSAppSrv-TSVIP");
            var manager = Harness.NewManager();
            using (var monitor = new EventLogMonitor(Parser(tsvip: true), manager))
            {
                monitor.Start();
                harness.Write(Harness.Tsvip, Harness.VirtualIp(103, "alice", "10.0.0.7"));
                Assert.True(Harness.WaitFor(() => manager.GetLoginUsers().Any(u => u.Account.SID == Harness.Sid(1201))));

                harness.Write(Harness.Tsvip, Harness.VirtualIp(104, "alice", "10.0.0.7"));
                Assert.True(Harness.WaitFor(() => !manager.GetLoginUsers().Any()));
            }
        }

        [Fact]
        public void ParserRules_IgnoreLoopbackIPv6FilteredMachineAnonymousRdpAndBadPortLogons()
        {
            var manager = Harness.NewManager();
            // Every entry but the last is expected to be ignored: loopback, IPv6 link-local, both
            // denied filters, a machine account, the anonymous logon, logon type 10, and ports 0
            // and -.
            harness.Write(Harness.Security, Harness.Logon("alice", 1201, "127.0.0.1"));
            harness.Write(Harness.Security, Harness.Logon("alice", 1201, "fe80::1"));
            harness.Write(Harness.Security, Harness.Logon("alice", 1201, "10.99.3.4"));
            harness.Write(Harness.Security, Harness.Logon("alice", 1201, "10.98.0.5"));
            harness.Write(Harness.Security, Harness.Logon("PC01$", 1301, "10.0.1.2"));
            harness.Write(Harness.Security, Harness.Logon("ANONYMOUS LOGON", 0, "10.0.1.3", sid: "S-1-5-7", domain: "NT AUTHORITY"));
            harness.Write(Harness.Security, Harness.Logon("alice", 1201, "10.0.1.4", logonType: "10"));
            harness.Write(Harness.Security, Harness.Logon("alice", 1201, "10.0.1.5", port: "0"));
            harness.Write(Harness.Security, Harness.Logon("alice", 1201, "10.0.1.6", port: "-"));
            // This entry is kept even though port 0 was refused for alice above, because here the
            // logon type is 2. The IPv4-mapped address is listed as plain 10.0.1.8.
            harness.Write(Harness.Security, Harness.Logon("bob", 1202, "::ffff:10.0.1.8", logonType: "2", port: "0"));
            using (var monitor = new EventLogMonitor(Parser(), manager))
            {
                monitor.Start();
                Assert.Equal(new[] { "bob@corp.example 10.0.1.8 Domain Users,Staff,Engineering" }, Harness.Users(manager));
            }
        }

        [Fact]
        public void GroupChangeEvent_RereadsTheGroupsOfTheSignedInMember()
        {
            var manager = Harness.NewManager();
            harness.Write(Harness.Security, Harness.Logon("alice", 1201, "10.0.0.5"));
            using (var monitor = new EventLogMonitor(Parser(), manager))
            {
                monitor.Start();
                // The groups change before event 4728, so the reread finds Engineering, id 1103,
                // alongside Domain Users.
                harness.SetGroups("alice", 513, 1103);
                harness.Write(Harness.Security, Harness.GroupChange(4728, 1201, "Engineering", 1103));
                Assert.True(Harness.WaitFor(() => Harness.Users(manager).SequenceEqual(new[] { "alice@corp.example 10.0.0.5 Domain Users,Engineering" })));
            }
        }

        [Fact]
        public void RemoteMonitor_RetriesAnAbsentMachineUntilItsLogsAppear()
        {
            var manager = Harness.NewManager();
            using (var monitor = new EventLogMonitor(Parser(), manager, "dc02"))
            {
                monitor.Start();
                // The entry is written to dc02 after the start, so the first check finds nothing.
                // The user appears only once the monitor tries the machine again.
                harness.Write(Harness.Security, Harness.Logon("alice", 1201, "10.0.0.5"), "dc02");
                Assert.Empty(manager.GetLoginUsers());
                Assert.True(Harness.WaitFor(() => manager.GetLoginUsers().Any()));
            }

            // A machine without the virtual IP log still has its Security log replayed.
            manager = Harness.NewManager();
            harness.Write(Harness.Security, Harness.Logon("bob", 1202, "10.0.0.6"), "dc03");
            using (var monitor = new EventLogMonitor(Parser(tsvip: true), manager, "dc03"))
            {
                monitor.Start();
                Assert.Equal(new[] { "bob@corp.example 10.0.0.6 Domain Users,Staff,Engineering" }, Harness.Users(manager));
            }
        }
    }
}
