/*
 * Event payload pairing the affected user entry with whether access was granted or withdrawn.
 */
using System;
using IDA.Enums;

namespace IDA.Authentication
{
    public class UserHasChangedArgs : EventArgs
    {
        public UserHasChangedArgs(UserLoginInfo user, NotifyAction action)
        {
            User = user;
            Action = action;
        }

        public UserLoginInfo User { get; }

        public NotifyAction Action { get; }
    }
}
