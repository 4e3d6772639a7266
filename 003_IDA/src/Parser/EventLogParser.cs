/*
 * Dispatches raw event text to the parser method that matches its numeric event id. Derived
 * classes set the six protected id fields in their constructors and override the Parse methods for
 * the ids they support. ShouldParseLogEntry filters ids against those fields.
 * TryParseEventLogEntry rejects null text, applies that filter, calls the matching method and
 * reports success only when the method returns an entry. The base parse methods throw
 * NotImplementedException, so an id that matches a field whose method is not overridden makes
 * TryParseEventLogEntry throw instead of returning false.
 */
using System;
using IDA.Parser;
using IDA.Utils;

namespace IDA.Parser
{
    public abstract class EventLogParser : IEventLogParser
    {
        /// <summary>
        /// Ids that a derived constructor leaves unset stay 0, so event id 0 matches each of them
        /// in ShouldParseLogEntry.
        /// </summary>
        protected int m_EventAuthGrant = 0;
        protected int m_EventServiceGrant = 0;
        protected int m_EventMemberAdd = 0;
        protected int m_EventMemberRemove = 0;
        protected int m_EventTSVIPassigned = 0;
        protected int m_EventTSVIPreleased = 0;

        /// <summary>
        /// Virtual so a derived class can change the filter; an accepted id that none of the fields
        /// holds sends TryParseEventLogEntry to its error branch.
        /// </summary>
        public virtual bool ShouldParseLogEntry(long eventId)
        {
            //This parser should be invoked for all log entries that we want to parse
            return eventId == m_EventAuthGrant ||
                   eventId == m_EventServiceGrant ||
                   eventId == m_EventMemberAdd ||
                   eventId == m_EventMemberRemove ||
                   eventId == m_EventTSVIPassigned ||
                   eventId == m_EventTSVIPreleased;
        }

        public bool TryParseEventLogEntry(long eventId, string eventLogEntry, out ILogEventEntry logEntry)
        {
            logEntry = null;

            if (eventLogEntry == null)
                return false;

            if (!ShouldParseLogEntry(eventId))
                return false;


            // Branches are tested in this fixed order, so when two fields hold the same id the
            // earlier branch wins. With Win2k8, which leaves m_EventServiceGrant at 0, an id of 0
            // goes to ParseKerberosServiceTicketEvent.
            if (eventId == m_EventAuthGrant)
                logEntry = ParseKerberosAuthenticationTicketEvent(eventLogEntry);
            else if (eventId == m_EventMemberAdd)
                logEntry = ParseLocalGroupMemberAddedEvent(eventLogEntry);
            else if (eventId == m_EventMemberRemove)
                logEntry = ParseLocalGroupMemberRemovedEvent(eventLogEntry);
            else if (eventId == m_EventTSVIPassigned) //TSVIP Assigned
                logEntry = ParseTerminalServicesIPAssignedEvent(eventLogEntry);
            else if (eventId == m_EventTSVIPreleased) //TSVIP Released
                logEntry = ParseTerminalServicesIPReleasedEvent(eventLogEntry);
            else if (eventId == m_EventServiceGrant) //Kerberos service ticket
                logEntry = ParseKerberosServiceTicketEvent(eventLogEntry);
            else
                ConsoleHelper.ErrorLine("Invalid log entry in log event parser");

            // A parser that returns null and the unmatched-id branch both end here as false, with
            // logEntry left null.
            if (logEntry == null)
                return false;

            return true;
        }

        #region must be implemented by each derived class

        /// <summary>
        /// Returns -1 when a derived class cannot read an id from the given record object;
        /// TryParseEventLogEntry does not call it.
        /// </summary>
        protected virtual long GetLogEventId(Object eventLogEntry)
        {
            return -1;
        }

        protected virtual ILogEventEntry ParseLocalGroupMemberAddedEvent(string eventLogEntry)
        {
            throw new NotImplementedException();
        }

        protected virtual ILogEventEntry ParseLocalGroupMemberRemovedEvent(string eventLogEntry)
        {
            throw new NotImplementedException();
        }

        protected virtual ILogEventEntry ParseKerberosAuthenticationTicketEvent(string eventLogEntry)
        {
            throw new NotImplementedException();
        }

        protected virtual ILogEventEntry ParseKerberosAuthenticationRenewEvent(string eventLogEntry)
        {
            throw new NotImplementedException();
        }

        protected virtual ILogEventEntry ParseUserLogOnEvent(string eventLogEntry)
        {
            throw new NotImplementedException();
        }

        protected virtual ILogEventEntry ParseUserLogOffEvent(string eventLogEntry)
        {
            throw new NotImplementedException();
        }

        protected virtual ILogEventEntry ParseKerberosServiceTicketEvent(string eventLogEntry)
        {
            throw new NotImplementedException();
        }

        protected virtual ILogEventEntry ParseTerminalServicesIPAssignedEvent(string eventLogEntry)
        {
            throw new NotImplementedException();
        }

        protected virtual ILogEventEntry ParseTerminalServicesIPReleasedEvent(string eventLogEntry)
        {
            throw new NotImplementedException();
        }
        #endregion
    }
}
