/*
 * Accepts TCP connections on a background thread, hands each one to the thread pool, and admits a
 * peer only after its address falls in an allowed network and its Negotiate and Authenticate steps
 * succeed; it then joins the shared m_clients set under its shared key. Admitted peers send
 * SEQ-numbered GETLIST or ECHO commands, whose sequence numbers are checked before encrypted
 * replies go out. NotifyClients builds a LOGIN or LOGOUT template and queues a send to every
 * admitted peer, stamping each part with that peer's next state sequence number. Both paths use
 * BuildMessageForCOS to split group lists that would push a line past nMaxLength. m_clients is
 * locked for every add, remove and enumeration, and m_stopping lets the accept and read loops tell
 * a shutdown from a fault.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using IDA.Common;
using IDA.Enums;
using IDA.Extensions;
using NLog;
using IDA.Authentication;
using AuthenticationManager = IDA.Authentication.AuthenticationManager;

namespace IDA.cOS
{
    /// <summary>
    /// Provide the functionality to notify cOS Core of IDA status via the NOTIFY command.
    /// </summary>
    public class cOSListener
    {
        private static Logger AnotarLogger = LogManager.GetLogger("IDA.cOS.cOSListener");

        /// <summary>
        /// Created in Start but only bound and started on the listener thread inside
        /// ListenForClients; Stop calls its Stop to unblock AcceptTcpClient.
        /// </summary>
        private TcpListener m_tcpListener;
        private Thread m_listenThread;
        private IPEndPoint ipEndPoint;
        private AuthenticationManager authenticationManager;
        /// <summary>
        /// Peers that passed admission; only members receive NotifyClients messages. Every Add,
        /// Remove and enumeration in this class takes a lock on this object.
        /// </summary>
        cOSClientList m_clients = new cOSClientList();
        /// <summary>
        /// Handed unchanged to the cOSClient constructor for every accepted connection.
        /// </summary>
        byte[] m_initKey = new byte[32];
        /// <summary>
        /// A connecting address must fall in at least one of these networks; with an empty list
        /// every connection is refused.
        /// </summary>
        List<IPNetwork> m_allowedNetworks;
        /// <summary>
        /// Set by Stop before the listener is shut down, so the accept loop and the read loops can
        /// treat the resulting socket and I/O exceptions as a shutdown rather than a fault.
        /// </summary>
        bool m_stopping = false;
        /// <summary>
        /// Budget, in characters, that BuildMessageForCOS measures a message template plus its
        /// group list against.
        /// </summary>
        const Int32 nMaxLength = 2048;

        public cOSListener(System.Net.IPEndPoint ipEndPoint, AuthenticationManager authenticationManager, byte[] initKey, List<IPNetwork> allowedNetworks)
        {
            AnotarLogger.Info("Method: 'Void .ctor(IPEndPoint, AuthenticationManager, Byte[], List<IPNetwork>)'. Listening on {0}. Allowed networks: {1}", ipEndPoint, string.Join(", ", allowedNetworks));
            this.ipEndPoint = ipEndPoint;
            m_initKey = initKey;
            m_allowedNetworks = allowedNetworks;
            this.authenticationManager = authenticationManager;
            // Both handlers only log; they change no state.
            m_clients.ClientAdded += OnClientAdded;
            m_clients.ClientRemoved += OnClientRemoved;
        }

        /// <summary>
        /// Start the cOS listener, this is the socket that cOS Core connects to.
        /// </summary>
        public void Start()
        {
            AnotarLogger.Info("Method: 'Void Start()'. Starting cOS Core listener");

            try
            {
                // Binding happens later in ListenForClients on the new thread, so this try only
                // covers creating the listener and the thread; a bind failure surfaces there, not
                // here.
                m_tcpListener = new TcpListener(ipEndPoint);
                m_listenThread = new Thread(ListenForClients);
                m_listenThread.Name = "Listener_thread";
                m_listenThread.Start();
            }
            catch (Exception e)
            {
                AnotarLogger.ErrorException("Method: 'Void Start()'. Error occured while starting cOS Core listener.", e);
            }
        }

        /// <summary>
        /// Stop the cOS listener. This will also stop all currently running threads that 
        /// have been created as a response to a new client connecting.
        /// </summary>
        public void Stop()
        {
            AnotarLogger.Debug("Method: 'Void Stop()'. Stopping cOS Core listener");
            // The flag is set before the listener is stopped so that the SocketException this
            // causes in AcceptTcpClient is read as a shutdown and ends the accept loop.
            m_stopping = true;
            m_clients.RemoveAll();
            if (m_tcpListener != null)
                m_tcpListener.Stop();
        }

        /// <summary>
        /// Notify all currently connected cOS Core clients that a user has either logged in or logged out.
        /// </summary>
        /// <param name="username">The unique username</param>
        /// <param name="ip">The remote IP-address the user is attempting to logon on</param>
        /// <param name="groups">All the groups of which the user is a member</param>
        /// <param name="timeout">The amount of seconds until the user must re-authenticate</param>
        /// <param name="action">Weither the action is "login / logout"</param>
        public void NotifyClients(String username, IPAddress ip, IEnumerable<String> groups, double timeout, NotifyAction action)
        {
            AnotarLogger.Debug("Method: 'Void NotifyClients(String, IPAddress, IEnumerable<String>, Double, NotifyAction)'. Notify Clients - UserName: {0} IP: {1} Groups: {2} Action: {3}", username, ip?.ToString(), groups == null ? null : string.Join(", ", groups), action);

            // Null checks come first so each null argument gets its own ArgumentNullException;
            // every failure is logged and then thrown, so the caller sees the exception.
            if (username == null)
            {
                AnotarLogger.Error("Method: 'Void NotifyClients(String, IPAddress, IEnumerable<String>, Double, NotifyAction)'. Ignoring NotifyClients call: Username cannot be null");
                throw new ArgumentNullException("username");
            }
            if (ip == null)
            {
                AnotarLogger.Error("Method: 'Void NotifyClients(String, IPAddress, IEnumerable<String>, Double, NotifyAction)'. Ignoring NotifyClients call: ip cannot be null");
                throw new ArgumentNullException("ip");
            }
            if (groups == null)
            {
                AnotarLogger.Error("Method: 'Void NotifyClients(String, IPAddress, IEnumerable<String>, Double, NotifyAction)'. Ignoring NotifyClients call: groups cannot be null");
                throw new ArgumentNullException("groups");
            }
            if (String.IsNullOrEmpty(username))
            {
                AnotarLogger.Error("Method: 'Void NotifyClients(String, IPAddress, IEnumerable<String>, Double, NotifyAction)'. Ignoring NotifyClients call: username cannot be empty");
                throw new ArgumentException("username cannot be empty", "username");
            }
            if (!groups.Any())
            {
                AnotarLogger.Error("Method: 'Void NotifyClients(String, IPAddress, IEnumerable<String>, Double, NotifyAction)'. Ignoring NotifyClients call: groups cannot be empty");
                throw new ArgumentException("groups cannot be empty", "groups");
            }

            // The lock keeps m_clients from changing while the loop below queues work for each
            // member; the sends themselves happen inside the queued delegates.
            lock (m_clients)
            {
                String groupList = String.Empty;
                // Joins the group names with commas: for groups a and b the text becomes a,b, and
                // the TrimEnd below leaves a,b. An empty sequence yields an empty list.
                foreach (String group in groups)
                {
                    groupList += group;
                    groupList += ',';
                }
                groupList = groupList.TrimEnd(',');

                String actionText;
                // Only TicketGranted and TicketGrantedRenew map to LOGIN; every other NotifyAction
                // value is sent as LOGOUT.
                switch (action)
                {
                    case NotifyAction.TicketGranted:
                    case NotifyAction.TicketGrantedRenew:
                        actionText = "LOGIN";
                        break;

                    default:
                        actionText = "LOGOUT";
                        break;
                }

                // Template with three placeholders: %%USER%% and %%GRP%% are filled per part by
                // UpdateMessage, while %%SEQNO%% is filled per peer inside the queued delegate
                // because each peer keeps its own state sequence.
                String strRawMessage = "NOTIFY %%SEQNO%% " + actionText + " %%USER%% \"" + username + "\" %%GRP%% ";
                strRawMessage += " IP \"" + ip.ToString() + "\" TMOUT \"" + timeout.ToString() + "\"";

                foreach (cOSClient clientCopy in m_clients)    // notify each
                {
                    clientCopy.QueueSendOperation(() =>
                    {
                        // Built per peer because the split rules depend on that peer's lproto;
                        // with lproto 49 the groups may be cut to fit one line instead of being
                        // split.
                        List<string> messageList = BuildMessageForCOS(strRawMessage, groupList, clientCopy.lproto);

                        foreach (var item in messageList)
                        {
                            // Each part consumes the next number, so a user whose groups were
                            // split over three lines takes three consecutive SEQNO values on that
                            // peer, and the USER part carries the lowest.
                            clientCopy.StateSequenceNumber++;
                            String state = clientCopy.StateSequenceNumber.ToString();
                            string message = item.Replace("%%SEQNO%%", "SEQNO \"" + state + "\"");

                            // A send failure is only logged; the remaining parts for this peer are
                            // still attempted, and the exception never reaches the caller of
                            // NotifyClients.
                            try
                            {
                                clientCopy.SendEncryptedString(message);
                            }
                            catch (Exception ex)
                            {
                                AnotarLogger.WarnException("Method: 'Void NotifyClients(String, IPAddress, IEnumerable<String>, Double, NotifyAction)'. " + ex.Message, ex);
                            }
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Raised by m_clients with the peer as sender; any other sender is ignored.
        /// </summary>
        private void OnClientAdded(object sender, EventArgs e)
        {
            var client = sender as cOSClient;
            if (client == null)
                return;

            AnotarLogger.Debug("Method: 'Void OnClientAdded(Object, EventArgs)'. Client #{0} {1} entered the \"main\" phase", m_clients.Count.ToString(), client.RemoteEndPoint);
        }

        private void OnClientRemoved(object sender, EventArgs e)
        {
            // Fallback text used when the peer's RemoteEndPoint is the empty string.
            String strRemoteEP = "<unknown>";

            var client = sender as cOSClient;
            if (client == null)
                return;

            if (client.RemoteEndPoint != String.Empty)
            {
                strRemoteEP = client.RemoteEndPoint;
            }

            AnotarLogger.Info("Method: 'Void OnClientRemoved(Object, EventArgs)'. Client {0} disconnected", strRemoteEP);
        }

        private void ListenForClients()
        {
            // Binding happens here on the listener thread; a failure, such as a port already in
            // use, is logged and ends the thread, since nothing else would catch it.
            try
            {
                m_tcpListener.Start();
            }
            catch (SocketException e)
            {
                AnotarLogger.ErrorException("Method: 'Void ListenForClients()'. Failed to listen on " + ipEndPoint, e);
                return;
            }

            while (true)
            {
                try
                {
                    //blocks until a client has connected to the server
                    TcpClient tcpClient = m_tcpListener.AcceptTcpClient();
                    // Each accepted connection gets its own cOSClient with m_initKey before any
                    // admission check. It is then handed to the thread pool so the loop can return
                    // to AcceptTcpClient at once.
                    var client = new cOSClient(tcpClient, m_initKey);
                    AnotarLogger.Info("Method: 'Void ListenForClients()'. Client {0} connected", client.RemoteEndPoint);
                    // The delegate is async, so QueueUserWorkItem cannot observe its exceptions;
                    // the try inside catches anything HandleClientCommunication throws, logs it
                    // with the remote address and closes the connection.
                    ThreadPool.QueueUserWorkItem(async (state) =>
                    {
                        string ip = null;
                        try
                        {
                            // Captured before the handler runs so the error log below still has
                            // the address.
                            ip = tcpClient.Client?.RemoteEndPoint.ToString();
                            await HandleClientCommunication(client).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            AnotarLogger.ErrorException("Method: 'Void ListenForClients()'. Unhandled exception while communicating with client: " + ip, ex);
                            client.Close();
                        }
                    });
                }
                catch (SocketException e)
                {
                    // Stop makes AcceptTcpClient throw; with m_stopping set this ends the thread,
                    // otherwise the error is logged and accepting continues.
                    if (m_stopping)
                    {
                        AnotarLogger.TraceException("Method: 'Void ListenForClients()'. Shutting down, m_stopping set to true", e);
                        return;
                    }

                    AnotarLogger.WarnException("Method: 'Void ListenForClients()'. Socket exception occured while trying to establish communication with client.", e);
                }
            }
        }

        private async Task HandleClientCommunication(cOSClient client)
        {
            // Admission runs in this order: network check, Negotiate, Authenticate, then joining
            // m_clients. Each failure sends a plaintext ERROR line, since no shared key is in use
            // at these points, and the catch below removes and logs the peer.
            try
            {
                if (!m_allowedNetworks.Exists(n => IPNetwork.Contains(n, client.RemoteEndPointAddress)))
                {
                    client.SendPlaintextString("ERROR: The connection was refused");
                    throw new Exception("Host is not allowed to connect to this server");
                }

                // Negotiate and Authenticate are blocking calls, so they run on pool threads
                // through Task.Run.
                if (!await Task.Run(() => client.Negotiate()).ConfigureAwait(false))
                {
                    client.SendPlaintextString("ERROR: Negotiation failed");
                    throw new Exception("Failed to negotiate with client");
                }

                // A null key means authentication failed; a non-null key is stored with the peer
                // when it joins m_clients.
                var sharedKey = await Task.Run(() => client.Authenticate()).ConfigureAwait(false);
                if (sharedKey == null)
                {
                    client.SendPlaintextString("ERROR: Authentication failed");
                    throw new Exception("Client failed to authenticate");
                }

                lock (m_clients)
                {
                    // Only from here on does the peer receive NotifyClients messages.
                    m_clients.Add(client, sharedKey);
                }
            }
            catch (Exception e)
            {
                lock (m_clients)
                {
                    // Reached for failures both before and after the peer joined, so Remove is
                    // also called for peers that were never added.
                    m_clients.Remove(client);
                }

                AnotarLogger.ErrorException("Method: 'Task HandleClientCommunication(cOSClient)'. Unhandled exception thrown while handling incoming connection", e);
                return;
            }

            try
            {
                // Reads and handles one command per pass. A ParseCommandException is logged and the
                // loop continues, while a disconnect, an I/O error, a failed decryption or any other
                // exception ends it.
                for (;;)
                {
                    byte[] receivedMessage;
                    try
                    {
                        receivedMessage = client.ReadCommand();
                        // A null result is treated as the peer disconnecting; the thrown exception
                        // lands in the general handler and ends the loop.
                        if (receivedMessage == null)
                            throw new Exception($"Client {client.RemoteEndPoint} has disconnected from the server");

                        bool parseCommand = await ParseCommand(client, receivedMessage).ConfigureAwait(false);
                        if (!parseCommand)
                            throw new Exception("Failed to parse command");
                    }
                    catch (System.IO.IOException e)
                    {
                        if (m_stopping)
                        {
                            AnotarLogger.TraceException("Method: 'Task HandleClientCommunication(cOSClient)'. Shutting down, m_stopping set to true", e);
                            break;
                        }

                        AnotarLogger.WarnException("Method: 'Task HandleClientCommunication(cOSClient)'. I/O error when reading/handling commands.", e);
                        break;
                    }
                    catch (System.Security.Cryptography.CryptographicException e)
                    {
                        AnotarLogger.ErrorException("Method: 'Task HandleClientCommunication(cOSClient)'. AES encryption/decryption failed.", e);
                        break;
                    }
                    catch (ParseCommandException e)
                    {
                        AnotarLogger.ErrorException("Method: 'Task HandleClientCommunication(cOSClient)'. Parsing of command failed.", e);
                    }
                    catch (Exception e)
                    {
                        AnotarLogger.WarnException("Method: 'Task HandleClientCommunication(cOSClient)'. Error when reading/handling commands.", e);
                        break;
                    }
                }
            }
            finally
            {
                // Runs on every exit from the read loop, so a peer that stops talking also stops
                // receiving notifications.
                lock (m_clients)
                {
                    m_clients.Remove(client);
                }
            }
        }

        /// <summary>
        /// Decrypts one command, checks it has the form SEQ number command, verifies the sequence
        /// number and answers GETLIST or ECHO. Returns true for any well-formed command, including
        /// unknown command words, which get no reply; malformed input throws ParseCommandException.
        /// </summary>
        private async Task<Boolean> ParseCommand(cOSClient client, byte[] receivedMessage)
        {
            String strMessage = client.Decrypt(receivedMessage, false);
            AnotarLogger.Trace("Method: 'Task<Boolean> ParseCommand(cOSClient, Byte[])'. Client {0} wrote: {1}", client.RemoteEndPoint, strMessage);

            // Splits on single spaces, so SEQ "7" ECHO yields three fields, and the quotes around
            // 7 are trimmed below.
            String[] strParsed = strMessage.Split(' ');
            // Check if the first field is SEQ
            if (strParsed.Length < 3)
                throw new ParseCommandException("Expected client message to start with the SEQ keyword\r\nClient wrote:\r\n" + strMessage);
            String strSEQ = strParsed[0].Trim();
            if (strSEQ.ToLower() != "seq")
                throw new ParseCommandException("Expected client message to start with the SEQ keyword\r\nClient wrote:\r\n" + strMessage);
            String strClientSeqNum = strParsed[1].Trim(' ', '\"');
            UInt32 ClientSeqNum;
            if (!UInt32.TryParse(strClientSeqNum, out ClientSeqNum))
                throw new ParseCommandException("Invalid Client sequence number: " + strClientSeqNum);
            // Zero is never accepted. The first valid number becomes the start; after that each
            // command must carry the previous number plus one, wrapping from UInt32.MaxValue to 1.
            // For example, a first command with 5 sets the counter to 5 and the next must carry 6.
            // The counter is advanced before the comparison, so if 8 arrives instead, the error
            // says Expected: 6 and the next command must carry 7.
            if (ClientSeqNum == 0)
                throw new ParseCommandException("Invalid Client sequence number: 0");
            else // check if this is the first Client message
                if (client.ClientSequenceNumber == 0)
                    client.ClientSequenceNumber = ClientSeqNum;
                else
                {
                    if (client.ClientSequenceNumber == UInt32.MaxValue)
                        client.ClientSequenceNumber = 1;
                    else
                        client.ClientSequenceNumber++;
                    if (client.ClientSequenceNumber != ClientSeqNum)
                        throw new ParseCommandException("Invalid Client sequence number: " + ClientSeqNum.ToString() + ". Expected: " + client.ClientSequenceNumber.ToString() + ".");
                }

            String strCommand = strParsed[2].Trim();
            // Trailing NUL characters are dropped so the command word still matches when the
            // decrypted text ends in them.
            strCommand = strCommand.TrimEnd('\0');

            switch (strCommand.ToLower())
            {
                case "getlist":
                    // The LIST header, the user lines and LISTEND are all sent while the handle
                    // from WaitForSequentialAccessAsync is held. LIST and LISTEND carry the
                    // current StateSequenceNumber without advancing it, unlike NotifyClients
                    // messages.
                    using (await client.WaitForSequentialAccessAsync().ConfigureAwait(false))
                    {
                        client.SendEncryptedString("LIST SEQNO \"" + client.StateSequenceNumber.ToString() + "\"");
                        // send all messages that client needs to get up to speed
                        IEnumerable<String> strLoggedInUsersList = BuildListOfMessageForCOS(client.lproto) ?? new List<string>();
                        foreach (String itemString in strLoggedInUsersList)
                        {
                            client.SendEncryptedString(itemString);
                        }

                        client.SendEncryptedString("LISTEND SEQNO \"" + client.StateSequenceNumber.ToString() + "\"");
                    }

                    client.ListHasBeenSent(); //temporal coupling - must be called after list has been sent
                    break;

                case "echo":
                    using (await client.WaitForSequentialAccessAsync().ConfigureAwait(false))
                    {
                        client.SendEncryptedString("ECHOREPLY SEQNO \"" + client.StateSequenceNumber.ToString() + "\"");
                    }
                    break;
            }

            AnotarLogger.Trace("Method: 'Task<Boolean> ParseCommand(cOSClient, Byte[])'. Client {0} wrote: {1}", client.RemoteEndPoint, strMessage);
            return true;
        }

        /// <summary>
        /// Builds the GETLIST body from the authentication manager's logged-in users, one or more
        /// lines per user depending on the length of the group list and on lproto.
        /// </summary>
        private IEnumerable<string> BuildListOfMessageForCOS(int lproto)
        {
            const string messageUser = "%%USER%% \"{0}\" %%GRP%% IP \"{1}\" TMOUT \"{2}\"";
            List<string> coreLoggedInUsers = new List<string>();
            String strGrpList;
            String strUser;

            // A user whose entry cannot be formatted is logged and left out; the rest of the list
            // is still built.
            foreach (UserLoginInfo user in authenticationManager.GetLoginUsers())
            {
                try
                {
                    strGrpList = String.Join(",", user.Groups.Select(y => y.Name).ToList());
                    // Remaining time goes out in whole seconds; Convert.ToInt32 rounds to the
                    // nearest integer with ties to even, so 29.5 becomes 30 and 30.5 also becomes
                    // 30.
                    strUser = String.Format(messageUser,
                        user.Account.FullName,
                        user.IpAddress,
                        Convert.ToInt32(user.GetRemainingTime().TotalSeconds, CultureInfo.InvariantCulture));

                    BuildMessageForCOS(strUser, strGrpList, lproto)
                        .ForEach(y => coreLoggedInUsers.Add(y));
                }
                catch (Exception ex)
                {
                    Func<String> message = () => "Failed to add user " + user.Account.FullName + " to list!";
                    if (AnotarLogger.IsWarnEnabled)
                        AnotarLogger.WarnException("Method: 'IEnumerable<String> BuildListOfMessageForCOS(Int32)'. " + message(), ex);
                }
            }

            // The text is built through a delegate and only when trace logging is on, so the
            // joined list is not created otherwise.
            Func<String> message2 = () => "Users list sent to core:" + Environment.NewLine + String.Join(Environment.NewLine + " ", coreLoggedInUsers);
            if (AnotarLogger.IsTraceEnabled)
                AnotarLogger.TraceException("Method: 'IEnumerable<String> BuildListOfMessageForCOS(Int32)'. " + message2(), null);
            return coreLoggedInUsers;
        }

        /// <summary>
        /// Returns the finished lines for one user. This is a single line when template and groups
        /// together are under nMaxLength; otherwise it is one cut line for lproto 49, or several
        /// lines that split the groups at commas. The budget is measured on the template with its
        /// placeholders, before UpdateMessage and the caller expand them.
        /// </summary>
        private static List<string> BuildMessageForCOS(string strInMessage, string strGrpList, int lproto)
        {
            List<string> messageList = new List<string>();
            int iUserLen = strInMessage.Length;
            int iSpaceLeftGrp = (nMaxLength - iUserLen);

            int iMsgLen = iUserLen + strGrpList.Length;
            Boolean bFirstMessage = true;

            // Example: with a 48-character template and a 3000-character group list, iMsgLen is
            // 3048, so the list must be cut, and the group budget is 2048 - 48 = 2000.
            if (iMsgLen < nMaxLength)
            {
                messageList.Add(UpdateMessage(strInMessage, strGrpList, bFirstMessage));
            }
            else
            {
                // For lproto 49 only one line is produced: the groups are cut back to the last
                // comma within the budget, the rest are dropped, and an error is logged.
                if (lproto == 49)
                {
                    if (strGrpList.Length > iSpaceLeftGrp)
                    {
                        int iDelimLast = strGrpList.Substring(0, iSpaceLeftGrp).LastIndexOf(",");

                        strGrpList = strGrpList.Substring(0, iDelimLast);

                        AnotarLogger.Error("Method: 'List<String> BuildMessageForCOS(String, String, Int32)'. Some groups have been cut of. Upgrade to a newer cOS Core to avoid this happening.");
                    }
                    messageList.Add(UpdateMessage(strInMessage, strGrpList, bFirstMessage));
                }
                else
                {
                    // Each pass takes as many whole groups as fit the budget. In the example, if
                    // the last comma within the first 2000 characters is at index 1995, the first
                    // line gets characters 0 to 1994 with USER. The rest starts at index 1996, is
                    // 1004 characters long, fits the reduced budget of 1997, and becomes one
                    // USERCNT line.
                    while (strGrpList.Length > 0)
                    {
                        if (strGrpList.Length > iSpaceLeftGrp)
                        {
                            int iDelimLast = strGrpList.Substring(0, iSpaceLeftGrp).LastIndexOf(",");
                            string strMsgPart = strGrpList.Substring(0, iDelimLast);
                            messageList.Add(UpdateMessage(strInMessage, strMsgPart, bFirstMessage));
                            if (bFirstMessage)
                                {
                                // Later lines say USERCNT instead of USER, three characters
                                // longer, so the group budget shrinks by three after the first
                                // line.
                                iSpaceLeftGrp = iSpaceLeftGrp - 3;
                                bFirstMessage = false;
                            }
                            // Skips past the comma so the next line starts with a whole group
                            // name.
                            strGrpList = strGrpList.Substring(iDelimLast + 1);
                        }
                        else
                        {
                            messageList.Add(UpdateMessage(strInMessage, strGrpList, bFirstMessage));
                            strGrpList = "";
                        }
                    }
                }
            }
            return messageList;
        }

        /// <summary>
        /// Fills %%GRP%% with the quoted group list, and %%USER%% with USER for the first part or
        /// USERCNT for continuations. For example, %%USER%% "bob" %%GRP%% with groups a,b and
        /// bFirst true becomes USER "bob" GRP "a,b".
        /// </summary>
        private static String UpdateMessage(String strIn, String strGroups, Boolean bFirst)
        {
            string strRet = strIn.Replace("%%GRP%%", "GRP \"" + strGroups + "\"");
            if (bFirst)
                strRet = strRet.Replace("%%USER%%", "USER");
            else
                strRet = strRet.Replace("%%USER%%", "USERCNT");
            return strRet;
        }

    }
}
