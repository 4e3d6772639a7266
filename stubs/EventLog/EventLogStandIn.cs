/*
 * Stand-in for the Windows event log reader (System.Diagnostics.Eventing.Reader), which Mono lacks.
 * It is compiled into IDA in place of the framework's types where the build is not for Windows.
 * The event logs are a folder: one subfolder per machine (this machine's name, and each remote
 * monitor's name), one per log path under it (e.g. "Security"), one XML file per event, written
 * the way Windows renders an event. The folder is the IDA_EVENTLOG_DIR environment variable, or
 * "eventlogs" beside IDA.exe. Only the members the program calls are here.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType
    {
        LogName = 1,
        FilePath = 2
    }

    public class EventLogException : Exception
    {
        public EventLogException(string message) : base(message) { }
    }

    public class EventLogNotFoundException : EventLogException
    {
        public EventLogNotFoundException(string message) : base(message) { }
    }

    /// <summary>
    /// A machine whose logs are read: null is this machine.
    /// </summary>
    public class EventLogSession : IDisposable
    {
        public EventLogSession(string server)
        {
            Server = server;
        }

        internal string Server { get; }

        public void Dispose() { }
    }

    public class EventLogQuery
    {
        public EventLogQuery(string path, PathType pathType, string query)
        {
            Path = path;
            Query = query;
        }

        public EventLogSession Session { get; set; }

        internal string Path { get; }

        internal string Query { get; }

        internal static string Root => Environment.GetEnvironmentVariable("IDA_EVENTLOG_DIR")
            ?? System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "eventlogs");

        /// <summary>
        /// The log's folder. A remote machine without a folder is unreachable; this machine's logs
        /// always exist.
        /// </summary>
        internal string OpenLogFolder()
        {
            var machine = System.IO.Path.Combine(Root, Session?.Server ?? Environment.MachineName);
            var folder = System.IO.Path.Combine(machine, Path);
            if (Session?.Server == null)
                Directory.CreateDirectory(folder);
            if (!Directory.Exists(machine))
                throw new EventLogException($"The RPC server is unavailable: {Session.Server}");
            if (!Directory.Exists(folder))
                throw new EventLogNotFoundException($"The specified channel could not be found: {Path}");
            return folder;
        }

        /// <summary>
        /// Evaluates the query forms the log parser writes: "*[System]", "*[System/Level=n]" and
        /// "*[System[TimeCreated[timediff(@SystemTime) &lt;= ms] and (EventID=a or EventID=b)]]".
        /// </summary>
        internal bool Matches(EventRecord record)
        {
            var level = Regex.Match(Query, @"Level\s*=\s*(\d+)");
            if (level.Success && record.Level != int.Parse(level.Groups[1].Value))
                return false;
            var age = Regex.Match(Query, @"timediff\(@SystemTime\)\s*<=\s*(\d+)");
            if (age.Success && (DateTime.Now - record.TimeCreated.GetValueOrDefault()).TotalMilliseconds > long.Parse(age.Groups[1].Value))
                return false;
            var ids = Regex.Matches(Query, @"EventID\s*=\s*(\d+)").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToList();
            return ids.Count == 0 || ids.Contains(record.Id);
        }

        /// <summary>
        /// The events of the given files that parse and match, oldest first.
        /// </summary>
        internal List<EventRecord> Read(IEnumerable<string> files)
        {
            var records = new List<EventRecord>();
            foreach (var file in files)
            {
                var record = EventRecord.Load(file);
                if (record != null && Matches(record))
                    records.Add(record);
            }
            return records.OrderBy(r => r.TimeCreated).ToList();
        }
    }

    public class EventRecord : IDisposable
    {
        private readonly string xml;

        private EventRecord(string xml, int id, int level, DateTime? timeCreated)
        {
            this.xml = xml;
            Id = id;
            Level = level;
            TimeCreated = timeCreated;
        }

        public int Id { get; }

        internal int Level { get; }

        /// <summary>
        /// Local time, as Windows gives it; the file holds UTC.
        /// </summary>
        public DateTime? TimeCreated { get; }

        public string ToXml() => xml;

        public void Dispose() { }

        /// <summary>
        /// Null when the file is not (yet) a whole event.
        /// </summary>
        internal static EventRecord Load(string file)
        {
            try
            {
                var text = File.ReadAllText(file);
                var system = XDocument.Parse(text).Root.Elements().First(e => e.Name.LocalName == "System");
                string Value(string name) => system.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value;
                var time = system.Elements().FirstOrDefault(e => e.Name.LocalName == "TimeCreated")?.Attribute("SystemTime")?.Value;
                return new EventRecord(text, int.Parse(Value("EventID")), int.TryParse(Value("Level"), out var level) ? level : 0,
                    time == null ? (DateTime?)null : DateTime.Parse(time, null, Globalization.DateTimeStyles.AdjustToUniversal | Globalization.DateTimeStyles.AssumeUniversal).ToLocalTime());
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    public class EventRecordWrittenEventArgs : EventArgs
    {
        internal EventRecordWrittenEventArgs(EventRecord record, Exception exception)
        {
            EventRecord = record;
            EventException = exception;
        }

        public EventRecord EventRecord { get; }

        public Exception EventException { get; }
    }

    /// <summary>
    /// Returns the events already in the log that match the query, oldest first.
    /// </summary>
    public class EventLogReader : IDisposable
    {
        private readonly Queue<EventRecord> records;

        public EventLogReader(EventLogQuery query)
        {
            records = new Queue<EventRecord>(query.Read(Directory.GetFiles(query.OpenLogFolder(), "*.xml")));
        }

        public EventRecord ReadEvent() => records.Count > 0 ? records.Dequeue() : null;

        public void Dispose() { }
    }

    /// <summary>
    /// While enabled, looks at the log's folder twice a second and raises EventRecordWritten for
    /// each event file that arrived after it was enabled and matches the query. A remote folder
    /// that goes away is raised once as an error, as a lost connection is.
    /// </summary>
    public class EventLogWatcher : IDisposable
    {
        private readonly EventLogQuery query;
        private readonly object sync = new object();
        private Timer timer;
        private string folder;
        private HashSet<string> seen;

        public EventLogWatcher(EventLogQuery query)
        {
            this.query = query;
        }

        public event EventHandler<EventRecordWrittenEventArgs> EventRecordWritten;

        public bool Enabled
        {
            get { lock (sync) return timer != null; }
            set
            {
                lock (sync)
                {
                    if (value == (timer != null))
                        return;
                    if (!value)
                    {
                        timer.Dispose();
                        timer = null;
                        return;
                    }
                    folder = query.OpenLogFolder();
                    seen = new HashSet<string>(Directory.GetFiles(folder, "*.xml"));
                    timer = new Timer(Poll);
                    timer.Change(500, Timeout.Infinite);
                }
            }
        }

        private void Poll(object state)
        {
            // Handlers run outside the lock, so one may disable the watcher.
            var arrived = new List<EventRecordWrittenEventArgs>();
            lock (sync)
            {
                if (timer == null || state != (object)timer)
                    return;
                if (!Directory.Exists(folder))
                {
                    timer.Dispose();
                    timer = null;
                    arrived.Add(new EventRecordWrittenEventArgs(null, new EventLogException($"The log {query.Path} is no longer reachable")));
                }
                else
                {
                    foreach (var file in Directory.GetFiles(folder, "*.xml").Where(f => !seen.Contains(f)).OrderBy(f => f, StringComparer.Ordinal))
                    {
                        var record = EventRecord.Load(file);
                        // A file still being written is read again next time, unless it stays unreadable.
                        if (record == null && DateTime.Now - File.GetLastWriteTime(file) < TimeSpan.FromSeconds(2))
                            continue;
                        seen.Add(file);
                        if (record != null && query.Matches(record))
                            arrived.Add(new EventRecordWrittenEventArgs(record, null));
                    }
                }
            }
            arrived.ForEach(e => EventRecordWritten?.Invoke(this, e));
            lock (sync)
            {
                if (state == (object)timer)
                    timer.Change(500, Timeout.Infinite);
            }
        }

        public void Dispose()
        {
            Enabled = false;
        }
    }
}
