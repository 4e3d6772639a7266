/*
 * Produces security audit records as XML text for the simulator: each override fills a fixed
 * template through string.Format and sets the matching event id in its out parameter, but unlike
 * EventGeneratorWin2K3 it writes nothing itself, leaving delivery to the caller. The System block
 * of every template, including timestamp, record id, process and thread ids, is constant, so only
 * the EventData fields fed from the arguments change between calls. Two overrides return an empty
 * string with only the id set.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.Eventing;

namespace IDA.Simulator
{
    /// <summary>
    /// Every method here only builds text; the event log handed to the constructor is just stored
    /// by the base class.
    /// </summary>
    class EventGeneratorWin2K8 : EventGenerator
    {
        public EventGeneratorWin2K8(EventLog eventLog) : base(eventLog)
        {
        }

        /// <summary>
        /// Returns a ticket request record for the given account. Format arguments fill {0} user
        /// name, {1} domain, {2} SID and {3} client address; service, ticket options, status,
        /// encryption type, pre-authentication type and port are fixed.
        /// </summary>
        public override string GetEventTicketValidated(string domain, string userName, string userSid, string ip, out long eventId)
        {
            // Assigned first so the out parameter is set on every path; the value matches the
            // EventID inside the template.
            eventId = 4768;
            // Braces around the provider GUID are doubled because string.Format reads single
            // braces as placeholders; a single brace there would make Format throw
            // FormatException.
            string message = 
                @"<Event xmlns=""http://schemas.microsoft.com/win/2004/08/events/event"">
                    <System>
                      <Provider Name=""Microsoft-Windows-Security-Auditing"" Guid=""{{54849625-5478-4994-A5BA-3E3B0328C30D}}"" /> 
                      <EventID>4768</EventID> 
                      <Version>0</Version> 
                      <Level>0</Level> 
                      <Task>14339</Task> 
                      <Opcode>0</Opcode> 
                      <Keywords>0x8020000000000000</Keywords> 
                      <TimeCreated SystemTime=""2014-02-04T07:12:50.156158900Z"" /> 
                      <EventRecordID>71070</EventRecordID> 
                      <Correlation /> 
                      <Execution ProcessID=""492"" ThreadID=""1096"" /> 
                      <Channel>Security</Channel> 
                      <Computer>Win2K8R2-dc01.corp.example</Computer> 
                      <Security /> 
                    </System>
                    <EventData>
                      <Data Name=""TargetUserName"">{0}</Data> 
                      <Data Name=""TargetDomainName"">{1}</Data> 
                      <Data Name=""TargetSid"">{2}</Data> 
                      <Data Name=""ServiceName"">krbtgt</Data> 
                      <Data Name=""ServiceSid"">S-1-5-21-527455857-2257904818-3601372424-502</Data> 
                      <Data Name=""TicketOptions"">0x40810010</Data> 
                      <Data Name=""Status"">0x0</Data> 
                      <Data Name=""TicketEncryptionType"">0x17</Data> 
                      <Data Name=""PreAuthType"">2</Data> 
                      <Data Name=""IpAddress"">{3}</Data> 
                      <Data Name=""IpPort"">3680</Data> 
                      <Data Name=""CertIssuerName"" /> 
                      <Data Name=""CertSerialNumber"" /> 
                      <Data Name=""CertThumbprint"" /> 
                      </EventData>
                    </Event>";
            return string.Format(message, userName, domain, userSid, ip);
        }

        /// <summary>
        /// Returns a ticket renewal record; this template has no SID field, so Format receives only
        /// user name, domain and address.
        /// </summary>
        public override string GetEventTicketRenewed(string domain, string userName, string userSid, string ip, out long eventId)
        {
            eventId = 4770;
            string message = 
                    @"<Event xmlns=""http://schemas.microsoft.com/win/2004/08/events/event"">
                            <System>
                              <Provider Name=""Microsoft-Windows-Security-Auditing"" Guid=""{{54849625-5478-4994-A5BA-3E3B0328C30D}}"" /> 
                              <EventID>4770</EventID> 
                              <Version>0</Version> 
                              <Level>0</Level> 
                              <Task>14337</Task> 
                              <Opcode>0</Opcode> 
                              <Keywords>0x8020000000000000</Keywords> 
                              <TimeCreated SystemTime=""2014-02-04T04:32:24.986053200Z"" /> 
                              <EventRecordID>69906</EventRecordID> 
                              <Correlation /> 
                              <Execution ProcessID=""492"" ThreadID=""3124"" /> 
                              <Channel>Security</Channel> 
                              <Computer>Win2K8R2-dc01.corp.example</Computer> 
                              <Security /> 
                            </System>
                            <EventData>
                              <Data Name=""TargetUserName"">{0}</Data> 
                              <Data Name=""TargetDomainName"">{1}</Data> 
                              <Data Name=""ServiceName"">krbtgt</Data> 
                              <Data Name=""ServiceSid"">S-1-5-21-527455857-2257904818-3601372424-502</Data> 
                              <Data Name=""TicketOptions"">0x2</Data> 
                              <Data Name=""TicketEncryptionType"">0x12</Data> 
                              <Data Name=""IpAddress"">{2}</Data> 
                              <Data Name=""IpPort"">0</Data> 
                              </EventData>
                              </Event>";
            // Argument order must follow the placeholders {0} user name, {1} domain, {2} address;
            // passing userSid here would shift the SID into IpAddress.
            return string.Format(message, userName, domain, ip);
        }

        /// <summary>
        /// Reports id 4769 but builds no record; a caller that skips blank messages, as
        /// EventSimulator.Run does, sends nothing for it.
        /// </summary>
        public override string GetEventTicketGranted(string domain, string userName, string userSid, string ip, out long eventId)
        {
            eventId = 4769;
            return string.Empty;
        }

        /// <summary>
        /// Same pattern with id 4624: the id is set and the message is empty.
        /// </summary>
        public override string GetEventUserLogOn(string domain, string userName, string userSid, string ip, out long eventId)
        {
            eventId = 4624;
            return string.Empty;
        }

        /// <summary>
        /// Returns a logoff record; the target logon id and logon type are fixed text, so every
        /// generated logoff reports the same session values.
        /// </summary>
        public override string GetEventUserLogOff(string domain, string userName, string userSid, string ip, out long eventId)
        {
            eventId = 4634;
            // Placeholder order differs from the ticket templates: the SID comes first as {0},
            // then user name {1} and domain {2}.
            string message =
                    @" <Event xmlns=""http://schemas.microsoft.com/win/2004/08/events/event"">
                         <System>
                          <Provider Name=""Microsoft-Windows-Security-Auditing"" Guid=""{{54849625-5478-4994-A5BA-3E3B0328C30D}}"" /> 
                          <EventID>4634</EventID> 
                          <Version>0</Version> 
                          <Level>0</Level> 
                          <Task>12545</Task> 
                          <Opcode>0</Opcode> 
                          <Keywords>0x8020000000000000</Keywords> 
                          <TimeCreated SystemTime=""2014-02-05T12:19:43.027453000Z"" /> 
                          <EventRecordID>85195</EventRecordID> 
                          <Correlation /> 
                          <Execution ProcessID=""492"" ThreadID=""3960"" /> 
                          <Channel>Security</Channel> 
                          <Computer>Win2K8R2-dc01.corp.example</Computer> 
                          <Security /> 
                        </System>
                        <EventData>
                          <Data Name=""TargetUserSid"">{0}</Data> 
                          <Data Name=""TargetUserName"">{1}</Data> 
                          <Data Name=""TargetDomainName"">{2}</Data> 
                          <Data Name=""TargetLogonId"">0x3ffc823</Data> 
                          <Data Name=""LogonType"">3</Data> 
                        </EventData>
                      </Event>";
            // Example: SID S-1-5-21-1-2-3-1111, user USRA and domain CORP fill TargetUserSid,
            // TargetUserName and TargetDomainName in that order; ip does not appear in this
            // record.
            return string.Format(message, userSid, userName, domain);
        }

        /// <summary>
        /// Returns a group addition record: the user is the member, the group argument fills
        /// TargetUserName and the domain fills TargetDomainName. The group SID and all Subject
        /// fields are constant, so they do not follow the group or domain passed in.
        /// </summary>
        public override string GetEventAddUserToGroup(string domain, string userName, string userSid,  string group, out long eventId)
        {
            eventId = 4732;
            string message =
                    @"<Event xmlns=""http://schemas.microsoft.com/win/2004/08/events/event"">
                                    <System>
                                      <Provider Name=""Microsoft-Windows-Security-Auditing"" Guid=""{{54849625-5478-4994-A5BA-3E3B0328C30D}}"" /> 
                                      <EventID>4732</EventID> 
                                      <Version>0</Version> 
                                      <Level>0</Level> 
                                      <Task>13826</Task> 
                                      <Opcode>0</Opcode> 
                                      <Keywords>0x8020000000000000</Keywords> 
                                      <TimeCreated SystemTime=""2014-02-07T08:57:24.480439900Z"" /> 
                                      <EventRecordID>106864</EventRecordID> 
                                      <Correlation /> 
                                      <Execution ProcessID=""492"" ThreadID=""1096"" /> 
                                      <Channel>Security</Channel> 
                                      <Computer>Win2K8R2-dc01.corp.example</Computer> 
                                      <Security /> 
                                    </System>
                                    <EventData>
                                      <Data Name=""MemberName"">{0}</Data> 
                                      <Data Name=""MemberSid"">{1}</Data> 
                                      <Data Name=""TargetUserName"">{2}</Data> 
                                      <Data Name=""TargetDomainName"">{3}</Data> 
                                      <Data Name=""TargetSid"">S-1-5-32-551</Data> 
                                      <Data Name=""SubjectUserSid"">S-1-5-21-527455857-2257904818-3601372424-1000</Data> 
                                      <Data Name=""SubjectUserName"">albetro</Data> 
                                      <Data Name=""SubjectDomainName"">IDA</Data> 
                                      <Data Name=""SubjectLogonId"">0x4c9fd</Data> 
                                      <Data Name=""PrivilegeList"">-</Data> 
                                    </EventData>
                                  </Event>";
            // Example: user USRB with SID S-1-5-21-1-2-3-1112, group Sales and domain CORP give
            // MemberName USRB, MemberSid that SID, TargetUserName Sales and TargetDomainName CORP.
            return string.Format(message, userName, userSid, group, domain);
        }

        /// <summary>
        /// Builds the removal record from a template that differs from the addition one only in the
        /// System block values, event id included, so both take the same four arguments in the same
        /// order.
        /// </summary>
        public override string GetEventRemoveFromGroup(string domain, string userName, string userSid, string group, out long eventId)
        {
            // The group event branches of EventSimulator.Run get their records from this method.
            eventId = 4733;
            string message =
                    @"<Event xmlns=""http://schemas.microsoft.com/win/2004/08/events/event"">
                                <System>
                                  <Provider Name=""Microsoft-Windows-Security-Auditing"" Guid=""{{54849625-5478-4994-A5BA-3E3B0328C30D}}"" /> 
                                  <EventID>4733</EventID> 
                                  <Version>0</Version> 
                                  <Level>0</Level> 
                                  <Task>13826</Task> 
                                  <Opcode>0</Opcode> 
                                  <Keywords>0x8020000000000000</Keywords> 
                                  <TimeCreated SystemTime=""2014-02-05T15:46:39.307661100Z"" /> 
                                  <EventRecordID>87070</EventRecordID> 
                                  <Correlation /> 
                                  <Execution ProcessID=""492"" ThreadID=""1096"" /> 
                                  <Channel>Security</Channel> 
                                  <Computer>Win2K8R2-dc01.corp.example</Computer> 
                                  <Security /> 
                                </System>
                                <EventData>
                                  <Data Name=""MemberName"">{0}</Data> 
                                  <Data Name=""MemberSid"">{1}</Data> 
                                  <Data Name=""TargetUserName"">{2}</Data> 
                                  <Data Name=""TargetDomainName"">{3}</Data> 
                                  <Data Name=""TargetSid"">S-1-5-32-551</Data> 
                                  <Data Name=""SubjectUserSid"">S-1-5-21-527455857-2257904818-3601372424-1000</Data> 
                                  <Data Name=""SubjectUserName"">albetro</Data> 
                                  <Data Name=""SubjectDomainName"">IDA</Data> 
                                  <Data Name=""SubjectLogonId"">0x4c9fd</Data> 
                                  <Data Name=""PrivilegeList"">-</Data> 
                                </EventData>
                              </Event>";
            // A change to the placeholder order has to be mirrored in GetEventAddUserToGroup to
            // keep the two records filled the same way.
            return string.Format(message, userName, userSid, group, domain);
        }
    }
}
