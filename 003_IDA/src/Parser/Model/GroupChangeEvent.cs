/*
 * Group membership change record with no fields beyond the shared base.
 */
namespace IDA.Parser.Model
{
    public class GroupChangeEvent : LogBaseEvent
    {
    }
}
