/*
 * Extension helpers for a login record: they test whether it is still within its timeout, list its
 * group names, copy it with a new group list, and decide when a newer record differs enough to
 * count as a change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IDA.Authentication;

namespace IDA.Extensions
{
    public static class UserLoginInfoExtension 
    {
        public static bool IsUserStillAllowedToBeLogin(this UserLoginInfo info)
        {
            return IsUserStillAllowedToBeLogin(info, DateTime.Now);
        }

        /// <summary>
        /// A remaining time of exactly zero counts as expired, because the comparison is strictly
        /// greater than zero.
        /// </summary>
        public static bool IsUserStillAllowedToBeLogin(this UserLoginInfo info, DateTime time)
        {
            return info.GetRemainingTime(time) > TimeSpan.Zero;
        }
        
        public static TimeSpan GetRemainingTime(this UserLoginInfo info)
        {
            return info.GetRemainingTime(DateTime.Now);
        }

        public static IEnumerable<string> GetListOfGroupsAsStrings(this UserLoginInfo info)
        {
            // A null record or a null group list both yield an empty sequence, so callers can
            // enumerate without null checks.
            if (info?.Groups != null)
                return info.Groups.Select(x => x.Name);

            return new string[]{};
        }

        /// <summary>
        /// Keeps the account, IP address, timestamp and timeout, and swaps in the given groups; a
        /// null record gives null.
        /// </summary>
        public static UserLoginInfo GetUserInfoWithNewGroups(this UserLoginInfo info,
            IEnumerable<GroupInfo> groups)
        {
            if (info != null)
                return new UserLoginInfo(info.Account, groups, info.IpAddress, info.Timestamp, info.UserTimeout);

            return null;
        }

        public static bool HasGroupChangedOrTimePassed(this UserLoginInfo oldUser, UserLoginInfo newUser, TimeSpan timeNeedToPass)
        {
            // The boundary counts as changed: with an old timestamp of 10:00 and a period of 5
            // minutes, a new timestamp of 10:05 gives true.
            var changed = oldUser.Timestamp + timeNeedToPass <= newUser.Timestamp;

            if (!changed && (oldUser.Groups != null || newUser.Groups != null))
            {
                // If exactly one side has a null group list, the short-circuit returns true before
                // Except can see a null; otherwise a group present on only one side counts as a
                // change.
                changed = 
                    (oldUser.Groups == null && newUser.Groups != null) || (newUser.Groups == null && oldUser.Groups != null) 
                        || oldUser.Groups.Except(newUser.Groups).Any()
                    || newUser.Groups.Except(oldUser.Groups).Any();
            }

            return changed;
        }
    }
}
