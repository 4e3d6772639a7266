/*
 * Keeps the in-memory list of signed-in users, each entry holding a user's name, SID, address,
 * group names and timeout, and copies every change to the database through DataPersister and to
 * listening clients through IDA.Instance.NotifyClients. The singleton loads the stored list on
 * first use. After that, the logon, renewal, logoff and group-change handlers update the list,
 * each under a lock on it. Users are matched by name when VersionHelper.is2k3 is set and by SID
 * otherwise, and addresses are matched by exact string. Group names come from the directory for a
 * user not yet listed, and otherwise are copied from that user's existing entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IDA.Database;
using IDA.Database.DAO;
using IDA.Utils;
using System.Net;
using IDA.Database.Models;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices;

namespace IDA.Parser
{
    class AuthManager
    {
        #region Singleton Implementation

        /// <summary>
        /// Created by the first use of Instance, which loads the stored user list through init.
        /// </summary>
        private static AuthManager _instance = null;
        /// <summary>
        /// The list object is also the lock object for every handler. init swaps in the stored list
        /// before Instance first returns, so the handlers lock on the loaded list.
        /// </summary>
        private IList<AwarnessInfo> _loggedInUsers = new List<AwarnessInfo>();
        /// <summary>
        /// Full names in user@domain form that are ignored on logon and renewal. They are compared
        /// case-insensitively, and null excludes no one.
        /// </summary>
        private List<string> m_excludedUsers = null;
        /// <summary>
        /// Stored on each entry written and sent with each notification. SetTimeout affects only
        /// entries written after the call.
        /// </summary>
        private int m_timeout = 36000;

        public AuthManager()
        {

        }

        public static AuthManager Instance
        {
            get
            {
                // The first access builds the manager and loads the stored users, and later
                // accesses return that same object.
                if (_instance == null)
                {
                    _instance = new AuthManager();
                    _instance.init();
                }
                return _instance;
            }
        }
        #endregion

        #region public methods

        public void SetTimeout(int val)
        {
            this.m_timeout = val;
        }

        public void SetExcludedUsers(List<string> excludedUsers)
        {
            this.m_excludedUsers = excludedUsers;
        }

        /// <summary>
        /// Adds the event's group to every listed entry of the event's user, then persists and
        /// notifies for each. Nothing changes if the user has no entry or if the first entry found
        /// already lists the group. Only that first entry is checked. Entries whose stored address
        /// does not parse as an IP address are left unchanged and get no notification, and each
        /// updated entry has its timeout reset.
        /// </summary>
        public void AddUserToGroup(LocalGroupMemberEvent groupAddEvent)
        {
            lock (this._loggedInUsers)
            {
                AwarnessInfo loggedInUser;
                if (VersionHelper.is2k3)
                {
                    // IList has no Find, so ToList copies the references into a List to search.
                    // The entries found are the shared objects themselves, so edits to them show
                    // in the list.
                    loggedInUser = this._loggedInUsers.ToList().Find(u => u.Username.CompareTo(groupAddEvent.User) == 0);
                }
                else
                {
                    loggedInUser = this._loggedInUsers.ToList().Find(u => u.UserSid.CompareTo(groupAddEvent.UserSid) == 0);
                }

                if (loggedInUser == null)
                {
                    return;
                }

                if (loggedInUser.Groups.Contains(groupAddEvent.Group))
                {
                    return;
                }

                IList<AwarnessInfo> users;
                if (VersionHelper.is2k3)
                {
                    users = this._loggedInUsers.ToList().FindAll(u => u.Username.CompareTo(groupAddEvent.User) == 0);
                }
                else
                {
                    users = this._loggedInUsers.ToList().FindAll(u => u.UserSid.CompareTo(groupAddEvent.UserSid) == 0);
                }

                foreach (AwarnessInfo info in users)
                {
                    IPAddress ip;
                    if (IPAddress.TryParse(info.IpAddress, out ip))
                    {
                        info.Groups.Add(groupAddEvent.Group);
                        info.Timeout = this.m_timeout;
                        DataPersister.Instance.UpdateDb(info);
                        IDA.Instance.NotifyClients(info.Username, ip, info.Groups, m_timeout, Listener.cOSListener.NotifyAction.TicketGranted);                       
                    }
                }
            }
        }

        /// <summary>
        /// Mirror of AddUserToGroup. It returns early when the user has no entry or the first entry
        /// found lacks the group. Otherwise it removes the group from every entry of that user with
        /// a parsable address, resets their timeout, persists them and sends clients the remaining
        /// groups with the same grant action a logon uses.
        /// </summary>
        public void RemoveUserFromGroup(LocalGroupMemberEvent groupAddEvent)
        {
            lock (this._loggedInUsers)
            {
                AwarnessInfo loggedInUser;
                if (VersionHelper.is2k3)
                {
                    loggedInUser = this._loggedInUsers.ToList().Find(u => u.Username.CompareTo(groupAddEvent.User) == 0);
                }
                else
                {
                    loggedInUser = this._loggedInUsers.ToList().Find(u => u.UserSid.CompareTo(groupAddEvent.UserSid) == 0);
                }

                if (loggedInUser == null)
                {
                    return;
                }

                if (!loggedInUser.Groups.Contains(groupAddEvent.Group))
                {
                    return;
                }
                IList<AwarnessInfo> users;
                if (VersionHelper.is2k3)
                {
                    users = this._loggedInUsers.ToList().FindAll(u => u.Username.CompareTo(groupAddEvent.User) == 0);
                }
                else
                {
                    users = this._loggedInUsers.ToList().FindAll(u => u.UserSid.CompareTo(groupAddEvent.UserSid) == 0);
                }
                foreach (AwarnessInfo info in users)
                {
                    IPAddress ip;
                    if (IPAddress.TryParse(info.IpAddress, out ip))
                    {
                        info.Timeout = this.m_timeout;
                        info.Groups.Remove(groupAddEvent.Group);
                        DataPersister.Instance.UpdateDb(info);
                        IDA.Instance.NotifyClients(info.Username, ip, info.Groups, m_timeout, Listener.cOSListener.NotifyAction.TicketGranted);
                    }
                }
            }
        }

        /// <summary>
        /// Records a logon in these steps. It drops excluded users, names ending in '$' and
        /// unparsable addresses. Then, under the lock, it logs off any other user at the same
        /// address and builds a fresh entry for this user and address with the current time and
        /// timeout. Finally it replaces any earlier entry of that pair, persists the new one and
        /// notifies clients of the grant.
        /// </summary>
        public void LogOnUser(LogOnEvent logOnEvent)
        {
            // For example, User "alice" with Domain "CORP" gives "alice@CORP", which matches an
            // excluded "Alice@corp" because both sides are lowercased. A User that already
            // contains '@' is used unchanged.
            string domain = logOnEvent.User;
            // assume its user@domain and add domain back.
            if (!logOnEvent.User.Contains("@"))
                domain = domain + "@" + logOnEvent.Domain;

            if (m_excludedUsers != null)
            {
                foreach (string user in m_excludedUsers)
                {
                    if (domain.ToLower() == user.ToLower())
                    {
                        return;
                    }
                }
            }
            // Names ending in '$', the Windows form of computer account names, are ignored.
            if (logOnEvent.User[logOnEvent.User.Length - 1] == '$')
            {
                return;
            }
            IPAddress ip;
            // The parsed address is needed for the notification, so an unparsable Ip drops the
            // event before any state changes.
            if( !IPAddress.TryParse(logOnEvent.Ip, out ip) )
            {
                return;
            }

            lock (this._loggedInUsers)
            {
                // if this is the same host with a different user, log the user off this host.
                AwarnessInfo loggedInUser;
                if (VersionHelper.is2k3)
                {
                    loggedInUser = this._loggedInUsers.ToList().Find(u => u.IpAddress.CompareTo(logOnEvent.Ip) == 0 && u.Username.CompareTo(logOnEvent.User) != 0);
                }
                else
                {
                    loggedInUser = this._loggedInUsers.ToList().Find(u => u.IpAddress.CompareTo(logOnEvent.Ip) == 0 && u.UserSid.CompareTo(logOnEvent.UserSid) != 0);
                }

                if (loggedInUser != null)
                {
                    // The synthetic event carries the other entry's own name, SID and address, so
                    // LogOffUser removes exactly that entry. LogOffUser takes the same lock again,
                    // which C# allows on the thread already holding it.
                    LogOnEvent log_off_event = new LogOnEvent();
                    log_off_event.User = loggedInUser.Username;
                    log_off_event.UserSid = loggedInUser.UserSid;
                    log_off_event.Ip = loggedInUser.IpAddress;
                    LogOffUser(log_off_event);
                }

                IList<string> groups = null;

                if (VersionHelper.is2k3)
                {
                    loggedInUser = this._loggedInUsers.ToList().Find(u => u.Username.CompareTo(logOnEvent.User) == 0);
                }
                else
                {
                    loggedInUser = this._loggedInUsers.ToList().Find(u => u.UserSid.CompareTo(logOnEvent.UserSid) == 0);
                }

                if (loggedInUser != null)
                {
                    // Copying the existing list avoids a directory query, and each entry keeps a
                    // list of its own.
                    groups = new List<string>(loggedInUser.Groups);
                }
                else
                {
                    // The directory query runs while the lock is held. If it fails, the new entry
                    // gets whatever names were gathered, possibly none.
                    groups = GetGroupsForUser(logOnEvent.User);
                }

                AwarnessInfo info = new AwarnessInfo();
                info.UserSid = logOnEvent.UserSid;
                info.Username = logOnEvent.User;
                info.IpAddress = logOnEvent.Ip;
                info.Groups = groups;
                info.Timestamp = DateTime.Now;
                info.Timeout = this.m_timeout;
                // A second logon from the same user and address replaces that entry.
                RemoveEntryAt(logOnEvent);
                this._loggedInUsers.Add(info);
                DataPersister.Instance.UpdateDb(info);
                IDA.Instance.NotifyClients(info.Username, ip, groups, m_timeout, Listener.cOSListener.NotifyAction.TicketGranted);
            }
        }

        /// <summary>
        /// Removes the entry that matches the user (by name on is2k3, by SID otherwise) at the
        /// event's address, deletes it from the database and sends clients a logout with that
        /// entry's groups. No exclusion list applies here. Names ending in '$', unparsable
        /// addresses and unmatched events change nothing. The logon paths also call this with the
        /// lock already held.
        /// </summary>
        public void LogOffUser(LogOnEvent logOnEvent)
        {
            
            if (logOnEvent.User[logOnEvent.User.Length - 1] == '$')
            {
                return;
            }
            IPAddress ip;
            if (!IPAddress.TryParse(logOnEvent.Ip, out ip))
            {
                return;
            }
            lock (this._loggedInUsers)
            {
                AwarnessInfo loggedInUser;
                if (VersionHelper.is2k3)
                {
                    loggedInUser = this._loggedInUsers.ToList().Find(u => u.Username.CompareTo(logOnEvent.User) == 0 && u.IpAddress.CompareTo(logOnEvent.Ip) == 0);
                }
                else
                {
                    loggedInUser = this._loggedInUsers.ToList().Find(u => u.UserSid.CompareTo(logOnEvent.UserSid) == 0 && u.IpAddress.CompareTo(logOnEvent.Ip) == 0);
                }
                if (loggedInUser != null)
                {
                    this._loggedInUsers.Remove(loggedInUser);
                    DataPersister.Instance.RemoveFromDb(loggedInUser.UserSid, loggedInUser.Username, loggedInUser.IpAddress);
                    IDA.Instance.NotifyClients(loggedInUser.Username, ip, loggedInUser.Groups, m_timeout, Listener.cOSListener.NotifyAction.TicketLogout);
                }
            }
        }

        /// <summary>
        /// Handles a renewed logon like LogOnUser, with two differences. The '$' check runs before
        /// the exclusion check, and an event without a SID gets one from the directory, being
        /// dropped if none is found. A SID is therefore required even when is2k3 matches entries by
        /// name, and the looked-up SID is written back into the caller's event.
        /// </summary>
        public void RenewLogOn(LogOnEvent logOnEvent)
        {
            if (logOnEvent.User[logOnEvent.User.Length - 1] == '$')
            {
                return;
            }
            string domain = logOnEvent.User;
            // assume its user@domain and add domain back.
            if (!logOnEvent.User.Contains("@"))
                domain = domain + "@" + logOnEvent.Domain;
            if (m_excludedUsers != null)
            {
                foreach (string user in m_excludedUsers)
                {
                    if (domain.ToLower() == user.ToLower())
                    {
                        return;
                    }
                }
            }
            IPAddress ip;
            if (!IPAddress.TryParse(logOnEvent.Ip, out ip))
            {
                return;
            }
            if (String.IsNullOrWhiteSpace(logOnEvent.UserSid))
            {
                // GetUserSid returns an empty string when its lookup fails, so the check below
                // drops the event.
                logOnEvent.UserSid = this.GetUserSid(logOnEvent.User);
            }
            if (String.IsNullOrWhiteSpace(logOnEvent.UserSid))
            {
                return;
            }
            lock (this._loggedInUsers)
            {
                // if this is the same host with a different user, log the user off this host.
                AwarnessInfo loggedInUser;
                if (VersionHelper.is2k3)
                {
                    loggedInUser = this._loggedInUsers.ToList().Find(u => u.IpAddress.CompareTo(logOnEvent.Ip) == 0 && u.Username.CompareTo(logOnEvent.User) != 0);
                }
                else
                {
                    loggedInUser = this._loggedInUsers.ToList().Find(u => u.IpAddress.CompareTo(logOnEvent.Ip) == 0 && u.UserSid.CompareTo(logOnEvent.UserSid) != 0);
                }

                if (loggedInUser != null)
                {
                    LogOnEvent log_off_event = new LogOnEvent();
                    log_off_event.User = loggedInUser.Username;
                    log_off_event.UserSid = loggedInUser.UserSid;
                    log_off_event.Ip = loggedInUser.IpAddress;
                    LogOffUser(log_off_event);
                }

                IList<string> groups = null;

                if (VersionHelper.is2k3)
                {
                    loggedInUser = this._loggedInUsers.ToList().Find(u => u.Username.CompareTo(logOnEvent.User) == 0);
                }
                else
                {
                    loggedInUser = this._loggedInUsers.ToList().Find(u => u.UserSid.CompareTo(logOnEvent.UserSid) == 0);
                }

                if (loggedInUser != null)
                {
                    // Copying gives the new entry its own group list, so later group edits on one
                    // entry do not touch the other.
                    groups = new List<string>(loggedInUser.Groups);
                }
                else
                {
                    groups = GetGroupsForUser(logOnEvent.User);
                }

                AwarnessInfo info = new AwarnessInfo();
                info.UserSid = logOnEvent.UserSid;
                info.Username = logOnEvent.User;
                info.IpAddress = logOnEvent.Ip;
                info.Groups = groups;
                info.Timestamp = DateTime.Now;
                info.Timeout = this.m_timeout;
                RemoveEntryAt(logOnEvent);
                this._loggedInUsers.Add(info);
                DataPersister.Instance.UpdateDb(info);
                IDA.Instance.NotifyClients(info.Username, ip, groups, m_timeout, Listener.cOSListener.NotifyAction.TicketGranted);
            }
        }

        /// <summary>
        /// Called once from Instance to replace the empty field-initialized list with the entries
        /// DataPersister returns.
        /// </summary>
        private void init()
        {
            _loggedInUsers = DataPersister.Instance.GetLogggedInUsers();
        }

        #endregion

        #region private methods

        /// <summary>
        /// Drops the entry of the event's user at the event's address, if there is one.
        /// </summary>
        private void RemoveEntryAt(LogOnEvent logOnEvent)
        {
            // Matches the user by the same is2k3 rule and the address exactly, and removes only
            // the first match. The caller holds the lock. When nothing matches, Find yields null
            // and that null is passed to Remove.
            this._loggedInUsers.Remove(this._loggedInUsers.ToList().Find(u => (VersionHelper.is2k3 ? u.Username.CompareTo(logOnEvent.User) : u.UserSid.CompareTo(logOnEvent.UserSid)) == 0 && u.IpAddress.CompareTo(logOnEvent.Ip) == 0));
        }

        private List<string> GetGroupsForUser(string userName)
        {
            List<string> groups = new List<string>();
            if (String.IsNullOrWhiteSpace(userName))
            {
                return groups;
            }
            if (userName.Contains("@"))
            {
                string[] items = userName.Split('@');
                userName = items[0];
            }
            else if (userName.Contains("\\"))
            {
                string[] items = userName.Split('\\');
                userName = items[1];
            }
            try
            {
                using (PrincipalContext ctx = new PrincipalContext(ContextType.Domain))
                using (UserPrincipal userPrincipal = UserPrincipal.FindByIdentity(ctx, userName))
                {
                    using (PrincipalSearchResult<Principal> principals = userPrincipal.GetGroups())
                    {
                        foreach (Principal principal in principals)
                        {
                            using (principal)
                                groups.Add(principal.Name);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ConsoleHelper.ErrorLine(ex.Message);
            }
            return groups;
        }

        /// <summary>
        /// Looks up the account in the default domain after the same name stripping as
        /// GetGroupsForUser and returns its SID as a string. If the lookup throws, the message is
        /// printed and String.Empty is returned. Unlike GetGroupsForUser, it does not test for an
        /// empty name first.
        /// </summary>
        private string GetUserSid(string userName)
        {
            string sid = String.Empty;
            if (userName.Contains("@"))
            {
                string[] items = userName.Split('@');
                userName = items[0];
            }
            else if (userName.Contains("\\"))
            {
                string[] items = userName.Split('\\');
                userName = items[1];
            }
            try
            {
                using (PrincipalContext ctx = new PrincipalContext(ContextType.Domain))
                using (UserPrincipal userPrincipal = UserPrincipal.FindByIdentity(ctx, userName))
                {
                    sid = userPrincipal.Sid.ToString();
                }
            }
            catch (Exception ex)
            {
                ConsoleHelper.ErrorLine(ex.Message);
            }

            return sid;

        }       

        #endregion
    }
}
