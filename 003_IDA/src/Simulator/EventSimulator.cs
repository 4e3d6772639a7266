/*
 * Simulates directory authentication traffic: Init loads up to maxUsers members of Domain Users
 * with short account names and their groups, registers an Application log source and fetches an
 * event generator from the monitor, and Start then runs Run on a background thread. Run seeds a
 * list of user and address pairs with up to five ticket events, then loops, sleeping one to two
 * seconds per round and sending a random ticket or group removal event to the monitor. Stop sets a
 * flag under stopLock that the loop checks each round, and HasStopped turns true once the thread
 * has closed the log.
 */
namespace IDA.Simulator
{
    using System;
    using System.Collections.Generic;
    using System.DirectoryServices.AccountManagement;
    using System.Diagnostics;
    using System.DirectoryServices.ActiveDirectory;
    using System.Linq;
    using System.Security.Principal;
    using System.Threading;
    using IDA.Utils;

    class EventSimulator
    {   
        #region private fields
        /// <summary>
        /// Guards isStopping and hasStopped, which the worker thread and the controlling thread
        /// both read and write.
        /// </summary>
        readonly Object stopLock = new object();
        /// <summary>The list of users that we will use in our simulation</summary>
        private IList<UserInfo> usersList = new List<UserInfo>();
        /// <summary>The list of logged on user that we will use in our simulation</summary>
        private IList<LoggedInUser> loggedInUsers = new List<LoggedInUser>();
        /// <summary>
        /// Distinct group names gathered while loading users; the group event branches pick from it
        /// at random.
        /// </summary>
        private IList<string> uniqueGroupNames = new List<string>();
        private string[] astrUsers = { "USRA", "USRB", "USRC", "USRD", "USRE", "USRF" };
        private string[] astrIPs = { "1.168.10.20", "2.20.30.40", "3.168.1.219", "4.1.24.45", "5.168.12.56",
                                   "6.12.45.65", "7.168.19.44", "8.168.0.10", "9.168.10.20", "10.20.30.40",
                                   "11.168.1.219", "12.1.24.45", "13.168.12.56", "14.12.45.65", "15.168.19.44",
                                   "142.168.0.10", "152.168.10.20", "162.20.30.40", "172.168.1.219", "182.1.24.45",
                                   "192.168.12.56", "122.12.45.65", "132.168.19.44", "112.168.0.10", "102.168.10.20",
                                   "103.20.30.40", "104.168.1.219", "105.1.24.45", "106.168.12.56", "107.12.45.65",
                                   "108.168.19.44", "101.168.0.10" };
        /// <summary>
        /// Set by Stop and polled by Run at the top of each round.
        /// </summary>
        private bool isStopping = false;
        private bool hasStopped = false;
        private Thread t;
        /// <summary>
        /// Cap on loaded users; zero or a negative value never equals the list count after an add,
        /// so every matching member is taken.
        /// </summary>
        private int maxUsers;
        private int eventInterval;
        private IEventGenerator eventlogGenerator;
        private EventLog log;
        private string domainName;
        private IWindowsEventLogMonitorSim _eventMonitor;


        public EventSimulator(int users, int interval, IWindowsEventLogMonitorSim eventMonitor)
        {
            this.maxUsers = users;
            this.eventInterval = interval;
            this._eventMonitor = eventMonitor;
        }

        public bool IsStopping
        {
            get
            {
                lock (this.stopLock)
                {
                    return this.isStopping;
                }
            }
        }

        public bool HasStopped
        {
            get
            {
                lock (this.stopLock)
                {
                    return this.hasStopped;
                }
            }
        }

        /// <summary>
        /// Only requests the stop; the loop finishes its current sleep and event before exiting, so
        /// poll HasStopped to know when the log is closed.
        /// </summary>
        public void Stop()
        {
            lock (this.stopLock)
            {
                this.isStopping = true;
            }
        }

        private void SetStopped()
        {
            lock (this.stopLock)
            {
                this.hasStopped = true;
            }
        }

        /// <summary>
        /// Must run before Start, because Run reads usersList, domainName and eventlogGenerator,
        /// all set here; calling it again appends to the same user and group lists.
        /// </summary>
        public void Init()
        {
            this.GetActiveDirectoryUsers();

            // Create the source, if it does not already exist.
            if (!EventLog.SourceExists("SSOSIM"))
            {
                EventLog.CreateEventSource("SSOSIM", "Application");
            }

            //Open a EventLog and get ready to write entries.
            this.log = new EventLog("Application");
            this.log.Source = "SSOSIM";
            
            this.eventlogGenerator = _eventMonitor.GetEventGenerator();
        }

