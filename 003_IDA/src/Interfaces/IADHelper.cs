/*
 * Directory lookups the manager depends on: expanding short domain names, resolving user SIDs and
 * listing user groups.
 */
using System.Collections.Generic;
using IDA.Authentication;

namespace IDA.Interfaces
{
    public interface IADHelper
    {
        bool TryGetFullDomainName(string domainName, out string fullDomainName);

        bool TryGetUserSID(string username, string domainName, out string userId);

        IEnumerable<GroupInfo> GetUserGroups(string user, string domainName);
    }
}
