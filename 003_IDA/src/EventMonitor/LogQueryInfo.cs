/*
 * Describes one log to watch: its query, log name and source.
 */
namespace IDA.EventMonitor
{
    public class LogQueryInfo
    {
        public string LogEventQuery { get; set; }
        public string LogPath { get; set; }
        public string LogSource { get; set; }
    }
}