        public void Start()
        {
            this.t = new Thread(this.Run);

            this.t.IsBackground = true;
            this.t.Start();
            
            VersionHelper.is2k3 = false;

        }

        private void Cleanup()
        {
            if (this.log != null)
            {
                this.log.Close();
            }
        }

        /// <summary>
        /// Any exception, including index errors from empty lists, lands in the catch, which prints
        /// its message; the finally then closes the log and marks the simulator stopped.
        /// </summary>
        private void Run()
        {
            try
            {
                this.eventInterval = 1000;
                Console.WriteLine("EventSimulator: Running");
                // Casting the tick count to int keeps its low 32 bits in the default unchecked
                // context, giving a time-based seed.
                Random rand = new Random((int)DateTime.Now.Ticks);
                
                String strMessage = string.Empty;
                long eventId = -1;
                // Warm-up rounds register user and address pairs so the later branches that pick
                // from loggedInUsers find entries; only rounds with a non-blank message add one.
                for (int count = 0; count < 5; count++)
                {
                    // With an empty usersList, Next(0) returns 0 and indexing throws
                    // ArgumentOutOfRangeException, which ends the simulator through the catch.
                    UserInfo selectedUser = this.usersList[rand.Next(this.usersList.Count)];
                    string selectedIP = astrIPs[rand.Next(astrIPs.Length)];
                    strMessage = this.eventlogGenerator.GetEventTicketValidated(domainName, selectedUser.UserName, selectedUser.UserSid, selectedIP, out eventId);
                    if (!String.IsNullOrWhiteSpace(strMessage))
                    {
                        this._eventMonitor.GenerateEvent(eventId, strMessage);
                        // A pair is added only when none with the same SID and address exists, so
                        // at most one matches and SingleOrDefault does not throw.
                        var loginEntry = loggedInUsers.Where(x => x.UserSid.ToString() == selectedUser.UserSid && x.IpAddress == selectedIP).SingleOrDefault();
                        if (loginEntry == null)
                        {
                            loginEntry = new LoggedInUser()
                            {
                                UserSid = selectedUser.UserSid,
                                UserName = selectedUser.UserName,
                                IpAddress = selectedIP
                            };
                            loggedInUsers.Add(loginEntry);
                        }
                    }
                }

                while (!this.IsStopping)
                {
                    // The interval is 1000 here and Next's upper bound is exclusive, so each sleep
                    // lasts 1000 to 1999 ms.
                    Thread.Sleep(rand.Next(this.eventInterval, this.eventInterval + 1000));

                    UserInfo selectedUser = this.usersList[rand.Next(this.usersList.Count)];
                    string selectedIP = astrIPs[rand.Next(astrIPs.Length)];

                    // A value from 0 to 9999 picks the event kind: below 6000 (60%) a new login,
                    // 6001 to 6999 a repeat of an existing login, 7001 to 7999 a random user at an
                    // address already logged in, 8000 to 9999 a group removal.
                    int msgNumber = rand.Next(10000);
                    
                    if (msgNumber >= 0 && msgNumber < 6000)//login
                    {
                        strMessage = this.eventlogGenerator.GetEventTicketValidated(domainName,selectedUser.UserName, selectedUser.UserSid, selectedIP, out eventId);
                    }
                    else if (msgNumber > 6000 && msgNumber < 7000)
                    {
                        // Throws if loggedInUsers is still empty, which happens only when no
                        // warm-up or earlier round produced a non-blank login message.
                        var selectedLogin = loggedInUsers[rand.Next(loggedInUsers.Count)];
                        strMessage = this.eventlogGenerator.GetEventTicketValidated(domainName, selectedLogin.UserName, selectedLogin.UserSid, selectedLogin.IpAddress, out eventId);
                    }
                    else if (msgNumber > 7000 && msgNumber < 8000)
                    {
                        var selectedLogin = loggedInUsers[rand.Next(loggedInUsers.Count)];
                        strMessage = this.eventlogGenerator.GetEventTicketValidated(domainName, selectedUser.UserName, selectedUser.UserSid, selectedLogin.IpAddress, out eventId);
                    }
                    else if (msgNumber >= 8000 && msgNumber < 9000)
                    {
                        // Throws the same way when no group names were collected.
                        string selectedGroup = uniqueGroupNames[rand.Next(uniqueGroupNames.Count)];
                        strMessage = this.eventlogGenerator.GetEventRemoveFromGroup(domainName, selectedUser.UserName, selectedUser.UserSid, selectedGroup, out eventId);
                    }
                    else if (msgNumber >= 9000 && msgNumber < 10000)
                    {
                        string selectedGroup = uniqueGroupNames[rand.Next(uniqueGroupNames.Count)];
                        strMessage = this.eventlogGenerator.GetEventRemoveFromGroup(domainName, selectedUser.UserName, selectedUser.UserSid, selectedGroup, out eventId);
                    }
                    else
                    {
                        // Reached for 6000 and 7000, which fall between the strict bounds; that
                        // round ends without an event.
                        continue;
                    }

                    if (!String.IsNullOrWhiteSpace(strMessage))
                    {
                        this._eventMonitor.GenerateEvent(eventId, strMessage);
                        // Only the new-login range records a pair; the other ranges reuse existing
                        // pairs or are group events.
                        if (msgNumber < 6000)
                        {
                            var loginEntry = loggedInUsers.Where(x => x.UserSid.ToString() == selectedUser.UserSid && x.IpAddress == selectedIP).SingleOrDefault();
                            if (loginEntry == null)
                            {
                                loginEntry = new LoggedInUser()
                                {
                                    UserSid = selectedUser.UserSid,
                                    UserName = selectedUser.UserName,
                                    IpAddress = selectedIP
                                };
                                loggedInUsers.Add(loginEntry);
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                ConsoleHelper.ErrorLine(ex.Message);
            }
            finally
            {
                // Runs whether the loop ended through Stop or an exception, so HasStopped is set
                // only after the log is closed.
                this.Cleanup();
                this.SetStopped();
            }
        }

        /// <summary>
        /// This function will: Retreive list of users from current active directory
        /// </summary>
        private void GetActiveDirectoryUsers()
        {
            Console.WriteLine("Retreiving list of Active Directory users");
            Domain domain = Domain.GetCurrentDomain();
            this.domainName = domain.Name;
            string targetGroup = "Domain Users";
            PrincipalContext context = new PrincipalContext(ContextType.Domain, this.domainName);
            GroupPrincipal group = null;
            try
            {
                group = GroupPrincipal.FindByIdentity(context, IdentityType.SamAccountName, targetGroup);

                if (group != null)
                {
                   List<string> principalNames = new List<string>();

                    // false limits the search to direct members; each member and each of its
                    // groups is disposed by the nested using statements.
                    using (PrincipalSearchResult<Principal> members = group.GetMembers(false))
                    foreach (Principal p in members)
                    using (p)
                    {
                        var user = p as UserPrincipal;
                        // Only user principals whose SAM account name has at most four characters
                        // are loaded; other principal types are skipped.
                        if (user != null && user.SamAccountName.Length <= 4)
                        {
                            Console.WriteLine(user.SamAccountName + " - " + user.DisplayName);
                            UserInfo tmp = new UserInfo(user.SamAccountName, user.DisplayName, user.Sid.ToString());
                            using (PrincipalSearchResult<Principal> userGroups = user.GetGroups())
                            foreach (var ug in userGroups)
                            using (ug)
                            {
                                tmp.Groups.Add(ug.Name);
                                if (!uniqueGroupNames.Contains(ug.Name))
                                    uniqueGroupNames.Add(ug.Name);
                            }
                            this.usersList.Add(tmp);
                            // The break leaves the member loop once the cap is reached; with
                            // maxUsers 3 the fourth matching member is never read.
                            if (this.usersList.Count == this.maxUsers)
                            {
                                break;
                            }
                        }
                    }

                    Console.WriteLine("Found {0} Active Directory users", this.usersList.Count);
                }
                else
                {
                    // No users are loaded in this case, so Run's first pick from usersList throws.
                    ConsoleHelper.ErrorLine("\nWe did not find that group in that domain, perhaps the group resides in a different domain?");
                }
            }
            finally
            {
                group?.Dispose();
                context.Dispose();
            }
        }

        #endregion
    }
}
