/*
 * Two plain data holders. LoggedInUser pairs a user's name and SID with a log id and an address.
 * UserInfo describes an account, and its constructor starts an empty group list so callers can add
 * groups without a null check.
 */
using System;
using System.Collections.Generic;
using IDA.Parser;
using IDA.Utils;
using System.Security.Principal;

namespace IDA.Simulator
{
    class LoggedInUser
    {
        public String UserName { get; set; }
        public String UserSid { get; set; }
        public String LogId { get; set; }
        public String IpAddress { get; set; }
    }
    class UserInfo
    {
        public String UserName { get; set; }
        public String UserSid { get; set; }
        public String DisplayName { get; set; }
        public IList<string> Groups { get; set; }
        
        public UserInfo(string userName, string displayName, string sid)
        {
            this.UserName = userName;
            this.UserSid = sid;
            this.DisplayName = displayName;
            this.Groups = new List<string>();
        }
    }
}
