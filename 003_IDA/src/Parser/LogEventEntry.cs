/*
 * Defines the event objects the parsers produce. Each HandleEvent applies its event to
 * AuthManager.Instance, and Equals and GetHashCode let callers detect repeated events. Logon-style
 * events skip entries with an empty User or Ip, or a User containing '$'. Group events skip only
 * an empty User. The Kerberos ticket and terminal-services assigned types inherit log-on handling,
 * and the terminal-services released type inherits log-off handling.
 */
using System;
using System.Linq;
using IDA.Parser;

namespace IDA.Parser
{
    public abstract class LogEventEntry : ILogEventEntry
    {
        public string User { get; set; }
        public string UserSid { get; set; }

        public virtual bool HandleEvent()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Two entries are equal only if their runtime types are identical and their User values
        /// match ignoring case; UserSid, Ip, Domain and Group are ignored. So a LogOnEvent and a
        /// KerberosServiceTicketEvent for the same user differ, while two LogOnEvents for Bob and
        /// bob are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            var cmp  = obj as LogEventEntry;
            if(cmp == null)
                return false;
            
            if (!GetType().Equals(obj.GetType()))
                return false;

            if(User == null && cmp.User != null)
                return false;

            if(User != null && cmp.User == null)
                return false;

            if(User == null && cmp.User == null)
                return true;

            if(User.ToLower().CompareTo(cmp.User.ToLower()) == 0)
                return true;

            return false;
        }

        /// <summary>
        /// The hash uses User without case, as Equals does, so "Bob" and "bob" hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            // A null User hashes as the text NULL, so two null-user entries, which Equals treats
            // as equal, also hash alike. The type-name prefix keeps different types apart.
            string str = User == null ? "NULL" : User.ToLower();
            return (GetType().ToString() + "|" + str).GetHashCode();
        }
    }

    public class LogOnEvent: LogEventEntry
    {
        public string Ip { get; set; }
        public string Domain { get; set; }

        public override bool HandleEvent()
        {
            // Entries with no user, no IP or a '$' in the user name are skipped, and true is
            // returned either way; the logoff and renew overrides apply the same rule.
            if (!String.IsNullOrEmpty(this.User) && !String.IsNullOrEmpty(this.Ip) && !this.User.Contains("$"))
            {
                AuthManager.Instance.LogOnUser(this);
            }

            return true;
        }
    }

    public class LogOffEvent : LogOnEvent
    {
        public override bool HandleEvent()
        {
            if (!String.IsNullOrEmpty(this.User) && !String.IsNullOrEmpty(this.Ip) && !this.User.Contains("$"))
            {
                AuthManager.Instance.LogOffUser(this);
            }

            return true;
        }
    }

    public class KerberosAuthenticationTicketEvent : LogOnEvent
    {
        
    }

    public class KerberosServiceTicketEvent : LogOnEvent
    {
    }

    public class KerberosAuthenticationRenewEvent: LogOnEvent
    {
        public override bool HandleEvent()
        {
            if (!String.IsNullOrEmpty(this.User) && !String.IsNullOrEmpty(this.Ip) && !this.User.Contains("$"))
            {
                AuthManager.Instance.RenewLogOn(this);
            }

            return true;
        }
    }

    public class LocalGroupMemberEvent : LogEventEntry
    {
        public string Group { get; set; }
        public string Domain { get; set; }

        /// <summary>
        /// Only the add and remove subclasses are handled; calling this on the base group type
        /// throws.
        /// </summary>
        public override bool HandleEvent()
        {
            throw new NotImplementedException();
        }
    }

    public class LocalGroupMemberAddEvent : LocalGroupMemberEvent
    {
        public override bool HandleEvent()
        {
            if (!string.IsNullOrEmpty(this.User))
            {
               AuthManager.Instance.AddUserToGroup(this);
            }

            return true;
        }
    }

    public class LocalGroupMemberRemoveEvent : LocalGroupMemberEvent
    {
        public override bool HandleEvent()
        {
            if (!string.IsNullOrEmpty(this.User))
            {
               AuthManager.Instance.RemoveUserFromGroup(this);
            }

            return true;
        }
    }

    //A user was assigned a TSVIP.
    public class TerminalServicesIPAssignedEvent : LogOnEvent
    {
        
    }
 
 
	//A TSVIP was released.
    public class TerminalServicesIPReleasedEvent : LogOffEvent
    {
    }
}
