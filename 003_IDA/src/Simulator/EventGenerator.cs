/*
 * Supplies the shared base for event generators: each Get method returns an event message and
 * reports its numeric id through the out parameter, and a generator that does not override one
 * throws NotImplementedException when it is called. Subclasses either return the text for a caller
 * to deliver or write it themselves through WriteToLog, which sends it to an event provider.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing;
using System.Diagnostics;

namespace IDA.Simulator
{
    abstract class EventGenerator : IEventGenerator
    {
        /// <summary>
        /// Held for subclasses; the constructor stores whatever log the caller passes, null
        /// included.
        /// </summary>
        protected EventLog _eventLog;
        
        public EventGenerator(EventLog eventLog)
        {
            this._eventLog = eventLog;
        }
        
        public virtual string GetEventTicketGranted(string domain, string userName, string userSid, string ip, out long eventId)
        {   
            throw new NotImplementedException();
        }
        
        public virtual string GetEventTicketValidated(string domain, string userName, string userSid, string ip, out long eventId)
        {
            throw new NotImplementedException();
        }

        public virtual string GetEventTicketRenewed(string domain, string userName, string userSid, string ip, out long eventId)
        {
            throw new NotImplementedException();
        }

        public virtual string GetEventUserLogOn(string domain, string userName, string userSid, string ip, out long eventId)
        {
            throw new NotImplementedException();
        }

        public virtual string GetEventUserLogOff(string domain, string userName, string userSid, string ip, out long eventId)
        {
            throw new NotImplementedException();
        }

        public virtual string GetEventAddUserToGroup(string domain, string userName, string userSid, string group, out long eventId)
        {
            throw new NotImplementedException();
        }
        
        public virtual string GetEventRemoveFromGroup(string domain, string userName, string userSid, string group, out long eventId)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Writes the message as an event with the given id through a provider opened for the call.
        /// </summary>
        protected void WriteToLog(int eventID, string message)
        {
            // A provider is created and disposed on every call, so no provider handle outlives a
            // single write; the GUID selects the provider the event is written under.
            using (var eventProvider = new EventProvider(new Guid("BBA3ADD2-C229-4CDB-AE2B-57EB6966B0C4")))
            {
                // Arguments map in order to id, version 1, channel 16, level 2, opcode 0, task 0
                // and keywords long.MinValue, which as a 64-bit value has only its top bit set.
                EventDescriptor descriptor = new EventDescriptor(eventID, 1, 16, 2, 0, 0, long.MinValue);
                bool result = eventProvider.WriteEvent(ref descriptor, message);
                // Prints True or False for whether the write succeeded; a failed write is reported
                // only here, not raised as an exception.
                Console.WriteLine(result);
            }
        }
    }
}
