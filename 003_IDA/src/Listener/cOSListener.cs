/*
 * Runs a TCP server on one address and port. A background thread accepts connections and gives
 * each client its own thread. A client is added to m_clients only after it passes the
 * allowed-network check, Negotiate and Authenticate. It then loops reading encrypted "SEQ <n>
 * <state>" commands, whose numbers must rise by exactly one per client. NotifyClients pushes
 * NOTIFY LOGIN or LOGOUT lines to all authenticated clients, and each line gets the next value of
 * the listener's own sequence counter. getlist and echo replies report that same counter. The
 * counter is guarded by a lock shared across all listener instances.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using IDA.Database;
using IDA.Exceptions;
using IDA.Message;
using IDA.Utils;

namespace IDA.Listener
{

    public class cOSListener
    {
        /// <summary>
        /// NotifyClients sends both granted actions as LOGIN and TicketLogout as LOGOUT.
        /// </summary>
        public enum NotifyAction
        {
            TicketGranted,
            TicketGrantedRenew,
            TicketLogout
        };

        private TcpListener m_tcpListener;
        private Thread m_listenThread;
        private IPAddress m_ip;
        private int m_port;

        /// <summary>
        /// Holds only clients that finished authentication. Its add and remove events only log to
        /// the console.
        /// </summary>
        private cOSClientList m_clients = new cOSClientList();
        /// <summary>
        /// Because this lock is static, one lock serializes sequence updates for every listener
        /// instance, while each instance keeps its own counter.
        /// </summary>
        private static object seqLock = new object();
        /// <summary>
        /// Start resets it to 0, and each NOTIFY line sent increments it. getlist and echo replies
        /// report its current value without changing it.
        /// </summary>
        private uint m_stateSequence;
        private bool m_verboseOutput;

        private List<IPNetwork> m_allowedNetworks;

        /// <summary>
        /// The constructor replaces this value with its initKey argument. The result is handed to
        /// every accepted cOSClient.
        /// </summary>
        private byte[] m_initKey = new byte[]{0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                                                 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                                                 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                                                 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00};


        /// <summary>
        /// The allowedNetworks list is kept by reference, not copied.
        /// </summary>
        public cOSListener(IPAddress ip, int port, byte[] initKey, List<IPNetwork> allowedNetworks)
        {
            m_ip = ip;
            m_port = port;
            m_initKey = initKey;
            m_allowedNetworks = allowedNetworks;
            m_clients.ClientAdded += OnClientAdded;
            m_clients.ClientRemoved += OnClientRemoved;
        }

        /// <summary>
        /// Binds to IPAddress.Any on port 9999 with a built-in key.
        /// </summary>
        public cOSListener(List<IPNetwork> allowedNetworks)
            : this(IPAddress.Any, 9999, new byte[]{0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                                                 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                                                 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                                                 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00}, allowedNetworks)
        {
        }

        public void Init(bool verbose)
        {
            this.m_verboseOutput = verbose;
        }

        /// <summary>
        /// The socket only starts listening on the new thread, so bind failures are logged there
        /// and end that thread instead of being thrown here. Errors in creating the listener or
        /// thread are logged and rethrown.
        /// </summary>
        public void Start()
        {
            ConsoleHelper.InfoLine("Starting cOS Core Listener");
            m_stateSequence = 0;
            try
            {
                m_tcpListener = new TcpListener(m_ip, m_port);
                m_listenThread = new Thread(this.ListenForClients);
                m_listenThread.Start();
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(IDA.Instance.EventLogSource, ex.ToString(), EventLogEntryType.Error);
                throw;
            }
        }

        /// <summary>
        /// Stopping the TcpListener makes the blocked AcceptTcpClient throw a SocketException,
        /// which ends the listen thread.
        /// </summary>
        public void Stop()
        {
            m_clients.RemoveAll();

            if (m_tcpListener != null)
            {
                m_tcpListener.Stop();
            }
        }

        /// <summary>
        /// Every argument is checked before anything is sent. A null or empty username, a null ip,
        /// or null or empty groups throws.
        /// </summary>
        public void NotifyClients(string username, IPAddress ip, IList<string> groups, int timeout, NotifyAction action)
        {
            ConsoleHelper.InfoLine(string.Format("Notify Clients - UserName: {0} IP: {1} ", username, ip.ToString()));

            string seqstr = string.Empty;

            if (username == null)
            {
                Error("Ignoring NotifyClients call: Username cannot be null");
                throw new ArgumentNullException("username");
            }

            if (ip == null)
            {
                Error("Ignoring NotifyClients call: ip cannot be null");
                throw new ArgumentNullException("ip");
            }

            if (groups == null)
            {
                Error("Ignoring NotifyClients call: groups cannot be null");
                throw new ArgumentNullException("groups");
            }

            if (String.IsNullOrEmpty(username))
            {
                Error("Ignoring NotifyClients call: username cannot be empty");
                throw new ArgumentException("username cannot be empty", "username");
            }

            if (groups.Count == 0)
            {
                Error("Ignoring NotifyClients call: groups cannot be empty");
                throw new ArgumentException("groups cannot be empty", "groups");
            }

            // m_clients is locked for the whole send loop.
            lock (m_clients)
            {
                string groupstr = string.Empty;
                string msg;

                foreach (string groupname in groups)
                {
                    groupstr += groupname;
                    groupstr += ",";
                }

                // For example, groups ["a", "b"] give "a,b".
                groupstr = groupstr.TrimEnd(',');

                string notifyAction = (action == NotifyAction.TicketGranted || action == NotifyAction.TicketGrantedRenew) ? "LOGIN" : "LOGOUT";

                msg = "NOTIFY %%SEQNO%% " + notifyAction + " %%USER%% \"" + username + "\" %%GRP%% " + 
                        " IP \"" + ip.ToString() + "\" TMOUT \"" + timeout.ToString() + "\"";

                foreach (cOSClient server in m_clients)
                {
                    MessageHelper helper = new MessageHelper();
                    List<string> s = helper.BuildMessageStrings(msg, groupstr, server.lproto);
                    foreach (string t in s)
                    {
                        // Each string for each client takes a fresh number. Starting from 0, two
                        // clients with one string each receive 1 and 2, so each client sees gaps
                        // when others are connected.
                        lock (cOSListener.seqLock)
                        {
                            this.m_stateSequence++;
                            seqstr = this.m_stateSequence.ToString();
                        }
                        // The number is inserted as SEQNO "<n>" in place of the placeholder.
                        string tosend = t.Replace("%%SEQNO%%", "SEQNO \"" + seqstr + "\"");

                        try
                        {
                            ConsoleHelper.WarnLine("Msg: " + tosend);
                            server.SendEncryptedString(tosend); //send the string
                        }
                        catch (Exception e)
                        {
                            // A failed send is logged as a warning, and sending continues with the
                            // remaining strings and clients.
                            Warning(e.Message);
                        }
                    }

                }
            }
        }

        private void OnClientAdded(object sender, EventArgs e)
        {
            cOSClient client = sender as cOSClient;

            if (client == null) return;

            ConsoleHelper.InfoLine("Client #" + m_clients.Count + " " + client.RemoteEndPoint + " entered the \"main\" phase.");
        }

        private void OnClientRemoved(object sender, EventArgs e)
        {
            cOSClient client = sender as cOSClient;

            if (client == null) return;

            ConsoleHelper.InfoLine("Client " + client.RemoteEndPoint + " disconnected.");
        }

        /// <summary>
        /// Each accepted connection gets its own thread running HandleClientCommunication. The loop
        /// ends only when accepting throws a SocketException.
        /// </summary>
        private void ListenForClients()
        {
            try
            {
                m_tcpListener.Start();
            }
            catch (SocketException e)
            {
                Error(e);
                return;
            }

            while (true)
            {
                TcpClient client;
                try
                {
                    client = m_tcpListener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    return; // Stop() closed the listener
                }

                cOSClient cOSClient = new cOSClient(client, this.m_initKey, m_verboseOutput);

                ConsoleHelper.InfoLine("Client " + cOSClient.RemoteEndPoint + " connected."); ;

                Thread clientThread = new Thread(this.HandleClientCommunication); ;
                clientThread.Start(cOSClient);
            }
        }

        /// <summary>
        /// The handshake runs in a fixed order: address check, then Negotiate, then Authenticate.
        /// Each failure sends a plaintext error and ends the thread through the catch.
        /// </summary>
        private void HandleClientCommunication(object client)
        {
            cOSClient tcpClient = client as cOSClient;

            if (tcpClient == null)
                return;

            try
            {
                Thread.CurrentThread.Name = "Client_" + tcpClient.RemoteEndPoint;

                // A client is refused unless its address falls inside at least one allowed
                // network.
                if (!m_allowedNetworks.Exists(n => IPNetwork.Contains(n, tcpClient.RemoteEndPointAddress)))
                {
                    tcpClient.SendPlaintextString("ERROR: The connection was refused");
                    throw new Exception("Host is not allowed to connect to this server");
                }

                if (!tcpClient.Negotiate())
                {
                    tcpClient.SendPlaintextString("ERROR: Negotiation failed");
                    throw new Exception("Failed to negotiate with client");
                }

                byte[] authMessage = tcpClient.Authenticate();
                if (authMessage == null)
                {
                    tcpClient.SendPlaintextString("ERROR: Authentication failed");
                    throw new Exception("Client failed to authenticate");
                }

                m_clients.Add(tcpClient, authMessage);
            }
            catch (Exception e)
            {
                this.m_clients.Remove(tcpClient);
                Error(e);
                return; //bail out if we got an error from the negotiate / authenticated phases
            }

            // A null read counts as a disconnect. A ParseCommandException is logged and the same
            // connection keeps reading. Cryptographic and all other exceptions leave the loop and
            // remove the client.
            while (true)
            {
                try
                {
                    byte[] message = tcpClient.ReadCommand(); //read the command and return the incoming clients message

                    if (message == null)
                        throw new Exception("Client has disconnected from the server");

                    if (!ParseCommand(tcpClient, message))
                        throw new Exception("Failed to parse command");
                }
                catch (System.Security.Cryptography.CryptographicException e)
                {
                    Error("AES encryption/decryption failed. Details: " + e.Message);
                    break;
                }
                catch (ParseCommandException ex)
                {
                    Error(ex.Message);
                }
                catch (Exception ex)
                {
                    ConsoleHelper.ErrorLine(ex.Message);
                    break; //this catches any other unexpected exception and terminates the thread.
                }
            }
            m_clients.Remove(tcpClient);

        }

        /// <summary>
        /// The message must have at least three space-separated tokens, begin with "seq" in any
        /// case, and carry a nonzero unsigned number that may be quoted. The first number accepted
        /// sets the baseline. After that each number must be exactly one more, and after
        /// UInt32.MaxValue the next must be 1. Unknown states are accepted silently and still
        /// return true.
        /// </summary>
        private bool ParseCommand(cOSClient tcpClient, byte[] receivedMessage)
        {
            //sequence for each cOS client is independent of eachother, i roll mine on the client side.
            //convert the byte array so a simple human readable string
            string command = tcpClient.Decrypt(receivedMessage, false);

            ConsoleHelper.InfoLine("Client " + tcpClient.RemoteEndPoint + " wrote: " + command);

            string[] cmds = command.Split(' ');

            if (cmds.Length < 3)
            {
                throw new ParseCommandException("Expected client message to start with the SEQ keyword\r\nClient wrote:\r\n" + command);
            }

            string keyword = cmds[0].Trim();

            if (keyword.ToLower() != "seq")
            {
                throw new ParseCommandException("Expected client message to start with the SEQ keyword\r\nClient wrote:\r\n" + command);
            }

            uint seqno;

            string seqnostr = cmds[1].Trim(new[] { ' ', '"' });

            if (!uint.TryParse(seqnostr, out seqno))
            {
                throw new ParseCommandException("Invalid Client sequence number: " + seqnostr);
            }

            if (seqno == 0)
            {
                throw new ParseCommandException("Invalid Client sequence number: 0");
            }

            if (tcpClient.ClientSequenceNumber == 0)
            {
                tcpClient.ClientSequenceNumber = seqno;
            }
            else
            {
                if (tcpClient.ClientSequenceNumber == UInt32.MaxValue)
                {
                    tcpClient.ClientSequenceNumber = 1;
                }
                else
                {
                    // The expected number is advanced before it is compared. After a rejected 8
                    // when 7 was expected, the next expected number is 8.
                    tcpClient.ClientSequenceNumber += 1;
                }

                if (tcpClient.ClientSequenceNumber != seqno)
                {
                    throw new ParseCommandException("Invalid Client sequence number: " + seqno + ". Expected: " + tcpClient.ClientSequenceNumber + ".");
                }
            }

            // Trailing NUL characters are removed before matching the state case-insensitively.
            string state = cmds[2].Trim().TrimEnd(new[] { '\0' });

            switch (state.ToLower())
            {
                case "getlist":
                    {
                        // Holding seqLock stops NotifyClients from taking new numbers while the
                        // list is sent, so LIST and LISTEND carry the same counter value.
                        lock (seqLock)
                        {
                            tcpClient.SendEncryptedString("LIST SEQNO \"" + m_stateSequence + "\"");
                            // The login list is copied before it is iterated.
                            foreach (string s in new List<string>(DataPersister.Instance.GetLoginList(tcpClient.lproto)))
                            {
                                tcpClient.SendEncryptedString(s);
                            }   
                            tcpClient.SendEncryptedString("LISTEND SEQNO \"" + m_stateSequence + "\"");
                        }
                        break;
                    }
                case "echo":
                    {
                        lock (seqLock)
                        {
                            tcpClient.SendEncryptedString("ECHOREPLY SEQNO \"" + m_stateSequence + "\"");
                        }
                        break;
                    }
            }

            ConsoleHelper.InfoLine("Client " + tcpClient.RemoteEndPoint + " wrote: " + command);

            return true;
        }

        private void Warning(string message)
        {
            ConsoleHelper.WarnLine("cOS Listener Warning: " + message);
            // This dereferences IDA.Instance, so the service object must have been constructed
            // before any warning is logged.
            EventLog.WriteEntry(IDA.Instance.EventLogSource, message, EventLogEntryType.Warning);
        }

        private void Error(Exception ex)
        {
            Error(ex.Message);
        }

        private void Error(string message)
        {
            ConsoleHelper.ErrorLine("cOS Listener Error: " + message);
            // Writes to the event log under the same source that the service chose.
            EventLog.WriteEntry(IDA.Instance.EventLogSource, message, EventLogEntryType.Error);
        }

    }
}
