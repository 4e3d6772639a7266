/*
 * Turns event log records into logon, logoff or group-change events, with each Try method
 * returning false for records it cannot parse, and supplies queries for live and past log reading.
 */
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using IDA.EventMonitor;
using IDA.Parser.Model;
using System;

namespace IDA.Interfaces
{
    public interface ILogParser
    {
        bool TryParseUserEvent(EventRecord eventLog, out UserEvent user);

        bool TryParseGroupChangeEvent(EventRecord eventLog, out GroupChangeEvent group);

        IEnumerable<LogQueryInfo> GetLogQueries();

        IEnumerable<LogQueryInfo> GetHistoryLogQueries(TimeSpan timeToReadBack);

        bool CanBeDisabled(string logSource);
    }
}
