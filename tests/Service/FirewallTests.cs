/*
 * Starts the IDA service through the harness and talks to it over TCP with Peer clients on
 * 127.0.0.1. The tests cover admission by network and key, the GETLIST reply, logon and logoff
 * notifications, per-session sequence numbers and how long group lists are sent. Every service and
 * peer a test opens is kept in started and disposed after the test, and then the harness's config
 * file is deleted. Next strips each reply's SEQ prefix and skips keepalives, so assertions see
 * only the message body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FirewallPeer;
using IDA.Common.Helper;
using Xunit;

namespace IDA.Tests.Service
{
    public class FirewallTests : IDisposable
    {
        private readonly Harness harness = new Harness();
        private readonly List<IDisposable> started = new List<IDisposable>();

        public void Dispose()
        {
            started.ForEach(x => x.Dispose());
            File.Delete(harness.ConfigFile);
        }

        /// <summary>
        /// global:: is needed because inside IDA.Tests the name IDA refers to the namespace, not
        /// the class.
        /// </summary>
        private global::IDA.IDA Start(out int port, string allowedIP = "127.0.0.1", bool withKey = true)
        {
            var service = harness.StartService(out port, allowedIP, withKey);
            started.Add(service);
            return service;
        }

        private Peer Connect(int port, string key = Harness.SharedKey, char proto = '2')
        {
            // The service binds its listener on a thread of its own, a moment after the start.
            Peer peer = null;
            Assert.True(Harness.WaitFor(() =>
            {
                // Only a refused connection is retried, and any other exception leaves the lambda.
                try { peer = new Peer("127.0.0.1", port, ConfigurationHelper.GetEncryptionKey(key), proto); }
                catch (System.Net.Sockets.SocketException) { }
                return peer != null;
            }));
            started.Add(peer);
            return peer;
        }

        /// <summary>
        /// The next line without its SEQ "n" prefix, skipping keepalives.
        /// </summary>
        private static string Next(Peer peer)
        {
            var line = peer.Receive();
            while (line != null && line.EndsWith("IDA_PING_ECHO"))
                line = peer.Receive();
            // The line is cut after its second space. For SEQ "7" ECHOREPLY SEQNO "0", the spaces
            // sit at 3 and 7, which leaves ECHOREPLY SEQNO "0". A null from Receive stays null.
            return line?.Substring(line.IndexOf(' ', line.IndexOf(' ') + 1) + 1);
        }

        private static List<string> List(Peer peer)
        {
            peer.Send("GETLIST");
            var lines = new List<string> { Next(peer) };
            while (!lines.Last().StartsWith("LISTEND"))
                lines.Add(Next(peer));
            return lines;
        }

        [Fact]
        public void AdmittedPeer_GetsTheListOfSignedInUsers()
        {
            harness.Write(Harness.Security, Harness.Logon("alice", 1201, "10.0.0.5"));
            Start(out var port);
            var peer = Connect(port);

            // Admit gives null on success and the error text otherwise.
            Assert.Null(peer.Admit());
            var list = List(peer);
            Assert.Equal(3, list.Count);
            Assert.Equal("LIST SEQNO \"0\"", list[0]);
            Assert.StartsWith("USER \"alice@corp.example\" GRP \"Domain Users,Staff,Sales\" IP \"10.0.0.5\" TMOUT \"", list[1]);
            // Splitting on quotes puts the timeout at index 7, after USER, name, GRP, groups, IP,
            // address and TMOUT.
            Assert.InRange(int.Parse(list[1].Split('"')[7]), 3590, 3600);
            Assert.Equal("LISTEND SEQNO \"0\"", list[2]);
        }

        [Fact]
        public void EveryPeer_IsToldOfLogonsAndLogoffsWithItsOwnSequence_UntilTheServiceStops()
        {
            var service = Start(out var port);
            var first = Connect(port);
            var second = Connect(port);
            Assert.Null(first.Admit());
            List(first);
            harness.Write(Harness.Security, Harness.Logon("bob", 1202, "10.0.0.6"));
            Assert.StartsWith("NOTIFY SEQNO \"1\" LOGIN USER \"bob@corp.example\" GRP \"Domain Users,Staff,Engineering\"  IP \"10.0.0.6\" TMOUT \"3", Next(first));

            Assert.Null(second.Admit());
            List(second);
            // alice takes bob's address, so each peer is told of bob's logout and then alice's
            // login. The first peer sees these at 2 and 3, and the second, admitted later, at 1
            // and 2.
            harness.Write(Harness.Security, Harness.Logon("alice", 1201, "10.0.0.6"));
            foreach (var (peer, sequence) in new[] { (first, 2), (second, 1) })
            {
                Assert.StartsWith($"NOTIFY SEQNO \"{sequence}\" LOGOUT USER \"bob@corp.example\"", Next(peer));
                Assert.StartsWith($"NOTIFY SEQNO \"{sequence + 1}\" LOGIN USER \"alice@corp.example\"", Next(peer));
            }

            service.Stop();
            Assert.Null(Next(first));
            Assert.Null(Next(second));
        }

        [Fact]
        public void Admission_RefusesOtherNetworksAndWrongKeys_AndKeepsServingOthers()
        {
            Start(out var port, allowedIP: "10.0.0.0/8");
            Assert.Equal("ERROR: The connection was refused", Connect(port).Admit());

            Start(out port);
            // Sixty-four hex digits make a 32-byte key that differs from the configured one. The
            // refused peer is then disconnected, while a second peer on the same service is
            // admitted.
            var wrongKey = Connect(port, new string('1', 64));
            Assert.StartsWith("ERROR", wrongKey.Admit());
            Assert.Null(wrongKey.Receive());
            Assert.Null(Connect(port).Admit());

            // Without a configured key there is no key a peer could know, the all-zero one included.
            Start(out port, withKey: false);
            Assert.NotNull(Connect(port, new string('0', 64)).Admit());
        }

        [Fact]
        public void Commands_NeedTheNextSequenceNumber_AndAWrongOneIsRefusedWithoutEndingTheSession()
        {
            Start(out var port);
            var peer = Connect(port);
            Assert.Null(peer.Admit());
            // The next line after the three commands below must be an ECHOREPLY, so the refused
            // numbers produce no line of their own and the session stays open.
            peer.SendSequence(40, "ECHO");
            Assert.Equal("ECHOREPLY SEQNO \"0\"", Next(peer));

            peer.SendSequence(45, "ECHO");
            peer.SendSequence(0, "ECHO");
            peer.SendSequence(42, "ECHO");
            Assert.Equal("ECHOREPLY SEQNO \"0\"", Next(peer));
        }

        [Fact]
        public void LongGroupLists_AreSplitForProtocol2_AndCutForProtocol1()
        {
            // Each name is 24 characters long. A hundred of them with commas, plus the three base
            // groups, run to about 2,530 characters, more than the 2048 the lines are held under.
            var groups = Enumerable.Range(1, 100).Select(i => $"Project group number {i:D3}").ToList();
            harness.AddGroups("bob", groups);
            harness.Write(Harness.Security, Harness.Logon("bob", 1202, "10.0.0.6"));
            Start(out var port);

            var current = Connect(port);
            Assert.Null(current.Admit());
            var lines = List(current).Skip(1).Take(2).ToList();
            Assert.StartsWith("USER \"bob@corp.example\" GRP \"Domain Users,Staff,Engineering,Project group number 001,", lines[0]);
            Assert.StartsWith("USERCNT \"bob@corp.example\" GRP \"", lines[1]);
            Assert.All(lines, l => Assert.True(l.Length < 2048 + 20));
            // The group fields of the USER and USERCNT lines together give all 103 groups in
            // order.
            var sent = lines.SelectMany(l => l.Split('"')[3].Split(',')).ToList();
            Assert.Equal(new[] { "Domain Users", "Staff", "Engineering" }.Concat(groups), sent);

            var old = Connect(port, proto: '1');
            Assert.Null(old.Admit());
            var list = List(old);
            Assert.Equal(3, list.Count);
            // Protocol 1 sends one USER line whose groups are cut to a prefix of the full list,
            // between 51 and 102 names.
            var cut = list[1].Split('"')[3].Split(',');
            Assert.True(cut.Length > 50 && cut.Length < 103);
            Assert.Equal(sent.Take(cut.Length), cut);
        }
    }
}
