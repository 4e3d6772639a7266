using System;
using System.Linq;
using System.Diagnostics;
using IDA.Parser;
using IDA.Utils;

namespace IDA.Parser
{
    public class EventLogParserWin2k3 : EventLogParser
    {
        public EventLogParserWin2k3()
        {
            // -1 never equals a real event instance id, so the authentication branch is never
            // taken for this parser.
            m_EventAuthGrant    = -1; //kerberos authentication ticket request not available in Win2003
            m_EventServiceGrant = 673;
            m_EventMemberAdd    = 636;
            m_EventMemberRemove = 637;
        }

        protected override ILogEventEntry ParseLocalGroupMemberAddedEvent(string eventLogEntry)
        {
            string name;
            string group;

            // this method parses 636 events (which are all left in the event log)
            // so any success indicates the Add success
            if (ParseGroupChangeEvent(eventLogEntry, out name, out group))
                return new LocalGroupMemberAddEvent() { User = name, Group = group };

            return null;
        }

        protected override ILogEventEntry ParseLocalGroupMemberRemovedEvent(string eventLogEntry)
        {
            string name;
            string group;

            // this method parses 637 events (which are all left in the event log)
            // so any success indicates the remove success
            if (ParseGroupChangeEvent(eventLogEntry, out name, out group))
                return new LocalGroupMemberRemoveEvent() { User = name, Group = group };

            return null;
        }

        protected override ILogEventEntry ParseKerberosAuthenticationTicketEvent(string eventLogEntry)
        {
            string user;
            string ip;
            string domain;

            if (ParseKerberosEvent(eventLogEntry, out user, out ip, out domain))
                return new KerberosAuthenticationTicketEvent() { User = user, Ip = ip, Domain = domain };

            return null;
        }

        protected override ILogEventEntry ParseKerberosServiceTicketEvent(string eventLogEntry)
        {
            string user;
            string ip;
            string domain;

            if (ParseKerberosEvent(eventLogEntry, out user, out ip, out domain))
                return new KerberosServiceTicketEvent() { User = user, Ip = ip, Domain = domain };

            return null;
        }

        protected override ILogEventEntry ParseTerminalServicesIPAssignedEvent(string eventLogEntry)
        {
            throw new NotImplementedException();
        }

        protected override ILogEventEntry ParseTerminalServicesIPReleasedEvent(string eventLogEntry)
        {
            throw new NotImplementedException();
        }



        protected override long GetLogEventId(Object eventLog)
        {
            long logId = -1;

            EventLogEntry evetLog = eventLog as EventLogEntry;

            if (evetLog == null)
                return logId;
            return evetLog.InstanceId;
        }

        #region private static members
        /// <summary>
        /// Expects the entry split on "#$$#" with the group DN first and a "label: member" field
        /// second; fewer than two parts throws IndexOutOfRangeException.
        /// </summary>
        private bool ParseGroupChangeEvent(string logEntry, out string userName, out string groupName)
        {
            String[] arrLogEntry = logEntry.Split(new[] {"#$$#"}, StringSplitOptions.None);

            string domainName = "";

            // this creates the domain name from the group name (which is in the format of
            // CN=Administrators,CN=Builtin,DC=example,DC=com)
            string[] arrGroupName = arrLogEntry[0].Split(new[] { "," }, StringSplitOptions.None);
			
            // Each DC= component becomes a domain label, e.g.
            // "CN=Administrators,CN=Builtin,DC=example,DC=com" gives "example.com".
            foreach (string str in arrGroupName)
            {
                if (str.Contains("DC="))
                {
                    domainName += str.Substring(str.IndexOf("=") + 1) + ".";
                }
            }

            domainName = domainName.TrimEnd('.');


            // Keeps the text after the first colon, so "Member: x" yields "x"; with no colon
            // IndexOf is -1 and the whole field is kept.
            userName  = arrLogEntry[1].Substring(arrLogEntry[1].IndexOf(":")+1).Trim();

            //user name is in the form of S-1-5-21-119074852-3722422464-3490182938-1003,
            //so we should extract username + convert SID to human readable
            if (userName.Contains("{"))
            {
                // The length argument is the closing brace index minus 2, which equals the SID
                // length only when the opening brace sits at index 0.
                userName = userName.Substring(userName.IndexOf("{") + 1, userName.IndexOf("}") - 2);

                // A string that is not a valid SID throws here, and Translate throws when the SID
                // cannot be mapped to an account.
                System.Security.Principal.SecurityIdentifier sid = new System.Security.Principal.SecurityIdentifier(userName);

                userName = sid.Translate(typeof(System.Security.Principal.NTAccount)).ToString();

                if (userName.Contains(@"\"))
                    userName = userName.Substring(userName.IndexOf(@"\") + 1);
            }

            if (userName.Length > 0 && domainName.Length > 0)
                userName = userName.ToLower() + "@" +domainName.ToLower();

            // The group's name is the first CN of its DN, e.g. "Administrators".
            groupName = arrGroupName[0].Substring(arrGroupName[0].IndexOf("=") + 1);

            return true;
        }

        /// <summary>
        /// Fields: index 0 user, 1 domain, 6 client IP; fewer than seven parts or any empty field
        /// returns false.
        /// </summary>
        protected bool ParseKerberosEvent(string logEntry, out string user, out string clientIP, out string domain)
        {
            user     = String.Empty;
            clientIP = String.Empty;
            domain   = String.Empty;

            String[] arrLogEntry = logEntry.Split(new[] {"#$$#"}, StringSplitOptions.None);
            if (arrLogEntry.Length < 7)
                return false;
            


            user     = arrLogEntry[0];
            clientIP = arrLogEntry[6];
            domain   = arrLogEntry[1];
            
            //make sure we got all three
            if (String.IsNullOrEmpty(user) ||
                String.IsNullOrEmpty(clientIP) ||
                String.IsNullOrEmpty(domain))
                return false;

            // file formerly received the domain part of the username first, and the NetBIOS domain later
            if (user.Contains("@"))
            {
                domain = user.Substring(user.IndexOf("@") + 1);
                user = user.Substring(0, user.IndexOf("@"));
            }
            
            //ClientIP contains : on xp/win7 - removes the : part leaving just the ip
            if (clientIP.Contains("::"))
                clientIP = clientIP.Substring(clientIP.LastIndexOf(":") + 1);

            if (user.Length > 0 && domain.Length > 0)
                user = user.ToLower() + "@" + domain.ToLower();

            return true;
        }


        #endregion

    }
}
