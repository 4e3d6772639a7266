/*
 * Watches event logs on the local machine or on one remote server and passes logon, logoff and
 * group-change events to the authentication manager. Start builds one watcher per parser query,
 * enables it, and replays recent history through ReadRecentLogs. A manual reset gate holds back
 * live events until each replay has finished, so old events never arrive after newer ones. For a
 * remote server, a failed read or a lost connection closes the gate and starts a one-shot timer.
 * The timer then calls Connect until it succeeds, and each success reopens the gate through
 * another replay. One lock guards IsRunning and the timer's state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Net;
using System.Threading;
using System.Timers;
using IDA.Interfaces;
using IDA.Parser.Model;
using NLog;
using Timer = System.Timers.Timer;

namespace IDA.EventMonitor
{
    public class EventLogMonitor : IDisposable
    {
        private readonly ILogParser parser;
        private readonly Authentication.AuthenticationManager authManager;
        private readonly string remoteServer;

        private static Logger AnotarLogger = LogManager.GetLogger("IDA.EventMonitor.EventLogMonitor");

        public bool IsRunning { get; private set; }

        public EventLogMonitor(ILogParser parser, Authentication.AuthenticationManager auth, string server)
            : this(parser, auth)
        {
            if (string.IsNullOrWhiteSpace(server))
                throw new ArgumentNullException(nameof(server));

            this.remoteServer = server;
        }

        private class LogWatcherInfo
        {
            public EventLogWatcher EventLogWatcher { get; }
            public LogQueryInfo QueryInfo { get; }

            public LogWatcherInfo(EventLogWatcher watcher, LogQueryInfo queryInfo)
            {
                this.EventLogWatcher = watcher;
                this.QueryInfo = queryInfo;
            }
        }

        /// <summary>
        /// Owns every watcher created by Start; ClearLogWatchers is the only place that removes and
        /// disposes them.
        /// </summary>
        private readonly List<LogWatcherInfo> logWatchers = new List<LogWatcherInfo>();
        /// <summary>
        /// Set to 10000 ms and made one-shot in the constructor, so it fires once per Start;
        /// ReconnectTimer_Elapsed restarts it after each failed attempt.
        /// </summary>
        private readonly Timer reconnectTimer = new Timer(10000d);

        /// <summary>
        /// Starts closed, so EventLogEventRead blocks until the first ReadRecentLogs completes and
        /// opens it in its finally block.
        /// </summary>
        private readonly ManualResetEvent waitOnReadingOldEvent = new ManualResetEvent(false);

        private readonly object eventMonitorLock = new object();

        public EventLogMonitor(ILogParser parser, Authentication.AuthenticationManager auth)
        {
            this.parser = parser ?? throw new ArgumentNullException(nameof(parser));
            this.authManager = auth ?? throw new ArgumentNullException(nameof(auth));
            this.remoteServer = null;

            this.reconnectTimer.AutoReset = false;
            this.reconnectTimer.Elapsed += ReconnectTimer_Elapsed;
        }
        
        public void Start()
        {
            try
            {
                // The check and the set happen under the lock, so a second concurrent Start
                // returns at once instead of building duplicate watchers.
                lock (eventMonitorLock)
                {
                    if (this.IsRunning)
                    {
                        return;
                    }

                    this.IsRunning = true;
                }

                var session = new EventLogSession(this.remoteServer);

                foreach (var logQuery in this.parser.GetLogQueries())
                {
                    var query = new EventLogQuery(logQuery.LogPath, PathType.LogName,
                        logQuery.LogEventQuery);

                    if (this.remoteServer != null)
                    {
                        query.Session = session;
                    }

                    var eventLogWatcher = new EventLogWatcher(query);
                    eventLogWatcher.EventRecordWritten += EventLogEventRead;

                    var watcherInfo = new LogWatcherInfo(eventLogWatcher, logQuery);
                    this.logWatchers.Add(watcherInfo);

                    // A remote watcher starts disabled. Connect runs on every pass, enabling each
                    // watcher added so far and replaying history. If it fails, the timer takes
                    // over the retries.
                    if (this.remoteServer != null)
                    {
                        eventLogWatcher.Enabled = false;
                        if (!Connect())
                        {
                            lock (this.eventMonitorLock)
                            {
                                this.reconnectTimer.Start();
                            }
                        }
                    }
                    else
                    {
                        CheckStateOfWatcher(watcherInfo);
                        ReadRecentLogs();
                    }
                }
            }
            catch (Exception e)
            {
                // On any failure the watchers built so far are disposed and IsRunning is reset, so
                // a later Start can try again; the exception is still rethrown.
                ClearLogWatchers();
                AnotarLogger.FatalException("Method: 'Void Start()'. Failed to initialize log monitor", e);
                lock (this.eventMonitorLock)
                {
                    this.IsRunning = false;
                }

                throw;
            }
        }

        public void Dispose()
        {
            ClearLogWatchers();

            this.reconnectTimer.Elapsed -= ReconnectTimer_Elapsed;
            this.reconnectTimer.Dispose();
        }

        private void ClearLogWatchers()
        {
            // Iterates over a copy, because the loop removes items from the list it would
            // otherwise be enumerating.
            this.logWatchers.ToList().ForEach(x =>
            {
                this.logWatchers.Remove(x);
                x.EventLogWatcher.Enabled = false;
                x.EventLogWatcher.EventRecordWritten -= EventLogEventRead;
                x.EventLogWatcher.Dispose();
            });
        }

        /// <summary>
        /// Reads the history queries, keeps one event per IP address for each query, then replays
        /// all kept events to the manager in ascending TimeCreated order.
        /// </summary>
        private void ReadRecentLogs()
        {
            EventLogSession session = null;
            try
            {
                if (this.remoteServer != null)
                {
                    session = new EventLogSession(this.remoteServer);
                }

                var userEvents = new List<UserEvent>();

                foreach (var logQuery in this.parser.GetHistoryLogQueries(authManager.UserTimeout))
                {
                    var query = new EventLogQuery(logQuery.LogPath, PathType.LogName, logQuery.LogEventQuery);
                    if (session != null)
                    {
                        query.Session = session;
                    }

                    AnotarLogger.Debug("Method: 'Void ReadRecentLogs()'. Querying the " + logQuery.LogSource + " channel event log");
                    try
                    {
                        using (var logReader = new EventLogReader(query))
                        {
                            var groupedEvents = new Dictionary<IPAddress, UserEvent>();

                            for (var eventInstance = logReader.ReadEvent(); eventInstance != null; eventInstance = logReader.ReadEvent())
                            {
                                using (eventInstance)
                                if (parser.TryParseUserEvent(eventInstance, out var userEvent))
                                {
                                    groupedEvents[userEvent.IpAddress] = userEvent;
                                }
                            }
                            userEvents.AddRange(groupedEvents.Values);
                        }
                    }
                    catch (EventLogNotFoundException e)
                    {
                        // A missing log is skipped; the events of the other queries are still
                        // replayed.
                        AnotarLogger.WarnException("Method: 'Void ReadRecentLogs()'. Failed to query the event log!", e);
                    }
                }

                userEvents
                    .OrderBy(x => x.TimeCreated)
                    .ToList()
                    .ForEach(ActOnUserEvent);
            }
            finally
            {
                session?.Dispose();
                this.waitOnReadingOldEvent.Set();
            }
        }

        private void ActOnUserEvent(UserEvent user)
        {
            if (user.IsLogin)
            {
                this.authManager.LogOnUser(user);
            }
            else
            {
                this.authManager.LogOffUser(user);
            }
        }

        private void EventLogEventRead(object sender, EventRecordWrittenEventArgs e)
        {
            // Blocks live events while a history replay is running, either at start-up or after a
            // reconnect.
            this.waitOnReadingOldEvent.WaitOne();
            if (e?.EventRecord != null)
            {
                // Group-change parsing is tried before user-event parsing, so a record that
                // matches both is handled only as a group change.
                if (parser.TryParseGroupChangeEvent(e.EventRecord, out var groupEvent))
                {
                    this.authManager.UpdateGroupMembershipsForUsers(groupEvent);
                    return;
                }

                if (parser.TryParseUserEvent(e.EventRecord, out var user))
                {
                    ActOnUserEvent(user);
                    return;
                }

                return;
            }

            // A callback with no record carries an error instead, which for a remote server is
            // treated as a lost connection.
            if (this.remoteServer != null)
            {
                if (e?.EventException != null)
                {
                    AnotarLogger.InfoException("Method: 'Void EventLogEventRead(Object, EventRecordWrittenEventArgs)'. Failed get logs", e.EventException);
                }

                lock (this.eventMonitorLock)
                {
                    // An already running timer means a reconnect is pending, so repeated error
                    // callbacks do not log or reschedule again.
                    if (this.reconnectTimer.Enabled)
                    {
                        return;
                    }

                    AnotarLogger.Warn("Method: 'Void EventLogEventRead(Object, EventRecordWrittenEventArgs)'. Remote monitor for computer {0} disconnected", this.remoteServer);

                    // Closing the gate holds new events until the reconnect's ReadRecentLogs has
                    // replayed what was missed.
                    this.waitOnReadingOldEvent.Reset();

                    this.reconnectTimer.Start();
                }
            }
        }

        private void ReconnectTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (this.eventMonitorLock)
            {
                // All watchers are disabled first, so Connect re-enables them from a known state.
                // Disabling waits for running callbacks, so the gate is opened meanwhile to let a
                // callback held there finish.
                this.reconnectTimer.Stop();

                this.waitOnReadingOldEvent.Set();
                this.logWatchers.ForEach(x => x.EventLogWatcher.Enabled = false);
                this.waitOnReadingOldEvent.Reset();

                if (Connect())
                {
                    return;
                }

                this.reconnectTimer.Start();
                // The interval is in milliseconds, so 10000 is logged as 10 seconds.
                AnotarLogger.Debug("Method: 'Void ReconnectTimer_Elapsed(Object, ElapsedEventArgs)'. Trying to reconnect remote monitor for computer {0} in {1} seconds", this.remoteServer,
                    this.reconnectTimer.Interval / 1000);
            }
        }

        /// <summary>
        /// Returns true once every watcher is re-enabled and history is replayed. A read error
        /// returns false so the caller can retry.
        /// </summary>
        private bool Connect()
        {
            AnotarLogger.Debug("Method: 'Boolean Connect()'. Trying to connect remote monitor for computer {0}", this.remoteServer);

            try
            {
                this.logWatchers.ForEach(CheckStateOfWatcher);

                AnotarLogger.Info("Method: 'Boolean Connect()'. Successfully connected remote monitor for computer {0}", 
                    this.remoteServer);

                ReadRecentLogs();
                return true;
            }
            catch (EventLogException e)
            {
                // The message is built only when the log level is enabled.
                Func<string> log = () =>
                    $"Failed to read remote monitor for computer {this.remoteServer}: {e.Message}";
                if (AnotarLogger.IsWarnEnabled)
                    AnotarLogger.WarnException("Method: 'Boolean Connect()'. " + log(), e);
                return false;
            }
            catch (UnauthorizedAccessException e)
            {
                Func<string> log = () =>
                    $"Failed to connect remote monitor for computer {this.remoteServer}: Check that account which runs IDA has permission to read from Event Log.";
                if (AnotarLogger.IsErrorEnabled)
                    AnotarLogger.ErrorException("Method: 'Boolean Connect()'. " + log(), e);

                // Missing permission is not retried: logs are flushed and the process exits with
                // code -1, so the return below is never reached.
                LogManager.Shutdown();
                Environment.Exit(-1);
                return false;
            }
        }

        private bool LogSourceExist(string logSource)
        {
            if (this.remoteServer != null)
            {
                return EventLog.SourceExists(logSource, this.remoteServer);
            }

            return EventLog.SourceExists(logSource);
        }

        private void CheckStateOfWatcher(LogWatcherInfo watcherInfo)
        {
            // A source the parser marks as optional is enabled only if it exists on the target
            // machine. A required source is always enabled, and a missing one surfaces later as an
            // error.
            if (parser.CanBeDisabled(watcherInfo.QueryInfo.LogSource))
            {
                if (LogSourceExist(watcherInfo.QueryInfo.LogSource))
                {
                    watcherInfo.EventLogWatcher.Enabled = true;
                    AnotarLogger.Info("Method: 'Void CheckStateOfWatcher(LogWatcherInfo)'. " + $"Log source enable: {watcherInfo.QueryInfo.LogSource} for source {this.remoteServer ?? "Local"}");
                }
                else
                {
                    watcherInfo.EventLogWatcher.Enabled = false;
                    AnotarLogger.Warn("Method: 'Void CheckStateOfWatcher(LogWatcherInfo)'. " + $"Log source not found: {watcherInfo.QueryInfo.LogSource} for source {this.remoteServer ?? "Local"}");
                }
            }
            else
            {
                watcherInfo.EventLogWatcher.Enabled = true;
                AnotarLogger.Info("Method: 'Void CheckStateOfWatcher(LogWatcherInfo)'. " + $"Log source enable: {watcherInfo.QueryInfo.LogPath} for source {this.remoteServer ?? "Local"}");
            }
        }
    }
}
