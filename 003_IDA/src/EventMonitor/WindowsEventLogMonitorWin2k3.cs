/*
 * Watches a named Windows event log through System.Diagnostics.EventLog for Windows Server 2003.
 * Init opens the log and subscribes OnNewEntryWritten, and it must run before Start, because
 * ReadRecentLogs and Run both use the opened log. Run turns on event raising and then waits in the
 * base polling loop. Each new entry's replacement strings are joined with the #$$# separator and
 * handed to the 2003 parser, the same form ReadRecentLogs builds when replaying older entries.
 * Cleanup disables events, unsubscribes and disposes the log.
 */
using System;
using System.Linq;
using System.Diagnostics;
using IDA.Utils;
using IDA.Parser;

namespace IDA.EventMonitor
{
    /// <summary>
    /// Monitors the Event Log in Windows Server 2003
    /// </summary>
    class WindowsEventLogMonitorWin2k3 : WindowsEventLogMonitor
    {
        EventLog m_log;

        public WindowsEventLogMonitorWin2k3(string logName, string eventSource)
            : base(logName, eventSource)
        {
            m_logParser = new EventLogParserWin2k3();
        }

        public override void Init()
        {
            base.Init();
            // Create an event log
            try
            {
                m_log = new EventLog(m_logName);
                m_log.EntryWritten += new EntryWrittenEventHandler(OnNewEntryWritten);
            }catch(System.Diagnostics.Eventing.Reader.EventLogReadingException e)
            {
                // Cleanup skips the log when it was never assigned, so it can run here before the
                // rethrow.
                Cleanup();
                throw e;
            }
        }

        protected override void Run()
        {
            try
            {
                // Events are enabled only once the monitoring thread starts, so entries written
                // between Init and that point are handled only if ReadRecentLogs picks them up
                // through its filter.
                m_log.EnableRaisingEvents = true;
                base.Run();
            }
            catch (System.Diagnostics.Eventing.Reader.EventLogReadingException e)
            {
                ConsoleHelper.ErrorLine(e.Message);
                EventLog.WriteEntry(IDA.Instance.EventLogSource, e.ToString(), EventLogEntryType.Error);
                throw e;
            }
        }

        protected override void Cleanup()
        {
            base.Cleanup();
            // Remove event log sink
            if (m_log != null)
            {
                m_log.EnableRaisingEvents = false;
                // A new delegate for the same method and target compares equal, so this removes
                // the handler added in Init.
                m_log.EntryWritten -= new EntryWrittenEventHandler(OnNewEntryWritten);
                m_log.Dispose();
            }
        }

        protected override long GetLogEventId(object eventLog)
        {
            long eventId = -1;
            EventLogEntry logEntry = eventLog as EventLogEntry;
            if (logEntry == null)
                return eventId;
            // InstanceId is the id passed to the parser; anything other than an EventLogEntry
            // yields -1.
            return logEntry.InstanceId;
        }

        // This is the event sink
        void OnNewEntryWritten(object sender, EntryWrittenEventArgs e)
        {
            long id = GetLogEventId(e.Entry);
            string rawBody = string.Join("#$$#", e.Entry.ReplacementStrings);
            // Each entry is queued while it is handled, and dequeued once it has been.
            logMessages.Enqueue(new LogMessage(id, rawBody));
            HandleLogEvent(id, rawBody);
            logMessages.Dequeue();

        }

        protected override void ReadRecentLogs(int h)
        {
            try
            {
                ConsoleHelper.InfoLine("Getting Log Events " + h.ToString() + " hour back in time...");
                DateTime compareDate = System.DateTime.Now.AddHours(-1 * h);
                // Keeps only entries with instance ids 637, 636 or 673 generated within the last h
                // hours, oldest first, so replayed events are handled in the order they happened.
                // With h = 24 at 12:00, the cutoff is 12:00 the previous day.
                var entries = from EventLogEntry e in m_log.Entries
                              where (e.InstanceId == 637 || e.InstanceId == 636 || e.InstanceId == 673) && e.TimeGenerated >= compareDate
                              orderby e.TimeGenerated
                              select e;

                foreach (var logEvt in entries)
                {
                    ILogEventEntry evt = null;
                    String rawEvent = string.Join("#$$#", logEvt.ReplacementStrings);
                    long eventId = GetLogEventId(logEvt);
                    if (m_logParser.TryParseEventLogEntry(eventId, rawEvent, out evt) && evt != null)
                    {
                        evt.HandleEvent();
                    }
                }
            }
            catch (Exception e)
            {
                ConsoleHelper.ErrorLine("Failed to read recent logs");
                ConsoleHelper.ErrorLine(e.ToString());
                // Rethrowing lets Start log the failure and skip starting the monitoring thread.
                throw;
            }
        }
    }
}
