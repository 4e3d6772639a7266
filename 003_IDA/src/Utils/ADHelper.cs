/*
 * Performs directory lookups: full domain names, user SIDs and group memberships. Groups are read
 * from the user's domain by account name and, when enabled, from the forest global catalog by
 * principal name. The tokenGroups SIDs are expanded into group names with one extra search per
 * SID. Most failures are logged and turned into false or empty results instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using IDA.Authentication;
using IDA.Interfaces;
using NLog;

namespace IDA.Utils
{
    internal class ADHelper : IADHelper
    {
        private static Logger AnotarLogger = NLog.LogManager.GetLogger("IDA.Utils.ADHelper");

        /// <summary>
        /// Attribute names used when a group is looked up by its SID.
        /// </summary>
        private const string ADObjectSid = "objectSid";
        private const string ADName = "name";
        private readonly bool globalCatalogEnabled;
        /// <summary>
        /// Comes from the service's global catalog lookup and may be empty or hold the same domain
        /// more than once.
        /// </summary>
        private readonly List<string> globalCatalogServers;

        public ADHelper(bool globalCatalogEnabled, List<string> globalCatalogServers)
        {
            this.globalCatalogEnabled = globalCatalogEnabled;
            this.globalCatalogServers = globalCatalogServers;
        }

        /// <summary>
        /// Only ActiveDirectoryObjectNotFoundException is caught, so other directory errors reach
        /// the caller. On success the domain's own name is returned.
        /// </summary>
        public bool TryGetFullDomainName(string domainName, out string fullDomainName)
        {
            AnotarLogger.Trace($"Method: '{System.Reflection.MethodBase.GetCurrentMethod()}'. " + "Trying to get the full domain name for domain {0}", domainName);
            try
            {
                var context = new DirectoryContext(DirectoryContextType.Domain, domainName);
                var domain = System.DirectoryServices.ActiveDirectory.Domain.GetDomain(context);
                if (domain != null)
                {
                    fullDomainName = domain.Name;
                    return true;
                }
            }
            catch (ActiveDirectoryObjectNotFoundException e)
            {
                AnotarLogger.ErrorException($"Method: '{System.Reflection.MethodBase.GetCurrentMethod()}'. " + $"Failed to get full domain name: {e.Message}", e);
            }

            fullDomainName = null;
            return false;
        }

        /// <summary>
        /// A blank user name returns false without contacting the directory. Any exception during
        /// the lookup is logged and also gives false.
        /// </summary>
        public bool TryGetUserSID(string username, string domainName, out string userId)
        {
            try
            {
                if (!String.IsNullOrWhiteSpace(username))
                {
                    AnotarLogger.Trace($"Method: '{System.Reflection.MethodBase.GetCurrentMethod()}'. " + "Trying to get SID for user {0} from computer {1}", username, domainName);
                    using (var ctx = new PrincipalContext(ContextType.Domain, domainName))
                    {
                        using (var user = UserPrincipal.FindByIdentity(ctx, username))
                        {
                            if (user != null)
                            {
                                userId = user.Sid.ToString();
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                AnotarLogger.ErrorException($"Method: '{System.Reflection.MethodBase.GetCurrentMethod()}'. " + $"Failed to get user SID: {e.Message}", e);
            }

            userId = null;
            return false;
        }

        /// <summary>
        /// Domain groups come first, followed by global catalog groups. Duplicates are removed
        /// according to GroupInfo's equality.
        /// </summary>
        public IEnumerable<GroupInfo> GetUserGroups(string user, string domainName)
        {
            var lstGroupNamesGc = new List<GroupInfo>();
            var lstGroupNames = GetUserGroups(user, domainName, false).ToList();

            if (globalCatalogEnabled)
            {
                // Runs one catalog query per list entry. The private overload uses the forest root
                // when gcEnabled is true, so the entry's value does not change the query.
                globalCatalogServers.ForEach(x => lstGroupNamesGc.AddRange(GetUserGroups(user, x, true)));
            }
            
            lstGroupNames.AddRange(lstGroupNamesGc);

            return lstGroupNames.Distinct();
        }

        /// <summary>
        /// With gcEnabled the search starts at the forest global catalog and matches
        /// userPrincipalName against the full user string. Otherwise it starts at the given domain
        /// over LDAP and matches samAccountName against the name without its domain part. Only
        /// COMException is caught, and the groups found before it are returned.
        /// </summary>
        private IEnumerable<GroupInfo> GetUserGroups(string user, string domainName, bool gcEnabled)
        {
            AnotarLogger.Trace($"Method: '{System.Reflection.MethodBase.GetCurrentMethod()}'. " + "Trying to get groups for user {0} from computer {1}", user, domainName);
            var result = new List<GroupInfo>();
            using (DirectoryEntry root = new DirectoryEntry(
                gcEnabled ?
                "GC://" + Forest.GetCurrentForest().Name :
                "LDAP://" + domainName)
                )
            {
                root.AuthenticationType = AuthenticationTypes.Secure;
                var searcher = new DirectorySearcher();
                searcher.SearchRoot = root;
                // Filter values are escaped, so characters such as * or ( in a user name cannot
                // change the filter's meaning.
                searcher.Filter = gcEnabled ? $"(userPrincipalName={EscapeFilterValue(user)})" : $"(samAccountName={EscapeFilterValue(GetUsername(user))})";
                searcher.PropertiesToLoad.Add("displayName");

                try { 
                    var searchResult = searcher.FindOne();
                    if (searchResult != null)
                    {
                        using (DirectoryEntry dirEntry = searchResult.GetDirectoryEntry())
                        {
                            // tokenGroups is a constructed attribute, so it has to be requested with
                            // RefreshCache before Properties can return it. It holds the binary SIDs
                            // of all security groups, nested ones included.
                            dirEntry.RefreshCache(new string[] { "tokenGroups" });
                            foreach (byte[] resultBytes in dirEntry.Properties["tokenGroups"])
                            {
                                // The SID bytes start at offset 0 of each value.
                                SecurityIdentifier sid = new SecurityIdentifier(resultBytes, 0);
                                // Use SID to finally get the group name etc
                                DirectorySearcher sIDsearcher = new DirectorySearcher();
                                sIDsearcher.SearchRoot = root;
                                // A directory filter accepts the string SID form, so each group is
                                // found under the same root by its objectSid. A SID with no matching
                                // object is skipped.
                                sIDsearcher.Filter = $"({ADObjectSid}={sid.Value})";
                                sIDsearcher.PropertiesToLoad.Add(ADName);
                                sIDsearcher.PropertiesToLoad.Add(ADObjectSid);
                                SearchResult result2 = sIDsearcher.FindOne();
                                if (result2 != null)
                                {
                                    result.Add(new GroupInfo(new SecurityIdentifier((byte[])result2.Properties[ADObjectSid][0], 0).ToString(), (string)result2.Properties[ADName][0]));
                                }
                            }
                        }
                    }
                }
                catch (COMException e)
                {
                    AnotarLogger.ErrorException($"Method: '{System.Reflection.MethodBase.GetCurrentMethod()}'. " + $"Failed to get groups for {user} and with error message: {e.Message}", e);
                }
            }
            
            return result;
        }

        /// <summary>
        /// Removes the domain part of the name. "CORP\\alice" and "alice@corp" both become "alice".
        /// A backslash is checked before '@'.
        /// </summary>
        private static string GetUsername(string name)
        {
            if (name.Contains("\\"))
            {
                return name.Substring(name.IndexOf("\\") + 1);
            }
            else if (name.Contains("@"))
            {
                return name.Substring(0, name.IndexOf("@"));
            }
            return name;
        }

        /// <summary>
        /// Escapes the characters that have special meaning in a directory search filter, so
        /// "a*(b)" becomes "a\2a\28b\29". Null is returned unchanged.
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            if (value == null)
            {
                return value;
            }

            var escaped = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    // The backslash is escaped like the other characters, so an escaped value is
                    // never read as the start of an escape.
                    case '\\': escaped.Append(@"\5c"); break;
                    case '*': escaped.Append(@"\2a"); break;
                    case '(': escaped.Append(@"\28"); break;
                    case ')': escaped.Append(@"\29"); break;
                    case '\0': escaped.Append(@"\00"); break;
                    default: escaped.Append(c); break;
                }
            }
            return escaped.ToString();
        }
    }
}
