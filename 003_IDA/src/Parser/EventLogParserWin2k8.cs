/*
 * Turns event XML text into typed entries for 2008-era event ids. Each Parse method calls one
 * shared reader and wraps its out values in the matching entry type. Every reader first parses the
 * text with GetXDocument, which strips namespaces. Group-change and Kerberos-style events are read
 * from Data elements selected by their Name attribute. Terminal-services events are read from the
 * Param1, Param3 and Param4 elements and the UserID attribute of Security. A reader that finds
 * required values missing or empty returns false, and the Parse method then returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.Eventing.Reader;
using System.Xml.Linq;
using IDA.Utils;


namespace IDA.Parser
{
    public class EventLogParserWin2k8 : EventLogParser
    {
        /// <summary>
        /// These names are matched against the Name attribute of Data elements. IP_ADDRESS and
        /// TARGET_SID are read only by ParseKerberosEvent, and MEMBER_NAME and MEMBER_SID only by
        /// ParseGroupChangeEvent.
        /// </summary>
        const string MEMBER_NAME = "MemberName";
        const string MEMBER_SID = "MemberSid";
        const string USER_NAME = "TargetUserName";
        const string DOMAIN_NAME = "TargetDomainName";
        const string IP_ADDRESS = "IpAddress";
        const string TARGET_SID = "TargetSid";

        public EventLogParserWin2k8()
        {
            // m_EventServiceGrant is not assigned here, so it stays 0 and
            // ParseKerberosServiceTicketEvent is reached only for event id 0.
            m_EventAuthGrant    = 4768;
            m_EventMemberAdd    = 4732;
            m_EventMemberRemove = 4733;
            m_EventTSVIPassigned = 103;
            m_EventTSVIPreleased = 104;
        }

        /// <summary>
        /// The add and remove methods share ParseGroupChangeEvent and differ only in the entry type
        /// they return, which is picked by the id that dispatched here.
        /// </summary>
        protected override ILogEventEntry ParseLocalGroupMemberAddedEvent(string eventLogEntry)
        {
            string user;
            string userSid;
            string domain;
            string group;

            if (ParseGroupChangeEvent(eventLogEntry, out user, out userSid, out domain, out group))
                return new LocalGroupMemberAddEvent { Group = group, User = user, UserSid = userSid, Domain = domain };

            return null;
        }

        protected override ILogEventEntry ParseLocalGroupMemberRemovedEvent(string eventLogEntry)
        {
            string user;
            string userSid;
            string domain;
            string group;

            if (ParseGroupChangeEvent(eventLogEntry, out user, out userSid, out domain, out group))
                return new LocalGroupMemberRemoveEvent
                           { Group = @group, User = user, UserSid = userSid, Domain = domain };

            return null;
        }

        protected override ILogEventEntry ParseKerberosAuthenticationTicketEvent(string eventLogEntry)
        {
            string username;
            string userSid;
            string domain;
            string ip;

            if (ParseKerberosEvent(eventLogEntry, out username, out userSid, out domain, out ip))
                return new KerberosAuthenticationTicketEvent { User = username + "@" + domain.ToLower(), UserSid = userSid, Domain = domain, Ip = ip };

            return null;
        }

        /// <summary>
        /// TryParseEventLogEntry never calls this method, so it runs only when a subclass invokes
        /// it.
        /// </summary>
        protected override ILogEventEntry ParseKerberosAuthenticationRenewEvent(string eventLogEntry)
        {
            string username;
            string userSid;
            string domain;
            string ip;

            if (ParseKerberosEvent(eventLogEntry, out username, out userSid, out domain, out ip))
                return new KerberosAuthenticationRenewEvent { User = username, UserSid = userSid, Domain = domain, Ip = ip };

            return null;
        }

        protected override ILogEventEntry ParseKerberosServiceTicketEvent(string eventLogEntry)
        {
            string username;
            string userSid;
            string domain;
            string ip;
            if (ParseKerberosEvent(eventLogEntry, out username, out userSid, out domain, out ip))
                return new KerberosServiceTicketEvent() { User = username, UserSid = userSid, Domain = domain, Ip = ip };

            return null;
        }

        /// <summary>
        /// The log-on and log-off methods reuse the Kerberos field reader, so they need
        /// TargetUserName and TargetSid in the XML. Like the renew method, TryParseEventLogEntry
        /// does not call them.
        /// </summary>
        protected override ILogEventEntry ParseUserLogOnEvent(string eventLogEntry)
        {
            string username;
            string userSid;
            string domain;
            string ip;
            if (ParseKerberosEvent(eventLogEntry, out username, out userSid, out domain, out ip))
                return new LogOnEvent() { User = username, UserSid = userSid, Domain = domain, Ip = ip };

            return null;
        }

        protected override ILogEventEntry ParseUserLogOffEvent(string eventLogEntry)
        {
            string username;
            string userSid;
            string domain;
            string ip;
            if (ParseKerberosEvent(eventLogEntry, out username, out userSid, out domain, out ip))
                return new LogOffEvent() { User = username, UserSid = userSid, Domain = domain, Ip = ip };

            return null;
        }

        /// <summary>
        /// The assigned and released methods share ParseTSVIP. Their entries log the user on or off
        /// when handled.
        /// </summary>
        protected override ILogEventEntry ParseTerminalServicesIPAssignedEvent(string eventLogEntry)
        {
            string user;
            string domain;
            string ip;
            string sid;

            if (ParseTSVIP(eventLogEntry, out user, out domain, out ip, out sid))
                return new TerminalServicesIPAssignedEvent() { User = user, Domain = domain, Ip = ip, UserSid = sid };

            return null;

        }

        protected override ILogEventEntry ParseTerminalServicesIPReleasedEvent(string eventLogEntry)
        {
            string user;
            string domain;
            string ip;
            string sid;

            if (ParseTSVIP(eventLogEntry, out user, out domain, out ip, out sid))
                return new TerminalServicesIPReleasedEvent() { User = user, Domain = domain, Ip = ip, UserSid = sid};

            return null;
        }

        /// <summary>
        /// Returns false only when one of the four Data fields is absent; an empty value still
        /// passes. Malformed XML throws from XDocument.Parse instead of returning false.
        /// </summary>
        private bool ParseGroupChangeEvent(string eventLogEntry, out string user, out string userSid, out string domain, out string group)
        {
            user     = string.Empty;
            domain = string.Empty;
            group    = string.Empty;
            userSid = string.Empty;

            XDocument logEntry = GetXDocument(eventLogEntry);

            //Search for all tags <Data>
            object memberName = logEntry.Descendants("Data").Where(node => node.Attribute("Name").Value == MEMBER_NAME)
                                .Select(node => node.Value)
                                .FirstOrDefault();

            object memberSid = logEntry.Descendants("Data").Where(node => node.Attribute("Name").Value == MEMBER_SID)
                               .Select(node => node.Value)
                               .FirstOrDefault();

            // In these events TargetUserName holds the group and becomes group, while the member
            // comes from MemberName.
            object userName = logEntry.Descendants("Data").Where(node => node.Attribute("Name").Value == USER_NAME)
                                 .Select(node => node.Value)
                                 .FirstOrDefault();

            object domainName = logEntry.Descendants("Data").Where(node => node.Attribute("Name").Value == DOMAIN_NAME)
                                 .Select(node => node.Value)
                                 .FirstOrDefault();

            if (memberName == null || memberSid == null || userName == null || domainName == null)
                return false;

            userSid = memberSid.ToString();
            user    = memberName.ToString();
            group   = userName.ToString();
            domain  = domainName.ToString();

            //user name contains @domain.com - remove domain name part
            if(user.Contains("@"))
            {
                domain = user.Substring(user.IndexOf("@") + 1);
                user =  user.Substring(0,user.IndexOf("@"));
            }
            return true;

        }

        /// <summary>
        /// Success requires a non-empty TargetUserName and TargetSid; the domain and IP address may
        /// be missing.
        /// </summary>
        private bool ParseKerberosEvent(string eventLogEntry, out string user, out string userSid, out string domain, out string ipAddress)
        {
            user  = string.Empty;
            domain = string.Empty;
            ipAddress = string.Empty;
            userSid = string.Empty;

            XDocument logEntry = GetXDocument(eventLogEntry);

            user = logEntry.Descendants("Data").Select(node => new {node, attribute = node.Attribute("Name")}).Where(e => e.attribute != null && e.attribute.Value == USER_NAME)
                                 .Select(e => e.node.Value)
                                 .FirstOrDefault();

            domain = logEntry.Descendants("Data").Select(node => new { node, attribute = node.Attribute("Name") }).Where(e => e.attribute != null && e.attribute.Value == DOMAIN_NAME)
                                 .Select(e => e.node.Value)
                                 .FirstOrDefault();
            // Any exception while reading IpAddress or TargetSid is swallowed. Whichever of them
            // was not yet assigned stays the empty string, so a SID that was never read fails the
            // check below.
            try
            {
                ipAddress = logEntry.Descendants("Data").Select(node => new { node, attribute = node.Attribute("Name") }).Where(e => e.attribute != null && e.attribute.Value == IP_ADDRESS)
                                  .Select(e => e.node.Value)
                                  .FirstOrDefault();
                userSid = logEntry.Descendants("Data").Select(node => new { node, attribute = node.Attribute("Name") }).Where(e => e.attribute != null && e.attribute.Value == TARGET_SID)
                                     .Select(e => e.node.Value)
                                     .FirstOrDefault();
            }
            catch
            {
            }
           

            if (string.IsNullOrEmpty(user) ||
                string.IsNullOrEmpty(userSid))
                return false;

            // Only an IPv4-mapped address ("::ffff:10.0.0.5") is cut to its IPv4 part.
            if (ipAddress.Contains(':') && ipAddress.Contains('.'))
                ipAddress = ipAddress.Remove(0, ipAddress.LastIndexOf(':') + 1);

            // An '@' in the user name replaces the TargetDomainName value with the suffix after
            // it. The search uses ordinal comparison, so culture rules do not affect it.
            if (user.Contains("@"))
            {
                domain = user.Substring(user.IndexOf("@", StringComparison.Ordinal) + 1);
                user = user.Substring(0, user.IndexOf("@", StringComparison.Ordinal));
            }
            return true;
        }

        /// <summary>
        /// Reads Param4 as user, Param3 as domain, Param1 as IP and the UserID attribute of the
        /// first Security element as SID, using only the first occurrence of each. All four
        /// elements must exist and every value must be non-empty.
        /// </summary>
        protected bool ParseTSVIP(string eventLogEntry, out string user, out string domain, out string ipAddress, out string sid)
        {
            user = string.Empty;
            domain = string.Empty;
            ipAddress = string.Empty;
            sid = string.Empty;

            XDocument logEntry = GetXDocument(eventLogEntry);

            if (!logEntry.Descendants("Param4").Any() ||
                !logEntry.Descendants("Param3").Any() ||
                !logEntry.Descendants("Param1").Any() ||
                !logEntry.Descendants("Security").Any())
                return false;

            var nodes = logEntry.Descendants("Security");
            var node = nodes.First();
            sid = node.Attribute("UserID").Value;

            user = logEntry.Descendants("Param4").ToList()[0].Value;
            domain = logEntry.Descendants("Param3").ToList()[0].Value;
            ipAddress = logEntry.Descendants("Param1").ToList()[0].Value;

            if (string.IsNullOrEmpty(user) ||
                string.IsNullOrEmpty(domain) ||
                string.IsNullOrEmpty(ipAddress) ||
                string.IsNullOrEmpty(sid))
                return false;

            return true;
        }

        /// <summary>
        /// Returns the record's Id when given an EventRecord, and -1 for any other object,
        /// including null.
        /// </summary>
        protected override long GetLogEventId(Object eventLogEntry)
        {
            long logId = -1;

            EventRecord evetLog = eventLogEntry as EventRecord;

            if (evetLog == null)
                return logId;
            return evetLog.Id;
        }

        /// <summary>
        /// Namespaces are stripped so that lookups by plain names such as Data, Param1 and Security
        /// match elements that carry a namespace in the raw XML.
        /// </summary>
        private XDocument GetXDocument(string logEntry)
        {

            XDocument document = XDocument.Parse(logEntry);
            document.StripNamespace();
            return document;
        }


       }
}
