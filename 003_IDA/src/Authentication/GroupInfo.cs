/*
 * Immutable pair of a group's SID and name, as returned by directory group lookups.
 */
namespace IDA.Authentication
{
    public struct GroupInfo
    {
        public GroupInfo(string sid, string name)
        {
            SID = sid;
            Name = name;
        }

        public string SID { get; }

        public string Name { get; }
    }
}
