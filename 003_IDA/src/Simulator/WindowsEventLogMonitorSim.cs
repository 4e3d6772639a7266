/*
 * Simulated event-log monitors that reuse the Win2k3 and Win2k8 monitor classes but skip their
 * real setup. Init and Start do nothing, and reading recent logs and cleanup only print a message.
 * The Win2k8 variant passes any event given to GenerateEvent straight to the base class's
 * HandleLogEvent, so injected events get the base handling, while the Win2k3 variant ignores them.
 * Each also returns a new event generator for its platform, built with a null argument.
 */
using System;
using IDA.Parser;
using IDA.Utils;
using IDA.EventMonitor;

namespace IDA.Simulator
{
    class WindowsEventLogMonitorWin2k3Sim : WindowsEventLogMonitorWin2k3, IWindowsEventLogMonitorSim
    {
        private string _logFilePath = String.Empty;
        
        public WindowsEventLogMonitorWin2k3Sim(string logName, string eventSource, string logFilePath)
            : base(logName, eventSource)
        {
            this._logFilePath = logFilePath;
        }

        public override void Init()
        {
        }

        public override void Start()
        {
    
        }

        protected override void ReadRecentLogs(int h)
        {
            ConsoleHelper.InfoLine("Reading recent logs");
        }

        protected override void Cleanup()
        {
            ConsoleHelper.InfoLine("Cleaning up Event monitor");
        }

        public IEventGenerator GetEventGenerator()
        {
            return new EventGeneratorWin2K3(null);
        }

        public void GenerateEvent(long eventId, string eventData)
        {
        }
    }
    class WindowsEventLogMonitorWin2k8Sim : WindowsEventLogMonitorWin2k8, IWindowsEventLogMonitorSim
    {
        private string _logFilePath = String.Empty;
        public WindowsEventLogMonitorWin2k8Sim(string logName, string eventSource, bool terminalServices, string logFilePath)
            : base(logName, eventSource, terminalServices)
        {
            this._logFilePath = logFilePath;
        }

        public override void Init()
        {
        }

        public override void Start()
        {       
        }

        protected override void ReadRecentLogs(int h)
        {
            ConsoleHelper.InfoLine("Reading recent logs");
        }

        protected override void Cleanup()
        {
            ConsoleHelper.InfoLine("Cleaning up Event monitor");
        }

        public IEventGenerator GetEventGenerator()
        {
            return new EventGeneratorWin2K8(null);
        }
        public void GenerateEvent(long eventId, string eventData)
        {
            HandleLogEvent(eventId, eventData);
        }
    }
}
