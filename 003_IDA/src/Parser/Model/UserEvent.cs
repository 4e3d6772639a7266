/*
 * Logon record that adds the client address and a virtual IP flag; IsLogin is fixed at
 * construction and defaults to true.
 */
using System.Net;

namespace IDA.Parser.Model
{
    public class UserEvent : LogBaseEvent
    {
        public UserEvent() : this(true){ }

        public UserEvent(bool isLogin)
        {
            IsLogin = isLogin;
        }

        public IPAddress IpAddress { get; set; }

        public bool IsLogin { get; }

        public bool IsVirtualIp { get; set; }
    }
}
