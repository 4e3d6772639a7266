/*
 * One filter rule: an address ("a.b.c.d"), a range ("a-b") or a network ("a/nn"), written without
 * its +/- sign, with the action it applies and the comment shown beside it in the settings tool.
 */
using IDA.Common.Enums;

namespace IDA.Common.Models
{
    public class FilteredIp
    {
        public FilteredIp(string ipAddress, ActionState action)
        {
            IPAddress = ipAddress;
            IPFilterAction = action;
        }

        public string IPAddress { get; }

        public ActionState IPFilterAction { get; }

        public string Comment { get; set; }
    }
}
