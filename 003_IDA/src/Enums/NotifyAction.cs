/*
 * Kind of change reported to listeners: the manager raises TicketGranted for new or updated
 * entries and TicketLogout for removals.
 */
namespace IDA.Enums
{
    public enum NotifyAction
    {
        /// <summary>
        ///     New ticket granted
        /// </summary>
        TicketGranted,

        /// <summary>
        ///     Granted ticket renewed
        /// </summary>
        TicketGrantedRenew,

        /// <summary>
        ///     User was logged out
        /// </summary>
        TicketLogout
    }
}
