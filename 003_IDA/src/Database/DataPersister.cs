/*
 * Stores logged-in user records (AwarnessInfo rows) in a local SQLite file through NHibernate and
 * turns them into login messages. A single shared instance builds the session factory once,
 * updating the schema to match the automapped model. Each public method that touches the database
 * opens its own session while holding a lock on that factory, so database work from different
 * threads runs one call at a time. UpdateDb inserts or refreshes a row keyed by user SID (or user
 * name on Windows Server 2003) plus IP address, and RemoveFromDb deletes such a row. GetLoginList
 * drops rows whose timeout has passed and formats the rest through MessageHelper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IDA.Database.Models;
using FluentNHibernate.Cfg.Db;
using FluentNHibernate.Cfg;
using FluentNHibernate.Automapping;
using FluentNHibernate.Automapping.Alterations;
using NHibernate;
using NHibernate.Tool.hbm2ddl;
using NHibernate.Cfg;
using System.DirectoryServices.AccountManagement;
using IDA.Utils;
using IDA.Message;

namespace IDA.Database
{
    partial class DataPersister
    {
        /// <summary>
        /// Created on first read of Instance; the constructor is also public, so each direct
        /// construction builds its own factory.
        /// </summary>
        private static DataPersister m_instance;
        /// <summary>
        /// Built once in Init and never replaced; it also serves as the lock object that serializes
        /// every database call in this class.
        /// </summary>
        private ISessionFactory m_sessionFactory;

        public DataPersister()
        {
            // Because the factory is built here, a failed database setup makes construction itself
            // throw.
            Init();
        }

        public static DataPersister Instance
        {
            get
            {
                if (m_instance == null)
                {
                    m_instance = new DataPersister();
                }
                return m_instance;
            }
        }

        private void Init()
        {
            try
            {
                m_sessionFactory = BuildSessionFactory();
            }
            catch (System.Exception e)
            {
                // The failure goes to the console and to the Windows event log under the
                // application's source, and is then rethrown so the caller of the constructor sees
                // it.
                ConsoleHelper.ErrorLine(e.ToString());
                System.Diagnostics.EventLog.WriteEntry(IDA.Instance.EventLogSource, e.ToString(), System.Diagnostics.EventLogEntryType.Error);
                throw;
            }
        }

        private ISessionFactory BuildSessionFactory()
        {
            ConsoleHelper.InfoLine("Building nHibernate session factory...");
            var model = CreateMappings();
            // Opens or creates ida.db3 relative to the process's current directory, maps the model
            // from CreateMappings, and runs BuildSchema on the configuration before the factory is
            // built.
            return Fluently.Configure()
                .Database(
                    SQLiteConfiguration.Standard
                        .UsingFile("ida.db3")
                )
                .Mappings(m => m.AutoMappings.Add(model))
                .ExposeConfiguration(BuildSchema)
                .BuildSessionFactory();
        }

        private void BuildSchema(Configuration config)
        {
            // Execute(false, true) skips printing the DDL script and applies the changes directly,
            // adding missing tables and columns to the existing file without dropping stored rows.
            new SchemaUpdate(config)
                .Execute(false, true);
        }


        public void RemoveFromDb(string userSid, string userName, string ipAddress)
        {
            // Windows Server 2003 rows are matched by user name and IP, and other versions by SID
            // and IP, so the required arguments differ; on 2003 only the user name is checked
            // here.
            if (VersionHelper.is2k3)
            {
                if (string.IsNullOrWhiteSpace(userName))
                {
                    ConsoleHelper.ErrorLine("Can't remove user information from database. Either username or ip address is invalid: User({0},{1})", userName, ipAddress);
                    return;
                }
            }
            else
            {
                if (string.IsNullOrWhiteSpace(userSid) || string.IsNullOrWhiteSpace(ipAddress))
                {
                    ConsoleHelper.ErrorLine("Can't remove user information from database. Either user sid or ip address is invalid: User({0},{1})", userName, ipAddress);
                    return;
                }
            }

            // Holding the factory lock keeps this delete from interleaving with updates and with
            // the expiry sweep in GetLoginList.
            lock (m_sessionFactory)
            {
                ConsoleHelper.InfoLine("\tRemoving user '{0}' from database", userSid);
                try
                {
                    using (var session = m_sessionFactory.OpenSession())
                    using (var tx = session.BeginTransaction())
                    {
                        AwarnessInfo user = null;
                        if (VersionHelper.is2k3)
                        {
                            user = session.CreateCriteria(typeof(AwarnessInfo))
                                .Add(NHibernate.Criterion.Restrictions.Eq("Username", userName))  // 2K3 have a issue with building logon sid.
                                .Add(NHibernate.Criterion.Restrictions.Eq("IpAddress", ipAddress))
                                .SetMaxResults(1)
                                .UniqueResult<AwarnessInfo>();
                        }
                        else
                        {
                            user = session.CreateCriteria(typeof(AwarnessInfo))
                                .Add(NHibernate.Criterion.Restrictions.Eq("UserSid", userSid))
                                .Add(NHibernate.Criterion.Restrictions.Eq("IpAddress", ipAddress))
                                .SetMaxResults(1)
                                .UniqueResult<AwarnessInfo>();
                        }
                        // Only the first match is deleted; when none exists, the transaction is
                        // disposed without a commit and nothing changes.
                        if (user != null)
                        {
                            session.Delete(user);
                            tx.Commit();
                            ConsoleHelper.InfoLine("DB-Remove: {0}", userName);
                        }
                        else
                        {
                            return;
                        }
                    }
                }
                catch (System.Exception e)
                {
                    // Errors are logged and swallowed, so callers get no signal that the row may
                    // still be present.
                    ConsoleHelper.Error("Failed to remove user '{0}'", userName);
                    ConsoleHelper.Error(e.ToString());
                }
            }
        }

        public void UpdateDb(AwarnessInfo userInfo)
        {
            // This uses the same keying rule as RemoveFromDb: 2003 needs only a user name, and
            // other versions need both name and SID. IpAddress is dereferenced below before the
            // try block, so a null address throws to the caller instead of being logged.
            if (VersionHelper.is2k3)
            {
                if (string.IsNullOrWhiteSpace(userInfo.Username))
                {
                    ConsoleHelper.ErrorLine("Can't update user information in database. User name is invalid.");
                    return;
                }
            }
            else
            {
                if (string.IsNullOrWhiteSpace(userInfo.Username) || string.IsNullOrWhiteSpace(userInfo.UserSid))
                {
                    ConsoleHelper.ErrorLine("Can't update user information in database. Either user name or user sid is invalid.");
                    return;
                }
            }

            // Missing groups are allowed; they are stored as an empty list when an existing row is
            // updated.
            if (userInfo.Groups == null)
            {
                ConsoleHelper.WarnLine("\tUser '{0}' doesn't belong to any groups", userInfo.Username);
            }

            Console.WriteLine(string.Format("Add to DB - UserName: {0} IP: {1} ", userInfo.Username, userInfo.IpAddress));
            ConsoleHelper.InfoLine("Updating user '{0}@{1}' belonging to groups '{2}' in database", userInfo.Username, userInfo.IpAddress.ToString(),
                userInfo.Groups != null ? string.Join(",", userInfo.Groups.ToArray()) : string.Empty);

            lock (m_sessionFactory)
            {
                try
                {
                    using (var session = m_sessionFactory.OpenSession())
                    using (var tx = session.BeginTransaction())
                    {
                        // Query the current logged in users
                        AwarnessInfo user = null;

                        if (VersionHelper.is2k3)
                        {
                            user = session.CreateCriteria(typeof(AwarnessInfo))
                                .Add(NHibernate.Criterion.Restrictions.Eq("Username", userInfo.Username))  // 2K3 have a issue with building logon sid.
                                .Add(NHibernate.Criterion.Restrictions.Eq("IpAddress", userInfo.IpAddress.ToString()))
                                .SetMaxResults(1)
                                .UniqueResult<AwarnessInfo>();
                        }
                        else
                        {
                            user = session.CreateCriteria(typeof(AwarnessInfo))
                                .Add(NHibernate.Criterion.Restrictions.Eq("UserSid", userInfo.UserSid))
                                .Add(NHibernate.Criterion.Restrictions.Eq("IpAddress", userInfo.IpAddress.ToString()))
                                .SetMaxResults(1)
                                .UniqueResult<AwarnessInfo>();
                        }

                        // Timeout is in seconds, and newTimeout is only used for logging. For
                        // example, a Timeout of 3600 at 10:00:00 logs an expiry of 11:00:00.
                        DateTime currentDt = DateTime.Now;
                        string newTimeout = currentDt.AddSeconds(userInfo.Timeout).ToString("yyyy-MM-dd HH:mm:ss");
                        if (user == null)
                        {
                            // With no matching row, the caller's object itself is saved as a new
                            // entity, keeping whatever Timestamp and Groups it already carries;
                            // only the update path stamps the current time.
                            user = userInfo;
                            // Log login
                            ConsoleHelper.InfoLine("DB-Add   : {0} ({1}) Timeout: {2}", userInfo.Username, userInfo.IpAddress.ToString(), newTimeout);
                        }
                        else
                        {
                            user.Username = userInfo.Username;
                            user.IpAddress = userInfo.IpAddress.ToString();
                            user.Timeout = userInfo.Timeout;
                            // A fresh list is assigned rather than the caller's own, and a null
                            // Groups becomes an empty list.
                            user.Groups = new List<string>(userInfo.Groups ?? new List<string>());
                            // Resetting the timestamp restarts the expiry window that GetLoginList
                            // computes as Timestamp plus Timeout.
                            user.Timestamp = currentDt;
                            // Log Update
                            ConsoleHelper.InfoLine("DB-Update: " + userInfo.Username + " (" + userInfo.IpAddress.ToString() + ")  Timeout: " + newTimeout);
                        }
                        session.SaveOrUpdate(user);
                        tx.Commit();
                    }
                }
                catch (System.Exception e)
                {
                    ConsoleHelper.Error("Failed to update user '{0}'", userInfo.Username);
                    ConsoleHelper.Error(e.ToString());
                }
            }
        }


        /// <summary>
        /// This overload ignores the Windows version. It always requires both user name and SID and
        /// always looks rows up by SID and IP; the remaining steps match the other UpdateDb.
        /// </summary>
        public void UpdateDb(AwarnessInfo userInfo, bool test)
        {
           
            if (string.IsNullOrWhiteSpace(userInfo.Username) || string.IsNullOrWhiteSpace(userInfo.UserSid))
            {
                ConsoleHelper.ErrorLine("Can't update user information in database. Either user name or user sid is invalid.");
                return;
            }
            
            if (userInfo.Groups == null)
            {
                ConsoleHelper.WarnLine("\tUser '{0}' doesn't belong to any groups", userInfo.Username);
            }

            Console.WriteLine(string.Format("Add to DB - UserName: {0} IP: {1} ", userInfo.Username, userInfo.IpAddress));
            ConsoleHelper.InfoLine("Updating user '{0}@{1}' belonging to groups '{2}' in database", userInfo.Username, userInfo.IpAddress.ToString(),
                userInfo.Groups != null ? string.Join(",", userInfo.Groups.ToArray()) : string.Empty);

            lock (m_sessionFactory)
            {
                try
                {
                    using (var session = m_sessionFactory.OpenSession())
                    using (var tx = session.BeginTransaction())
                    {
                        // Query the current logged in users
                        AwarnessInfo user = null;
                        user = session.CreateCriteria(typeof(AwarnessInfo))
                            .Add(NHibernate.Criterion.Restrictions.Eq("UserSid", userInfo.UserSid))
                            .Add(NHibernate.Criterion.Restrictions.Eq("IpAddress", userInfo.IpAddress.ToString()))
                            .SetMaxResults(1)
                            .UniqueResult<AwarnessInfo>();
                        
                        DateTime currentDt = DateTime.Now;
                        string newTimeout = currentDt.AddSeconds(userInfo.Timeout).ToString("yyyy-MM-dd HH:mm:ss");
                        if (user == null)
                        {
                            user = userInfo;
                            // Log login
                            ConsoleHelper.InfoLine("DB-Add   : {0} ({1}) Timeout: {2}", userInfo.Username, userInfo.IpAddress.ToString(), newTimeout);
                        }
                        else
                        {
                            user.Username = userInfo.Username;
                            user.IpAddress = userInfo.IpAddress.ToString();
                            user.Timeout = userInfo.Timeout;
                            user.Groups = new List<string>(userInfo.Groups ?? new List<string>());
                            user.Timestamp = currentDt;
                            // Log Update
                            ConsoleHelper.InfoLine("DB-Update: " + userInfo.Username + " (" + userInfo.IpAddress.ToString() + ")  Timeout: " + newTimeout);
                        }
                        session.SaveOrUpdate(user);
                        tx.Commit();
                    }
                }
                catch (System.Exception e)
                {
                    ConsoleHelper.Error("Failed to update user '{0}'", userInfo.Username);
                    ConsoleHelper.Error(e.ToString());
                }
            }
        }


    
        public System.Collections.Generic.IList<AwarnessInfo> GetLogggedInUsers()
        {
            lock (m_sessionFactory)
            {
                System.Collections.Generic.IList<AwarnessInfo> users = null;
                try
                {
                    using (var session = m_sessionFactory.OpenSession())
                    {
                        // Query the current logged in users
                        users = session.CreateCriteria(typeof(AwarnessInfo)).List<AwarnessInfo>();
                        // Enumerates every user's Groups while the session is still open, so any
                        // lazily loaded collection is filled before the entities are returned
                        // outside the session.
                        users.SelectMany(x => x.Groups).ToList();
                    }
                }
                catch (System.Exception e)
                {
                    ConsoleHelper.Error("Failed to retrieve user list ");
                    ConsoleHelper.Error(e.ToString());
                }
                if (users != null)
                {
                    ConsoleHelper.InfoLine("Users already logged in {0}", users.Count);
                }
                // Returns null, not an empty list, when the query failed.
                return users;
            }
        }

     
        public System.Collections.Generic.List<string> GetLoginList(int lproto)
        {
            var loginList = new System.Collections.Generic.List<string>();
            lock (m_sessionFactory)
            {
                try
                {
                    using (var session = m_sessionFactory.OpenSession())
                    using (var tx = session.BeginTransaction())
                    {
                        // Query the current logged in users
                        var users = session.CreateCriteria(typeof(AwarnessInfo)).List<AwarnessInfo>();

                        foreach (AwarnessInfo user in users)
                        {
                            // Expiry is Timestamp plus Timeout seconds. A row at or past it is
                            // deleted in this same transaction, which is committed only after the
                            // whole loop.
                            DateTime timeout = user.Timestamp;
                            timeout = timeout.AddSeconds(user.Timeout);

                            if (System.DateTime.Now >= timeout)
                            {
                                ConsoleHelper.InfoLine("DB-Timeout: Remove " + user.Username);
                                session.Delete(user);
                            }
                            else
                            {
                                // Group names are joined with commas and the trailing comma is
                                // trimmed, so Admins and Users give "Admins,Users".
                                string groups = string.Empty;
                                foreach (string g in user.Groups)
                                {
                                    groups += g + ",";
                                }
                                groups = groups.TrimEnd(',');
                                // Builds a line of the form %%USER%% "<name>" %%GRP%% IP "<ip>"
                                // TMOUT "<seconds>", while the group list goes separately to
                                // MessageHelper.
                                string resultStr = "%%USER%% \"" + user.Username + "\" %%GRP%% ";
                                resultStr += "IP \"" + user.IpAddress + "\" ";
                                // Calculate time left
                                DateTime dtr = user.Timestamp;
                                dtr = dtr.AddSeconds(user.Timeout);
                                // Ticks are 100-nanosecond units, so dividing by 10,000,000 gives
                                // whole seconds left, truncated. For example, Timestamp 10:00:00,
                                // Timeout 3600 and now 10:15:00.5 give 2699.5 s, sent as 2699.
                                // Rows reaching this point are unexpired, so the difference is
                                // already positive.
                                long left = dtr.Ticks;
                                DateTime dt = DateTime.Now;
                                left = Math.Abs(left - dt.Ticks);
                                left = left / 10000000;
                                resultStr += "TMOUT \"" + left + "\"";

                                // Parse and Create messages
                                MessageHelper mh = new MessageHelper();
                                List<string> mStrList = new List<string>();
                                // BuildMessageStrings may return several messages for one user;
                                // all are appended in order, and lproto is passed through
                                // unchanged.
                                mStrList = mh.BuildMessageStrings(resultStr, groups, lproto);
                                foreach (string singleMsg in mStrList)
                                {
                                    loginList.Add(singleMsg);
                                }
                            }
                        }

                        // Commits the deletions of expired rows. If any step above throws, none of
                        // them are kept, and loginList holds only the messages built before the
                        // failure.
                        tx.Commit();
                    }
                }
                catch (System.Exception e)
                {
                    ConsoleHelper.Error("Failed to retrieve user list ");
                    ConsoleHelper.Error(e.ToString());
                }
            }
            // The list is returned even after a failure, possibly empty or partial.
            ConsoleHelper.InfoLine("Users list sent to core {0}", string.Join(",", loginList.ToArray()));
            return loginList;
        }
    }
}
