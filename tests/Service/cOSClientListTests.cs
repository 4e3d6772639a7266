/*
 * Tests cOSClientList and cOSClient over real loopback TCP connections: each test connects a plain
 * TcpClient peer to a TcpListener and wraps the accepted side in a cOSClient, then checks what the
 * peer sees. They cover add and remove events and connection closing, ReadCommand's joining of
 * split lines, argument checks of cOSListener.NotifyClients, and the session key that Add hands to
 * a client.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using IDA.cOS;
using IDA.Enums;
using Xunit;

namespace IDA.Tests.Service
{
    public class cOSClientListTests
    {
        /// <summary>
        /// The peer connects first, so AcceptTcpClient returns that pending connection at once; the
        /// server side is wrapped with a 32-byte key of its own.
        /// </summary>
        private static (cOSClient client, TcpClient peer) Connect(TcpListener listener)
        {
            var peer = new TcpClient();
            peer.Connect((IPEndPoint)listener.LocalEndpoint);
            return (new cOSClient(listener.AcceptTcpClient(), new byte[32]), peer);
        }

        private static bool ClosedByOtherSide(TcpClient peer)
        {
            // Read returns 0 at end of stream when the server side has closed; the timeout makes a
            // still-open connection fail within 5 seconds instead of blocking.
            peer.ReceiveTimeout = 5000;
            return peer.GetStream().Read(new byte[1], 0, 1) == 0;
        }

        [Fact]
        public void AddRemoveAndRemoveAll_RaiseEventsAndCloseConnections()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var list = new cOSClientList();
                var events = new List<string>();
                // The handlers record Count when they run, so "added 1" shows the count is already
                // raised when ClientAdded fires and "removed 0" that it is already lowered.
                list.ClientAdded += (s, e) => events.Add("added " + list.Count);
                list.ClientRemoved += (s, e) => events.Add("removed " + list.Count);

                var (first, firstPeer) = Connect(listener);
                var (second, secondPeer) = Connect(listener);
                var (refused, refusedPeer) = Connect(listener);
                list.Add(first, new byte[32]);
                list.Add(second, new byte[32]);
                Assert.Equal(new[] { first, second }, list);

                // refused was never added: removing it still closes its connection but raises no
                // event.
                list.Remove(refused);
                Assert.True(ClosedByOtherSide(refusedPeer));
                Assert.Equal(new[] { "added 1", "added 2" }, events);

                list.Remove(first);
                Assert.True(ClosedByOtherSide(firstPeer));
                // RemoveAll removes second, raising one more event with the count at 0.
                list.RemoveAll();
                Assert.True(ClosedByOtherSide(secondPeer));
                Assert.Empty(list);
                Assert.Equal(new[] { "added 1", "added 2", "removed 1", "removed 0" }, events);
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void ReadCommand_JoinsACommandSplitAcrossReads()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var (client, peer) = Connect(listener);
                // text.Length serves as the byte count because ASCII gives one byte per character.
                void Write(string text) => peer.GetStream().Write(System.Text.Encoding.ASCII.GetBytes(text), 0, text.Length);
                string Read() => System.Text.Encoding.ASCII.GetString(client.ReadCommand());

                // One write holds a full command and the start of the next; Read returns only
                // "ONE\r\n" and keeps "TW".
                Write("ONE\r\nTW");
                Assert.Equal("ONE\r\n", Read());
                Write("O\r");
                // The buffered "TWO\r" lacks its "\n", so this read must block; it runs on a task
                // and the sleep lets it wait before the rest arrives.
                var second = System.Threading.Tasks.Task.Run(Read);
                System.Threading.Thread.Sleep(300);
                Write("\nTHREE\r\n");
                Assert.Equal("TWO\r\n", second.Result);
                // "THREE\r\n" came in the same write as the end of "TWO" and is returned by the
                // next read.
                Assert.Equal("THREE\r\n", Read());
                client.Close();
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void NotifyClients_RefusesNullOrEmptyArguments()
        {
            // The listener is built but never started; only the argument checks are exercised.
            var listener = new cOSListener(new IPEndPoint(IPAddress.Loopback, 0), Harness.NewManager(), new byte[32], new List<System.Net.IPNetwork>());
            var ip = IPAddress.Parse("10.0.0.5");
            // A null ip or groups raises ArgumentNullException and an empty groups array
            // ArgumentException, each naming the parameter.
            Assert.Equal("ip", Assert.Throws<ArgumentNullException>(() => listener.NotifyClients("bob@corp.example", null, new[] { "Staff" }, 60, NotifyAction.TicketGranted)).ParamName);
            Assert.Equal("groups", Assert.Throws<ArgumentNullException>(() => listener.NotifyClients("bob@corp.example", ip, null, 60, NotifyAction.TicketGranted)).ParamName);
            Assert.Equal("groups", Assert.Throws<ArgumentException>(() => listener.NotifyClients("bob@corp.example", ip, new string[0], 60, NotifyAction.TicketGranted)).ParamName);
        }

        [Fact]
        public void Add_HandsTheSessionKeyToThePeer()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var (client, _) = Connect(listener);
                var (reader, _) = Connect(listener);
                var sessionKey = new byte[32];
                sessionKey[0] = 7;
                var list = new cOSClientList();
                list.Add(client, sessionKey);

                // Before Add gives reader the session key, its decryption of client's text does
                // not give "hello"; afterwards it does. Trailing NUL characters are trimmed from
                // the decrypted text.
                var encrypted = client.Encrypt("hello", true);
                Assert.NotEqual("hello", reader.Decrypt(encrypted, false).TrimEnd('\0'));
                list.Add(reader, sessionKey);
                Assert.Equal("hello", reader.Decrypt(encrypted, false).TrimEnd('\0'));
                // Closes both connections.
                list.RemoveAll();
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
