/*
 * Runs a Windows service that reads the executable's app settings, opens one cOSListener per
 * configured address and port, and starts a Windows event log monitor picked by operating system
 * version, plus an optional event simulator. OnStart works in a fixed order: it parses the command
 * line, reads the configuration and returns early if that fails, starts the listeners, then the
 * monitor, then the simulator. The simulator depends on the monitor already existing.
 * NotifyClients passes each user notification on to every listener. The static Instance gives
 * listeners the event log source name, and OnStop stops the monitor before the listeners.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.ServiceProcess;
using IDA.Database;
using IDA.EventMonitor;
using IDA.Listener;
using IDA.Parser;
using IDA.Simulator;
using IDA.Utils;

namespace IDA
{
    public class IDA : ServiceBase
    {
        /// <summary>
        /// Starts as "IDA" and falls back to "Application" when the dedicated source cannot be
        /// checked or created. Listeners read it through Instance.EventLogSource.
        /// </summary>
        private string _eventLogSource = String.Empty;
        private IWindowsEventLogMonitor _eventMonitor;
        /// <summary>
        /// Holds one listener per entry of _listeningIPAddresses. InitializeAndStartListeners
        /// rebuilds it on every start.
        /// </summary>
        private List<cOSListener> _server;
        /// <summary>
        /// Comes from the TSVIP setting and is passed only to the Windows 2008 monitor
        /// constructors.
        /// </summary>
        private bool _terminalServicesEnabled = false;
        private EventSimulator _eventSimulator;
        /// <summary>
        /// This same list instance is handed to every listener. With the empty default, no address
        /// matches, so the listeners refuse every client until allowedIP is configured.
        /// </summary>
        private List<IPNetwork> _allowedNetworks;
        private List<string> _excludedUsers;
        /// <summary>
        /// Maps each listen address to its port. ReadConfigurationFile fills it and falls back to
        /// IPAddress.Any on port 9999 when nothing is configured.
        /// </summary>
        private Dictionary<IPAddress,int> _listeningIPAddresses;
        /// <summary>
        /// Passed unchanged to each listener as its initial key.
        /// </summary>
        private byte[] m_encrypKey;
        /// <summary>
        /// Points to the most recently constructed service object and is assigned at the end of the
        /// constructor.
        /// </summary>
        private static IDA m_instance;
        private System.ComponentModel.IContainer components;

        public IDA()
        {
            _eventLogSource = "IDA";
            _allowedNetworks = new List<IPNetwork>();
            _listeningIPAddresses = new Dictionary<IPAddress, int>();
            _server = new List<cOSListener>();
            m_encrypKey = null; // set only from the encryption setting
            try
            {
                // Checking or creating an event source can throw, for example without sufficient
                // rights. The catch then writes the error under the Application source, and that
                // name becomes the source used from then on.
                if (!EventLog.SourceExists(_eventLogSource))
                {
                    ConsoleHelper.InfoLine("Creating event source IDA in Application events");
                    EventLog.CreateEventSource(_eventLogSource, "Application");
                }
            }
            catch (Exception ex)
            {
                _eventLogSource = "Application";
                EventLog.WriteEntry(_eventLogSource, ex.ToString(), EventLogEntryType.FailureAudit);
                ConsoleHelper.Error(ex.ToString());
            }
            // Configures the ServiceBase's own EventLog, so the one-argument EventLog.WriteEntry
            // calls in OnStart write to the Application log under the chosen source.
            EventLog.Log = "Application";
            EventLog.MachineName = ".";
            EventLog.Source = _eventLogSource;

            try
            {
                InitializeComponent();
            }
            catch (Exception exc)
            {
                EventLog.WriteEntry("IDA", exc.ToString(), EventLogEntryType.Information);
            }
            m_instance = this;
        }

        public static IDA Instance
        {
            get { return m_instance; }
        }

        public string EventLogSource
        {
            get { return _eventLogSource; }
        }

        /// <summary>
        /// Every listener runs the same argument checks, so invalid input throws from the first
        /// listener before any listener sends anything.
        /// </summary>
        public void NotifyClients(string username, IPAddress ip, IList<string> groups, int timeout, cOSListener.NotifyAction action)
        {
            foreach (var server in _server)
            {
                server.NotifyClients(username, ip, groups, timeout, action);
            }
        }

        /// <summary>
        /// Runs the same startup path that the service controller triggers through OnStart.
        /// </summary>
        public void Start(string[] args)
        {
            OnStart(args);
        }

        public IList<string> GetUsers()
        {
            return null;
        }      

        protected override void OnStart(string[] args)
        {
            try
            {

                if (args != null)
                {
                    ConsoleHelper.InfoLine("Command line arguments: {0} ", string.Join(" ", args));
                }

                // The simulator's user count and interval are fixed here and cannot be set from
                // the command line.
                bool sim = false, verbose = false;

                int usersToSimulate = 2;
                int simInterval = 10000;

                ParseCommandLine(args, ref sim, ref verbose);

                // When the configuration cannot be opened, nothing is started and no version
                // message is written.
                if (!ReadConfigurationFile())
                    return;

                string logName;
                string eventSource;

            

                // In simulation the monitor watches the Application log for the SSOSIM source
                // instead of the Security log.
                if (sim)
                {
                    logName = "Application";
                    eventSource = "SSOSIM";
                }
                else
                {
                    logName = "Security";
                    eventSource = "Security";
                }

                InitializeAndStartListeners(verbose);
                InitializeAndStartEventMonitor(logName, eventSource, sim);


                if (sim)
                {

                    // This must come after InitializeAndStartEventMonitor, because
                    // InitializeSimulator casts _eventMonitor to the simulation interface. A
                    // non-simulation monitor would give null through the "as" cast.
                    InitializeSimulator(usersToSimulate, simInterval);
                    StartSimulator();
                }

                // Each step is null-checked, so the version text becomes "?" whenever the
                // assembly, its name or its version is unavailable.
                Assembly executingAssembly = Assembly.GetExecutingAssembly();
                AssemblyName assemblyName = executingAssembly != null ? executingAssembly.GetName() : null;
                Version version = assemblyName != null ? assemblyName.Version : null;
                var s = version != null ? version.ToString() : "?";
                
                Console.WriteLine("Starting IDA v." + s);
                EventLog.WriteEntry("Starting IDA v." + s);
            }
            catch (Exception e)
            {
                EventLog.WriteEntry("IDA", e.ToString(), EventLogEntryType.Error);
                Console.WriteLine(e);
                // Stop goes through OnStop to _Stop, which shuts down whatever was started before
                // the failure.
                this.Stop();
            }

        }


        private void InitializeAndStartEventMonitor(string logName, string eventSource, bool sim)
        {
            _eventMonitor = GetEventMonitor(logName, eventSource,
                                            _terminalServicesEnabled, sim);
            _eventMonitor.Init();
            _eventMonitor.Start();
        }
        private void InitializeAndStartListeners(bool verbose)
        {
            // Clearing first stops a repeated start from keeping the old listeners. Every listener
            // is created and given its Init call before any of them is started.
            _server.Clear();

            foreach (var ip in _listeningIPAddresses.Keys)
            {
                var listener = new cOSListener(ip, _listeningIPAddresses[ip], m_encrypKey, _allowedNetworks);
                listener.Init(verbose);
                _server.Add(listener);
            }

            foreach (var cOSlistener in _server)
            {
                cOSlistener.Start();
            }
        }
        private void InitializeSimulator(int users, int interval)
        {
            _eventSimulator = new EventSimulator(users, interval, _eventMonitor as IWindowsEventLogMonitorSim);
            _eventSimulator.Init();
        }
        private void StartSimulator()
        {
            _eventSimulator.Start();
        }
        /// <summary>
        /// Strips leading '-' and '/' characters and any "=value", then compares
        /// case-insensitively. For example "--Verbose=1" becomes "Verbose" and turns on verbose
        /// mode. Unknown arguments are ignored, and the verbose flag is also set globally on
        /// ConsoleHelper.
        /// </summary>
        private static void ParseCommandLine(string[] args, ref bool sim, ref bool verbose)
        {
            
            if (args != null && args.Length > 0)
            {
                foreach (var arg in args)
                {
                    var s = arg.TrimStart(new[] {'-', '/'});
                    if (s.Contains("="))
                    {
                        s = s.Substring(0, s.IndexOf("="));
                    }

                    if (s != null && s.ToLower() == "verbose")
                    {
                        verbose = true;
                        ConsoleHelper.Verbose = true;
                    }

                    if (s != null && s.ToLower() == "sim")
                    {
                        sim = true;
                    }

                }
            }
        }

        protected override void OnStop()
        {
            _Stop();
        }

        /// <summary>
        /// Safe to call when startup failed early, because the monitor is null-checked and _server
        /// may simply be empty.
        /// </summary>
        private void _Stop()
        {
            if (_eventMonitor != null)
                _eventMonitor.Stop();

            foreach (var cOSlistener in _server)
            {
                cOSlistener.Stop();
            }
        }

        /// <summary>
        /// Version 5.2 selects the Windows 2003 monitors, and the 2003 monitors ignore
        /// terminalServicesEnabled. Versions 6.0, 6.1 and 6.2 select the Windows 2008 monitors. Any
        /// other version throws NotSupportedException, which OnStart catches, logs and answers by
        /// stopping. The global VersionHelper.is2k3 flag is set to match the branch taken.
        /// </summary>
        private IWindowsEventLogMonitor GetEventMonitor(string logName, string eventSource, bool terminalServicesEnabled, bool sim)
        {
            var osVersion = Environment.OSVersion.Version;
            
            if (osVersion.Major == 5 && osVersion.Minor == 2)
            {
                ConsoleHelper.InfoLine("Initializing for Windows 2003");
                VersionHelper.is2k3 = true;
                if (sim)
                    return new WindowsEventLogMonitorWin2k3Sim(logName, eventSource, string.Empty);
                
                return new WindowsEventLogMonitorWin2k3(logName, eventSource);
            }

            // For example, version 6.1 matches the first test and 6.2 matches the second.
            if ((osVersion.Major == 6 && (osVersion.Minor == 0 || osVersion.Minor == 1)) || (osVersion.Major == 6 && (osVersion.Minor == 0 || osVersion.Minor == 2)))
            {
                ConsoleHelper.InfoLine("Initializing for  Windows 2008");
                VersionHelper.is2k3 = false;
                if (sim)
                    return new WindowsEventLogMonitorWin2k8Sim(logName, eventSource, terminalServicesEnabled, string.Empty);

                return new WindowsEventLogMonitorWin2k8(logName, eventSource, terminalServicesEnabled);
            }

            throw new NotSupportedException("Albetro identity awareness agent is only supported on Windows 2003 Server and Windows 2008 Server editions "
                + "(Ver: " + osVersion.Major + "." + osVersion.Minor + ")");
        }

        /// <summary>
        /// Returns false when the configuration file is missing or cannot be opened. Otherwise it
        /// applies each known key in the order the settings are enumerated and ignores unknown
        /// keys. Timeout and excluded users are pushed straight into the AuthManager singleton,
        /// while the other values only take effect when listeners and the monitor are created
        /// afterwards.
        /// </summary>
        private bool ReadConfigurationFile()
        {
            // Clearing here matters only when listeningIP is absent, because that setting replaces
            // the whole dictionary.
            _listeningIPAddresses.Clear();

            Configuration config;
            try
            {
                config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                if (!config.HasFile)
                {
                    ConsoleHelper.ErrorLine("Failed to open IDA configuration.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                ConsoleHelper.ErrorLine("Failed to open IDA configuration.");
                ConsoleHelper.ErrorLine(ex.ToString());
                return false;
            }

            KeyValueConfigurationCollection appSettings = config.AppSettings.Settings;

            foreach (KeyValueConfigurationElement keyValueConfigurationElement in appSettings)
            {
                switch (keyValueConfigurationElement.Key)
                {
                    case "timeout":
                        int timeout = ConfigurationHelper.GetUserTimeOut(keyValueConfigurationElement.Value);
                        AuthManager.Instance.SetTimeout(timeout);
                        break;
                    case "encryption":
                        var encryptionKey = ConfigurationHelper.GetEncryptionKey(keyValueConfigurationElement.Value);
                        // A null key leaves any previously stored key in place.
                        if (encryptionKey != null)
                        {
                            m_encrypKey = encryptionKey;
                        }
                        break;
                    case "allowedIP":
                        // Replaces the list outright. Listeners created before this point keep the
                        // old list.
                        _allowedNetworks = ConfigurationHelper.GetAllowedNetworks(keyValueConfigurationElement.Value);
                        break;
                    case "excludedUsers":
                        _excludedUsers = ConfigurationHelper.GetExcludedUsers(keyValueConfigurationElement.Value);
                        AuthManager.Instance.SetExcludedUsers(_excludedUsers);
                        break;

                    case "listeningIP":
                        _listeningIPAddresses = ConfigurationHelper.GetListeningIpAddresses(keyValueConfigurationElement.Value);
                        break;

                    case "TSVIP":
                        if(keyValueConfigurationElement != null)
                            Boolean.TryParse(keyValueConfigurationElement.Value, out _terminalServicesEnabled);
                        break;
                }
            }

            // Falls back to every interface on port 9999 when the configuration names no listen
            // address.
            if (_listeningIPAddresses.Count == 0)
            {
                _listeningIPAddresses.Add(IPAddress.Any, 9999);
            }

            return true;
        }


        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "IDA";
        }
    }
}
