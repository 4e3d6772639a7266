/*
 * Keeps an in-memory table of signed-in users, with one entry per IP address, built from logon,
 * logoff and group-change events. Each event is first normalized: the name is split from a
 * "@domain" suffix or the domain is expanded, and machine accounts are rejected. Groups are then
 * fetched from the directory helper and the table is updated under a single lock. Every add or
 * removal raises UserChanged with TicketGranted or TicketLogout, and every change reschedules a
 * one-shot timer for the entry that expires first. Failures are logged and rethrown to the caller.
 */
using IDA.Common.Helper;
using IDA.Enums;
using IDA.Extensions;
using IDA.Interfaces;
using IDA.Parser.Model;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;

namespace IDA.Authentication
{
    public class AuthenticationManager
    {
        private static readonly Logger AnotarLogger = LogManager.GetLogger("IDA.Authentication.AuthenticationManager");

        /// <summary>
        /// Wildcard patterns matched against "name@domain". The constructor substitutes an empty
        /// list for null, so this is never null.
        /// </summary>
        private readonly IEnumerable<string> excludeFQDNUsersFromLogin;
        /// <summary>
        /// One-shot cleanup timer whose due time is reset to the shortest remaining lifetime
        /// whenever the table changes.
        /// </summary>
        private readonly Timer cleanupTimer;
        /// <summary>
        /// Shared table, read and written only under loggedInUsersLockObject; its CollectionChanged
        /// event drives the cleanup timer.
        /// </summary>
        private readonly ObservableCollection<UserLoginInfo> loggedInUsers = new ObservableCollection<UserLoginInfo>();
        /// <summary>
        /// Monitor locks are reentrant, so TryRemoveUser and the CollectionChanged handler can lock
        /// again while their caller already holds the lock.
        /// </summary>
        private readonly object loggedInUsersLockObject = new object();
        private readonly IADHelper helper;

        /// <summary>
        /// Passed to HasGroupChangedOrTimePassed to decide whether a repeated logon by the same
        /// user at the same address replaces the existing entry.
        /// </summary>
        private readonly TimeSpan limitFrequentLogin;

        /// <summary>
        ///     Initializes a new instance of the <see cref="AuthenticationManager" /> class.
        /// </summary>
        /// <param name="userTimeout">Timeout of a event from domain controller</param>
        /// <param name="excludeFQDNUsersFromLogin">Users matching one of these patterns will be ignored</param>
        public AuthenticationManager(TimeSpan userTimeout, TimeSpan limitFrequentLogin, IEnumerable<string> excludeFQDNUsersFromLogin, IADHelper helper)
        {
            // Every event path calls the helper, so a null helper is rejected up front.
            this.helper = helper ?? throw new ArgumentNullException(nameof(helper));
            this.limitFrequentLogin = limitFrequentLogin;
            UserTimeout = userTimeout;
            this.excludeFQDNUsersFromLogin = excludeFQDNUsersFromLogin ?? new List<string>();
            loggedInUsers.CollectionChanged += LoggedInUsers_CollectionChanged;
            // Created without a due time, so it never fires until the first table change schedules
            // it.
            cleanupTimer = new Timer(CleanupWork);
            if (this.excludeFQDNUsersFromLogin.Any())
            {
                AnotarLogger.Debug("Excluding the following users: {0}", string.Join(", ", excludeFQDNUsersFromLogin));
            }
        }

        /// <summary>
        /// Lifetime given to every new entry.
        /// </summary>
        public TimeSpan UserTimeout { get; }

        public event EventHandler<UserHasChangedArgs> UserChanged;

