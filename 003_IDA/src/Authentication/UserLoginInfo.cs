/*
 * Immutable record of one signed-in user at one IP address: account, groups, event time and
 * lifetime. Expiry is measured from the event's timestamp, not from when the entry was added.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace IDA.Authentication
{
    public class UserLoginInfo
    {
        public UserLoginInfo(AccountInfo account, IEnumerable<GroupInfo> groups, IPAddress ipAddress, DateTime timeStamp, TimeSpan timeout)
        {
            Account = account;
            Groups = groups;
            IpAddress = ipAddress;
            Timestamp = timeStamp;
            UserTimeout = timeout;
        }

        public AccountInfo Account { get; }

        public IEnumerable<GroupInfo> Groups { get; }

        public IPAddress IpAddress { get; }

        public TimeSpan UserTimeout { get; }

        public DateTime Timestamp { get; }

        /// <summary>
        /// A non-positive timeout yields zero. For example, with timestamp 10:00 and a 30-minute
        /// timeout, compareTime 10:20 gives 10 minutes, while 10:40 is clamped to zero.
        /// </summary>
        public TimeSpan GetRemainingTime(DateTime compareTime)
        {
            TimeSpan result = TimeSpan.Zero;
            if (UserTimeout > TimeSpan.Zero)
            {
                DateTime expectedTimeout = Timestamp + UserTimeout;
                TimeSpan remaining = expectedTimeout - compareTime;
                result = remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
            }

            return result;
        }
    }
}
