/*
 * Provides the shared lifecycle for event-log monitors. Start first replays the last 24 hours
 * through ReadRecentLogs, then runs Run on a background thread that polls a stop flag once a
 * second. Stop only sets that flag; when the loop sees it, Cleanup runs and then HasStopped turns
 * true, so callers can poll HasStopped to know teardown finished. Both flags are read and written
 * under stopLock. Subclasses supply the log source, a parser in m_logParser, and the entries that
 * HandleLogEvent parses and dispatches.
 */
using System;
using System.Collections.Generic;
using IDA.Utils;
using IDA.Parser;
using System.Threading;
using IDA.Win32;
using System.DirectoryServices;

namespace IDA.EventMonitor
{
    /// <summary>
    /// Monitors the specified Windows Event log
    /// </summary>
    abstract class WindowsEventLogMonitor : IWindowsEventLogMonitor
    {
        /// <summary>
        /// Must be set by the subclass before HandleLogEvent runs; the base class never assigns it.
        /// </summary>
        protected IEventLogParser m_logParser;

        /// <summary>
        /// These defaults are overwritten by the constructor.
        /// </summary>
        protected string m_logName = "Security";
        protected string m_eventSource = "Security";

        private Thread t;
        private bool isStopping;
        private bool hasStopped;
        private readonly object stopLock = new object();

        protected Queue<LogMessage> logMessages = new Queue<LogMessage>();

        public WindowsEventLogMonitor(string logName, string eventSource)
        {
            m_logName = logName;
            m_eventSource = eventSource;
        }

        /// <summary>
        /// Initializes the event monitor
        /// </summary>
        public virtual void Init()
        {
            ConsoleHelper.InfoLine("EventMonitor: Initializing");
        }

        /// <summary>
        /// Starts the event monitor
        /// </summary>
        public virtual void Start()
        {
            try
            {
                // If the replay throws, only the exception message is logged and the thread is not
                // started, so the monitor never runs.
                ReadRecentLogs(24);

                // Start thread
                t = new Thread(Run);
                // A background thread does not keep the process alive on exit.
                t.IsBackground = true;
                t.Start();
            }
            catch (System.Exception e)
            {
                ConsoleHelper.ErrorLine(e.Message);
            }
        }

        public bool IsStopping
        {
            get
            {
                lock (stopLock)
                {
                    return isStopping;
                }
            }
        }

        public bool HasStopped
        {
            get
            {
                lock (stopLock)
                {
                    return hasStopped;
                }
            }
        }

        /// <summary>
        /// Stops the event monitor
        /// </summary>
        public void Stop()
        {
            ConsoleHelper.InfoLine("Event monitor: Stopping");
            lock (stopLock)
            {
                isStopping = true;
            }
        }

        protected void SetStopped()
        {
            lock (stopLock)
            {
                hasStopped = true;
            }
        }

        // This is the thread run loop
        protected virtual void Run()
        {
            ConsoleHelper.InfoLine("EventMonitor: Running");
            try
            {
                // Stop requests are noticed within about one second.
                while (!IsStopping)
                {
                    Thread.Sleep(1000);
                }
            }
            catch (System.Exception e)
            {
                ConsoleHelper.ErrorLine(e.Message);
                throw e;
            }
            finally
            {
                // Cleanup runs before SetStopped, even after an exception, so HasStopped does not
                // report true while teardown is still in progress.
                Cleanup();
                SetStopped();
            }
        }

        protected virtual void ReadRecentLogs(int h)
        {
            ConsoleHelper.InfoLine("Reading recent logs");
        }

        protected virtual void Cleanup()
        {
            ConsoleHelper.InfoLine("Cleaning up Event monitor");
        }

        /// <summary>
        /// Returns false when the parser rejects the entry or yields no event; otherwise the parsed
        /// event handles itself and true is returned.
        /// </summary>
        protected bool HandleLogEvent(long eventId, string logEntry)
        {
            ILogEventEntry logEvt = null;
            if(!m_logParser.TryParseEventLogEntry(eventId, logEntry, out logEvt))
                return false;

            if (logEvt == null)
                return false;

            // Call the handle event in the base class
            logEvt.HandleEvent();
            return true;
        }

        /// <summary>
        /// Defaults for subclasses that do not read ids or data: -1 here and an empty string below.
        /// </summary>
        protected virtual long GetLogEventId(object eventLog)
        {
            return -1;
        }

        protected virtual String GetLogEventData(object eventLog)
        {
            return String.Empty;
        }
    }
}