        /// <summary>
        /// The event's Sid may be a user's own SID or the SID of a group they belong to; every
        /// matching user has their groups reloaded.
        /// </summary>
        public void UpdateGroupMembershipsForUsers(GroupChangeEvent groupEvent)
        {
            try
            {
                if (!IsEventCorrectAndUpdateEventIfNeeded(groupEvent))
                {
                    return;
                }

                List<UserLoginInfo> affectedUsers;
                // Takes a snapshot under the lock and then runs the directory lookups outside it,
                // so slow queries do not block other events.
                lock (loggedInUsersLockObject)
                {
                    affectedUsers = loggedInUsers.Where(u => string.Equals(u.Account.SID, groupEvent.Sid, StringComparison.InvariantCultureIgnoreCase)
                                                             || u.Groups.Any(g => string.Equals(g.SID, groupEvent.Sid, StringComparison.InvariantCultureIgnoreCase))).ToList();
                }

                if (!affectedUsers.Any())
                {
                    AnotarLogger.Debug($"No user to change for group changes of group: {groupEvent.Name}, domain: {groupEvent.Domain}, effected UserID {groupEvent.Sid}");
                }


                affectedUsers.ForEach(x =>
                {
                    List<GroupInfo> groups = helper.GetUserGroups(x.Account.FullName, x.Account.Domain).ToList();

                    // The lock is taken again for each user, and the user is looked up again by
                    // SID, because the entry may have been removed or replaced during the lookup.
                    lock (loggedInUsersLockObject)
                    {
                        // An empty group result removes the user (TicketLogout) rather than
                        // keeping an entry with no groups.
                        if (groups.Any())
                        {
                            UserLoginInfo user = loggedInUsers.FirstOrDefault(u => string.Equals(u.Account.SID, x.Account.SID, StringComparison.InvariantCultureIgnoreCase));
                            if (user != null)
                            {
                                UserLoginInfo newInfo = user.GetUserInfoWithNewGroups(groups);
                                // Replaces the entry instead of changing it: Remove and then Add
                                // each raise CollectionChanged, so the timer is rescheduled, and
                                // listeners receive TicketGranted with the new groups.
                                if (loggedInUsers.Remove(user))
                                {
                                    loggedInUsers.Add(newInfo);
                                    OnUserChanged(new UserHasChangedArgs(newInfo, NotifyAction.TicketGranted));
                                    AnotarLogger.Debug("Groups changed for user {0}, now member in {1}", user.Account.FullName, newInfo.Groups != null ? string.Join(", ", newInfo.Groups.Select(group => group.Name)) : string.Empty);
                                }
                            }
                            else
                            {
                                AnotarLogger.Warn("Failed to change groups for {0} with reason: Couldn't find user any more", x.Account.FullName);
                            }
                        }
                        else
                        {
                            this.TryRemoveUser(x);
                            AnotarLogger.Warn("Failed to change groups for {0} with reason: Couldn't find groups for user", x.Account.Name);
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                if (AnotarLogger.IsWarnEnabled) AnotarLogger.WarnException($"Failed to update group membership for user {groupEvent}", ex);
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }

        public void LogOnUser(UserEvent logOnEvent)
        {
            try
            {
                if (!IsEventCorrectAndUpdateEventIfNeeded(logOnEvent) ||
                    excludeFQDNUsersFromLogin != null && WildcardHelper.AnyMatch($@"{logOnEvent.Name}@{logOnEvent.Domain}", excludeFQDNUsersFromLogin, true))
                {
                    return;
                }

                // For virtual-IP events the SID is resolved again from the directory; if that
                // fails, the event's own SID is kept and the logon continues.
                if (logOnEvent.IsVirtualIp && !TryUpdateUserSid(logOnEvent))
                {
                    AnotarLogger.Warn("Failed to update SID for user: {0}", logOnEvent);
                }

                AccountInfo account = new AccountInfo(logOnEvent.Sid, logOnEvent.Domain, logOnEvent.Name);
                // Groups are looked up before the lock is taken, so the directory query does not
                // hold up other events.
                List<GroupInfo> groupsForUser = helper.GetUserGroups(account.FullName, logOnEvent.Domain).ToList();

                // Both an address and at least one group are required; a user with no groups is
                // never recorded.
                if (logOnEvent.IpAddress != null && groupsForUser.Any())
                {
                    lock (loggedInUsersLockObject)
                    {
                        // check if user already exists with given ip
                        UserLoginInfo existingUser = loggedInUsers.FirstOrDefault(u => u.IpAddress.Equals(logOnEvent.IpAddress));

                        UserLoginInfo user = new UserLoginInfo(account, groupsForUser, logOnEvent.IpAddress, logOnEvent.TimeCreated, UserTimeout);

                        // The same SID at the same address with no group change and not enough
                        // time passed is ignored: the old entry stays and no event is raised.
                        if (existingUser != null && string.Equals(existingUser.Account.SID, user.Account.SID, StringComparison.InvariantCultureIgnoreCase)
                            && !existingUser.HasGroupChangedOrTimePassed(user, limitFrequentLogin))
                        {
                            return;
                        }

                        // Another user at this address, or a changed login by the same user, makes
                        // listeners first receive TicketLogout for the old entry and then
                        // TicketGranted for the new one.
                        if (existingUser != null)
                        {
                            TryRemoveUser(existingUser);
                        }

                        // Add raises CollectionChanged synchronously on this thread; the handler
                        // locks again (reentrant) and reschedules the timer.
                        loggedInUsers.Add(user);
                        OnUserChanged(new UserHasChangedArgs(user, NotifyAction.TicketGranted));
                        AnotarLogger.Debug("{0} logged in. Member in groups: {1}", user.Account.FullName, user.Groups != null ? string.Join(", ", user.Groups.Select(x => x.Name)) : string.Empty);
                    }
                }
                else
                {
                    AnotarLogger.Warn("Failed to add {0} with reason: {1}", logOnEvent.Sid, logOnEvent.IpAddress == null ? "Couldn't parse ip" : "Could't find groups for user");
                }
            }
            catch (Exception ex)
            {
                if (AnotarLogger.IsWarnEnabled) AnotarLogger.WarnException($"User could not be logged in to the system! {logOnEvent}", ex);
                throw;
            }
        }

        public void LogOffUser(UserEvent logOffEvent)
        {
            try
            {
                if (!IsEventCorrectAndUpdateEventIfNeeded(logOffEvent))
                {
                    return;
                }

                if (logOffEvent.IsVirtualIp && !TryUpdateUserSid(logOffEvent))
                {
                    AnotarLogger.Warn("Failed to update SID for user: {0}", logOffEvent);
                }

                if (logOffEvent.IpAddress != null)
                {
                    lock (loggedInUsersLockObject)
                    {
                        // Matching both address and SID means that a late logoff cannot remove a
                        // newer user who has since taken over the address. If nothing matches,
                        // TryRemoveUser receives null and does nothing.
                        UserLoginInfo user = loggedInUsers.FirstOrDefault(u => u.IpAddress.Equals(logOffEvent.IpAddress) && string.Equals(u.Account.SID, logOffEvent.Sid, StringComparison.InvariantCultureIgnoreCase));
                        TryRemoveUser(user);
                    }
                }
            }
            catch (Exception ex)
            {
                if (AnotarLogger.IsWarnEnabled) AnotarLogger.WarnException($"Failed to log out user. Logout event: {logOffEvent}.", ex);
                throw;
            }
        }

        /// <summary>
        /// Returns an array copied under the lock, so callers can enumerate it while the table
        /// keeps changing.
        /// </summary>
        public IEnumerable<UserLoginInfo> GetLoginUsers()
        {
            lock (loggedInUsersLockObject)
            {
                return loggedInUsers.ToArray();
            }
        }

        /// <summary>
        /// Handlers run synchronously on the caller's thread, in most paths while the table lock is
        /// held, so a slow handler delays all event processing.
        /// </summary>
        protected virtual void OnUserChanged(UserHasChangedArgs eventArgs)
        {
            UserChanged?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// Runs inside every Add or Remove. For example, with entries that have 5 and 20 minutes
        /// left, the timer is set to fire in 5 minutes. On an empty table the timer is left
        /// unchanged.
        /// </summary>
        private void LoggedInUsers_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UserLoginInfo user;
            lock (loggedInUsersLockObject)
            {
                user = loggedInUsers.OrderBy(x => x.GetRemainingTime()).FirstOrDefault();
            }

            if (user != null)
            {
                cleanupTimer.Change(user.GetRemainingTime(), Timeout.InfiniteTimeSpan);
            }
        }

        /// <summary>
        /// Timer callback on a thread-pool thread. The expired entries are copied to a list first,
        /// because removing them while enumerating the collection would throw. Each removal raises
        /// TicketLogout and reschedules the timer for the next entry to expire.
        /// </summary>
        private void CleanupWork(object state)
        {
            lock (loggedInUsersLockObject)
            {
                List<UserLoginInfo> usersWhoseTimeIsUp = loggedInUsers.Where(y => !y.IsUserStillAllowedToBeLogin()).ToList();
                usersWhoseTimeIsUp.ForEach(y => TryRemoveUser(y));
                // The timer may fire a moment before the first entry expires, so it is set again
                // for whatever is left.
                LoggedInUsers_CollectionChanged(this, null);
            }
        }

        /// <summary>
        /// Returns true only when an entry was actually removed; null or absent entries return
        /// false and raise no event.
        /// </summary>
        private bool TryRemoveUser(UserLoginInfo user)
        {
            if (user != null)
            {
                lock (loggedInUsersLockObject)
                {
                    bool result = loggedInUsers.Remove(user);
                    if (result)
                    {
                        OnUserChanged(new UserHasChangedArgs(user, NotifyAction.TicketLogout));
                        return result;
                    }
                }
            }

            return false;
        }

        private bool TryUpdateUserSid(UserEvent logOnEvent)
        {
            // LogonServer has the form "\\SERVER", so Substring(2) strips the leading backslashes.
            // If the variable is unset, null is passed as the server.
            var logonServer = Environment.GetEnvironmentVariable("LogonServer");
            logonServer = logonServer?.Substring(2);
            if (helper.TryGetUserSID($@"{logOnEvent.Name}@{logOnEvent.Domain}", logonServer, out string sid))
            {
                // Writes the resolved SID back into the event, so later matching and new entries
                // use it.
                logOnEvent.Sid = sid;
                return true;
            }

            return false;
        }

        private bool IsEventCorrectAndUpdateEventIfNeeded(LogBaseEvent logEvent)
        {
            bool isValid = !logEvent.Name.EndsWith("$");
            //check if domain has been communicated in the event
            if (logEvent.Name.Contains("@"))
            {
                // Splits at the first "@": everything after it is the domain and everything before
                // it is the name.
                logEvent.Domain = logEvent.Name.Substring(logEvent.Name.IndexOf("@", StringComparison.InvariantCulture) + 1);
                logEvent.Name = logEvent.Name.Substring(0, logEvent.Name.IndexOf("@", StringComparison.InvariantCulture));
            }
            else
            {
                // A name without "@" keeps its short domain, which is expanded through the
                // directory.
                logEvent.Domain = GetFullDomainName(logEvent.Domain);
            }

            if (logEvent.Name.EndsWith("$"))
            {
                isValid = false;
            }

            return isValid;
        }

        /// <summary>
        /// If the lookup fails, the input is returned unchanged, so the event is still processed
        /// with the short name.
        /// </summary>
        private string GetFullDomainName(string domain)
        {
            string fullDomainName;
            if (helper.TryGetFullDomainName(domain, out fullDomainName))
            {
                AnotarLogger.Trace("Using full domain name {0}", fullDomainName);
            }
            else
            {
                fullDomainName = domain;
                AnotarLogger.Warn("Could not find full domain name, using {0}", domain);
            }

            return fullDomainName;
        }
    }
}
