/*
 * Immutable value holding a user's SID, domain and name, and deriving the combined name used for
 * group lookups.
 */
namespace IDA.Authentication
{
    public struct AccountInfo
    {
        public AccountInfo(string sid, string domain, string name)
        {
            SID = sid;
            Domain = domain;
            Name = name;
        }

        public string SID { get; }

        public string Domain { get; }

        public string Name { get; }

        public string FullName => !(string.IsNullOrWhiteSpace(Name) || string.IsNullOrWhiteSpace(Domain)) ? $@"{Name}@{Domain}" : string.Empty;
    }
}
