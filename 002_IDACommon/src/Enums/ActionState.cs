/*
 * Verdict a filter rule applies to the addresses it covers.
 */
namespace IDA.Common.Enums
{
    public enum ActionState
    {
        Allow = 0,
        Deny = 1
    }
}
