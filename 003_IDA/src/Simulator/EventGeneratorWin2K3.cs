/*
 * Builds a fixed-text authentication ticket request that carries the given user name and client
 * address, writes it as event 673 through the base WriteToLog, and returns the same text to the
 * caller.
 */
using System;

namespace IDA.Simulator
{
    using System.Diagnostics;
    using System.Diagnostics.Eventing;
    class EventGeneratorWin2K3 : EventGenerator
    {
        public EventGeneratorWin2K3(EventLog eventLog) : base(eventLog)
        {
        }

        public String GenerateLogOnEvent(String userName, String ip)
        {
            // Verbatim string with userName and ip concatenated in; a null argument becomes empty
            // text in the message.
            string message = @"Authentication Ticket Request:
 User Name:              "+userName+@"
 Supplied Realm Name:    REALM
User ID:                        %{S-1-5-21-1355584014-3635780081-539254782-1111}
Service Name:           krbtgt
Service ID:             %{S-1-5-21-1355584014-3635780081-539254782-502}
Ticket Options:         0x40810010
Result Code:            -
Ticket Encryption Type: 0x17
Pre-Authentication Type:        2
Client Address:         "+ip+@"
Certificate Issuer Name:
Certificate Serial Number:
Certificate Thumbprint:
";
            int eventID = 673;
            WriteToLog(eventID, message);
            return message;
        }
    }
}
