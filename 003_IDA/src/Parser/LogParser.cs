/*
 * Turns raw Windows event records into user logon/logoff objects and group-change objects, and
 * supplies the event-log queries that feed them. A caller first gets live or read-back queries
 * from GetLogQueries or GetHistoryLogQueries. It then hands each EventRecord to TryParseUserEvent
 * or TryParseGroupChangeEvent. User events are routed by event ID to ParseTSVIP or ParseLogon, and
 * both send the client address through TryGetValidIp, where the constructor's filter list and
 * default action decide whether it is accepted. Every parse path reports rejection or failure as
 * false or null rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using System.Xml.Linq;
using NetTools;
using IDA.Common.Enums;
using IDA.Common.Models;
using IDA.EventMonitor;
using IDA.Extensions;
using IDA.Interfaces;
using IDA.Parser.Model;
using NLog;

namespace IDA.Parser
{
    public class LogParser : ILogParser
    {
        /// <summary>
        /// Trace messages are built inside lambdas and invoked only after IsTraceEnabled is
        /// checked, so formatting costs nothing when tracing is off.
        /// </summary>
        private static readonly Logger AnotarLogger = LogManager.GetLogger("IDA.Parser.LogParser");

        /// <summary>
        /// Values of the Name attribute on event Data elements; each lookup below matches one of
        /// these exactly and case-sensitively.
        /// </summary>
        private const string MemberName = nameof(MemberName);
        private const string MemberSid = nameof(MemberSid);
        private const string UserName = "TargetUserName";
        private const string DomainName = "TargetDomainName";
        private const string IpAddress = nameof(IpAddress);
        private const string TargetSid = "TargetSid";
        private const string LogonType = nameof(LogonType);
        private const string IpPort = nameof(IpPort);

        /// <summary>
        /// Source name used by CanBeDisabled and by both query builders; the log path used in the
        /// queries adds "/Admin" while this source name does not.
        /// </summary>
        private const string TSVIP_Log = "Microsoft-Windows-TerminalServices-TSAppSrv-TSVIP";
        private const string SecurityLog = "Security";

        /// <summary>
        /// Event IDs routed by TryParseUserEvent; only LogonId triggers the logon-type and port
        /// checks in ParseLogon.
        /// </summary>
        private const int KerberosLogonId = 4768;
        private const int LogonId = 4624;
        private const int LocalMemberAddId = 4732;
        private const int LocalMemberRemoveId = 4733;
        private const int GlobalMemberAddId = 4728;
        private const int GlobalMemberRemoveId = 4729;
        private const int UniversalMemberAddId = 4756;
        private const int UniversalMemberRemoveId = 4757;
        /// <summary>
        /// Virtual IP IDs are parsed and queried only when enableVirtualIp is true; 103 produces a
        /// login event and 104 produces a logout.
        /// </summary>
        private const int TSVIPAssignedId = 103;
        private const int TSVIPReleasedId = 104;

        /// <summary>
        /// Only these IDs are accepted by TryParseGroupChangeEvent; any other ID returns false
        /// before the XML is parsed.
        /// </summary>
        private static readonly int[] GroupChangedEvents =
        {
            LocalMemberAddId,
            LocalMemberRemoveId,
            GlobalMemberAddId,
            GlobalMemberRemoveId,
            UniversalMemberAddId,
            UniversalMemberRemoveId
        };

        /// <summary>
        /// Set once in the constructor and read by every parse and query method, so one instance
        /// applies a fixed filter configuration.
        /// </summary>
        private readonly bool enableVirtualIp;
        private readonly IList<FilteredIp> ipAddresses;
        private readonly ActionState defaultAction;

        /// <summary>
        /// Virtual IP on, no filters and Allow as the default: every parsable, non-loopback IPv4
        /// address passes TryGetValidIp.
        /// </summary>
        public LogParser() : this(true, new List<FilteredIp>(), ActionState.Allow) { }

        public LogParser(bool enableVirtualIp, IList<FilteredIp> iPAddresses, ActionState defaultAction)
        {
            this.enableVirtualIp = enableVirtualIp;
            // A null list is rejected here so TryGetValidIp can enumerate it without checks; an
            // empty list means defaultAction alone decides.
            ipAddresses = iPAddresses ?? throw new ArgumentNullException(nameof(iPAddresses));
            this.defaultAction = defaultAction;
        }

        public bool TryParseGroupChangeEvent(EventRecord eventLog, out GroupChangeEvent group)
        {
            group = null;
            try
            {
                if (!GroupChangedEvents.Contains(eventLog.Id))
                {
                    return false;
                }

                AnotarLogger.Trace("Parsing group change event");

                // The Data lookups below read Attribute("Name").Value without a null check, so a
                // Data element lacking Name throws, ends in the catch below and returns false.
                var doc = eventLog.ToXml().ParseXmlAndStripNamespace();

                var userName = doc.Descendants("Data")
                    .Where(node => node.Attribute("Name").Value == MemberName)
                    .Select(node => node.Value).FirstOrDefault();

                // MemberName only gates the event; the Name and Domain stored come from the
                // TargetUserName and TargetDomainName fields read afterwards.
                if (string.IsNullOrEmpty(userName))
                {
                    Func<string> message = () => $"Couldn't find user in group event. {eventLog?.Id}, on time {eventLog?.TimeCreated}";
                    if (AnotarLogger.IsTraceEnabled) AnotarLogger.Trace(message());
                    return false;
                }

                var sid = doc.Descendants("Data")
                    .Where(node => node.Attribute("Name").Value == MemberSid)
                    .Select(node => node.Value).FirstOrDefault();

                var user = doc.Descendants("Data")
                    .Where(node => node.Attribute("Name").Value == UserName)
                    .Select(node => node.Value).FirstOrDefault();

                var domain = doc.Descendants("Data")
                    .Where(node => node.Attribute("Name").Value == DomainName)
                    .Select(node => node.Value).FirstOrDefault();

                // All three must be non-blank; for example, an event with a MemberName but an
                // empty TargetDomainName returns false and leaves group null.
                if (string.IsNullOrWhiteSpace(sid) || string.IsNullOrWhiteSpace(domain) || string.IsNullOrWhiteSpace(user))
                {
                    Func<string> message = () => $"Missing value from event {eventLog?.Id}, on time {eventLog?.TimeCreated}";
                    if (AnotarLogger.IsTraceEnabled) AnotarLogger.Trace(message());
                    return false;
                }

                // A missing TimeCreated becomes DateTime.MinValue through GetValueOrDefault.
                group = new GroupChangeEvent
                {
                    Name = user,
                    Domain = domain,
                    Sid = sid,
                    TimeCreated = eventLog.TimeCreated.GetValueOrDefault()
                };

                return true;
            }
            catch (Exception e)
            {
                AnotarLogger.ErrorException("Failed to parse group change event", e);

                return false;
            }
        }

        public bool TryParseUserEvent(EventRecord eventLog, out UserEvent user)
        {
            user = null;
            try
            {
                // Dispatch is by event ID alone; the virtual IP IDs are ignored when
                // enableVirtualIp is false, and any unmatched ID leaves user null so the method
                // returns false.
                if (enableVirtualIp && eventLog.Id == TSVIPReleasedId)
                {
                    user = ParseTSVIP(eventLog.ToXml().ParseXmlAndStripNamespace(), eventLog.TimeCreated, false);
                }
                else if (enableVirtualIp && eventLog.Id == TSVIPAssignedId)
                {
                    user = ParseTSVIP(eventLog.ToXml().ParseXmlAndStripNamespace(), eventLog.TimeCreated, true);
                }
                else if (eventLog.Id == LogonId || eventLog.Id == KerberosLogonId)
                {
                    // The third argument is true only for LogonId, so Kerberos events skip the
                    // logon-type and port checks in ParseLogon.
                    user = ParseLogon(eventLog.ToXml().ParseXmlAndStripNamespace(), eventLog.TimeCreated, eventLog.Id == LogonId);
                }

                if (user != null)
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                // Any exception from XML parsing, SID construction or filter code lands here
                // whatever the event type; it is logged and the method returns false.
                AnotarLogger.ErrorException("Failed to parse virtual IP release event", e);
            }

            return false;
        }

        public bool CanBeDisabled(string logSource)
        {
            // Only the virtual IP source matches, compared case-insensitively; the Security source
            // always returns false.
            return string.Equals(TSVIP_Log, logSource, StringComparison.InvariantCultureIgnoreCase);
        }

        public IEnumerable<LogQueryInfo> GetLogQueries()
        {
            var logQueries = new List<LogQueryInfo>();

            // The live Security query keeps only events whose System/Level is 0, while the virtual
            // IP query below takes every event in its log.
            logQueries.Add(new LogQueryInfo
            {
                LogEventQuery = "*[System/Level=0]",
                LogPath = SecurityLog,
                LogSource = SecurityLog,
            });

            if (enableVirtualIp)
            {
                logQueries.Add(new LogQueryInfo
                {
                    LogEventQuery = "*[System]",
                    LogPath = TSVIP_Log + "/Admin",
                    LogSource = TSVIP_Log
                });
            }

            return logQueries;
        }

        public IEnumerable<LogQueryInfo> GetHistoryLogQueries(TimeSpan timeToReadBack)
        {
            var logQueries = new List<LogQueryInfo>();

            // Unlike the live queries, history queries filter by event ID and age, so group change
            // IDs are not read back.
            logQueries.Add(new LogQueryInfo
            {
                LogEventQuery = LogEventQuery(new[] { LogonId, KerberosLogonId }, timeToReadBack),
                LogPath = SecurityLog,
                LogSource = SecurityLog,
            });

            if (enableVirtualIp)
            {
                logQueries.Add(new LogQueryInfo
                {
                    LogEventQuery = LogEventQuery(new[] { TSVIPAssignedId, TSVIPReleasedId }, timeToReadBack),
                    LogPath = TSVIP_Log + "/Admin",
                    LogSource = TSVIP_Log
                });
            }

            return logQueries;
        }

        private static string LogEventQuery(IEnumerable<int> events, TimeSpan timeToReadBack) =>
            $"*[System[TimeCreated[timediff(@SystemTime) <={(int)timeToReadBack.TotalMilliseconds}] and (EventID={string.Join(" or EventID=", events)})]]";

        private UserEvent ParseTSVIP(XDocument doc, DateTime? date, bool isLogin)
        {
            Func<string> message = () => "Parsing virtual IP event";
            if (AnotarLogger.IsTraceEnabled) AnotarLogger.Trace(message());

            // Param1, Param3, Param4 and an element named Security must all exist or the method
            // returns null; the SecurityLog constant serves here as an element name.
            if (!doc.Descendants("Param4").Any() || !doc.Descendants("Param3").Any() || !doc.Descendants("Param1").Any() || !doc.Descendants(SecurityLog).Any())
            {
                return null;
            }

            var securityEvent = doc.Descendants(SecurityLog).First();
            // IP Address
            var ipAddressRaw = doc.Descendants("Param1").First().Value;

            // Param1 holds the client address, which must pass the same validity and filter rules
            // as a normal logon.
            if (!TryGetValidIp(ipAddressRaw, out IPAddress validIp))
            {
                message = () => $"Ignoring Ip {ipAddressRaw}";
                if (AnotarLogger.IsTraceEnabled) AnotarLogger.Trace(message());

                return null;
            }

            var user = doc.Descendants("Param4").First().Value;
            // Any "$" anywhere in the name rejects the event as a service account, for example
            // "HOST01$".
            if (user.Contains("$"))
            {
                message = () => $"Ignoring virtualize ip login/logoff event, user is a service. Event was create on {date}";
                if (AnotarLogger.IsTraceEnabled) AnotarLogger.Trace(message());

                return null;
            }

            // The SID comes from the UserID attribute of the Security element, not from a Param
            // field; a missing attribute gives null and fails the check below.
            var sid = securityEvent.Attribute("UserID")?.Value;
            var domain = doc.Descendants("Param3").First().Value;

            var hasContent = !string.IsNullOrWhiteSpace(user) && !string.IsNullOrWhiteSpace(domain) && !string.IsNullOrWhiteSpace(sid);
            if (!hasContent)
            {
                message = () => $"Missing value from event to do virtualize ip login/logoff, on time {date}";
                if (AnotarLogger.IsTraceEnabled) AnotarLogger.Trace(message());

                return null;
            }

            // Event 103 passes isLogin true and builds a login; 104 passes false and gets a
            // UserEvent with IsLogin false. Both set IsVirtualIp.
            if (isLogin)
            {
                return new UserEvent
                {
                    Name = user,
                    Domain = domain,
                    Sid = sid,
                    TimeCreated = date.GetValueOrDefault(),
                    IpAddress = validIp,
                    IsVirtualIp = true
                };
            }

            return new UserEvent(false)
            {
                Name = user,
                Domain = domain,
                Sid = sid,
                TimeCreated = date.GetValueOrDefault(),
                IpAddress = validIp,
                IsVirtualIp = true
            };
        }

        /// <summary>
        /// Returns true only for a parsable, non-loopback IPv4 address that the filter list or the
        /// default action allows; an IPv4-mapped IPv6 address is converted first.
        /// </summary>
        private bool TryGetValidIp(string ipAddressRaw, out IPAddress validIp)
        {
            validIp = null;
            if (string.IsNullOrWhiteSpace(ipAddressRaw) || !IPAddress.TryParse(ipAddressRaw, out IPAddress ip))
            {
                Func<string> message = () => $"IP address {ipAddressRaw} is invalid, ignoring event";
                if (AnotarLogger.IsTraceEnabled) AnotarLogger.Trace(message());

                return false;
            }

            if (ip.IsIPv4MappedToIPv6)
            {
                ip = ip.MapToIPv4();
            }

            if (ip.AddressFamily == AddressFamily.InterNetworkV6)
            {
                Func<string> message = () => $"IP address {ip} is a IPV6 address and is not supported";
                if (AnotarLogger.IsTraceEnabled) AnotarLogger.Trace(message());

                return false;
            }

            if (IPAddress.IsLoopback(ip))
            {
                Func<string> message = () => $"IP address {ip} is a loopback address, ignoring event";
                if (AnotarLogger.IsTraceEnabled) AnotarLogger.Trace(message());

                return false;
            }

            // validIp is set before filtering, so a denied address still comes back in the out
            // value alongside false.
            validIp = ip;
            foreach (var filtered in ipAddresses)
            {
                try
                {
                    // Entries containing "-" or "/" are parsed as ranges with
                    // IPAddressRange.Parse; any other entry must parse as a single address, and
                    // one that doesn't is simply skipped.
                    if (filtered.IPAddress.Contains("-") || filtered.IPAddress.Contains("/"))
                    {
                        var ipAddressRange = IPAddressRange.Parse(filtered.IPAddress);
                        if (ipAddressRange.Contains(validIp))
                        {
                            return filtered.IPFilterAction == ActionState.Allow;
                        }
                    }
                    else
                    {
                        if (IPAddress.TryParse(filtered.IPAddress, out IPAddress filteredIpAddress) && filteredIpAddress.Equals(validIp))
                        {
                            return filtered.IPFilterAction == ActionState.Allow;
                        }
                    }
                }
                catch (Exception e)
                {
                    // A malformed range entry is logged and skipped rather than failing the event,
                    // so evaluation continues with the next entry.
                    AnotarLogger.InfoException($"Failed to parse filter ip: {filtered.IPAddress}", e);
                }
            }

            // No entry matched, so the configured default decides.
            return defaultAction == ActionState.Allow;
        }

        /// <summary>
        /// Each field is the first Data element whose Name attribute equals the wanted key;
        /// elements without a Name attribute are skipped.
        /// </summary>
        private UserEvent ParseLogon(XContainer doc, DateTime? date, bool isGenericLogin)
        {
            AnotarLogger.Trace("Parsing log on event");

            // IP Address
            var ipAddressRaw = doc.Descendants("Data")
                .Select(node => new { node, attribute = node.Attribute("Name") })
                .Where(e => e.attribute != null && e.attribute.Value == IpAddress)
                .Select(e => e.node)
                .Select(node => node.Value).FirstOrDefault();

            // Address filtering runs first, so a rejected address ends parsing before the user or
            // SID is read.
            if (!TryGetValidIp(ipAddressRaw, out IPAddress validIp))
            {
                Func<string> _message = () => $"Ignoring Ip {validIp}";
                if (AnotarLogger.IsTraceEnabled) AnotarLogger.Trace(_message());

                return null;
            }

            // User Name
            var user = doc.Descendants("Data")
                .Select(node => new { node, attribute = node.Attribute("Name") })
                .Where(e => e.attribute != null && e.attribute.Value == UserName)
                .Select(e => e.node)
                .Select(node => node.Value).FirstOrDefault();

            // A missing user name makes the null-conditional yield null, which ?? turns into true,
            // so it is rejected just like a name containing "$".
            if (user?.Contains("$") ?? true)
            {
                Func<string> _message = () => $"Ignoring user event, user is a service. Event was create on {date}";
                if (AnotarLogger.IsTraceEnabled) AnotarLogger.Trace(_message());

                return null;
            }

            // User Sid
            var sid = doc.Descendants("Data")
                .Select(node => new { node, attribute = node.Attribute("Name") })
                .Where(e => e.attribute != null && e.attribute.Value == TargetSid || e.attribute.Value == "TargetUserSid")
                .Select(e => e.node)
                .Select(node => node.Value).FirstOrDefault();

            // The SecurityIdentifier constructor throws on a malformed SID string; that exception
            // reaches TryParseUserEvent's catch and the event is dropped.
            if (!string.IsNullOrWhiteSpace(sid))
            {
                var securityIdentifier = new SecurityIdentifier(sid);

                if (securityIdentifier.IsWellKnown(WellKnownSidType.AnonymousSid))
                {
                    AnotarLogger.Debug("Ignoring anonymous user");

                    return null;
                }
            }

            // User domain
            var domain = doc.Descendants("Data")
                .Select(node => new { node, attribute = node.Attribute("Name") })
                .Where(e => e.attribute != null && e.attribute.Value == DomainName)
                .Select(e => e.node)
                .Select(node => node.Value).FirstOrDefault();

            // Only for the generic logon ID: both the logon type and the port must parse, or the
            // event is dropped.
            if (isGenericLogin)
            {
                // IP port
                var portRaw = doc.Descendants("Data")
                    .Select(node => new { node, attribute = node.Attribute("Name") })
                    .Where(e => e.attribute != null && e.attribute.Value == IpPort)
                    .Select(e => e.node)
                    .Select(node => node.Value).FirstOrDefault();

                // Login type
                var loginTypeRaw = doc.Descendants("Data")
                    .Select(node => new { node, attribute = node.Attribute("Name") })
                    .Where(e => e.attribute != null && e.attribute.Value == LogonType)
                    .Select(e => e.node)
                    .Select(node => node.Value).FirstOrDefault();

                // Login type 10 means Remote Desktop login
                if (!int.TryParse(loginTypeRaw, out int loginType) || loginType == 10)
                {
                    Func<string> _message = () => "Ignoring RDP login";
                    if (AnotarLogger.IsTraceEnabled) AnotarLogger.Trace(_message());

                    return null;
                }

                // NumberStyles.None accepts digits only, so "-" or a value with padding fails;
                // port 0 is rejected only with logon type 3, so type 2 with port 0 passes.
                if (!int.TryParse(portRaw, NumberStyles.None, CultureInfo.InvariantCulture, out int port) || (port == 0 && loginType == 3))
                {
                    Func<string> _message = () => "Ignoring login, Invalid port";
                    if (AnotarLogger.IsTraceEnabled) AnotarLogger.Trace(_message());

                    return null;
                }
            }

            // Validation
            var hasContent = !string.IsNullOrWhiteSpace(user) && !string.IsNullOrWhiteSpace(sid) && !string.IsNullOrWhiteSpace(domain);
            // Domain is checked only here; a blank SID also fails here, since the anonymous check
            // above ran only for non-blank SIDs.
            if (!hasContent)
            {
                Func<string> _message = () => $"Missing value from event log on event, on time {date}";
                if (AnotarLogger.IsTraceEnabled) AnotarLogger.Trace(_message());

                return null;
            }

            // Built with the parameterless constructor, so IsLogin is true and IsVirtualIp stays
            // false.
            return new UserEvent
            {
                Name = user,
                Domain = domain,
                Sid = sid,
                TimeCreated = date.GetValueOrDefault(),
                IpAddress = validIp
            };
        }
    }
}
