/*
 * Runs the identity service. On start it reads the app settings into one IDASettings instance and
 * builds the directory helper from the forest's global catalogs. It then creates the
 * authentication manager that tracks signed-in users. After that it starts one network listener
 * per configured endpoint, and one event log monitor per remote host plus an optional local one.
 * The manager's UserChanged event is relayed to the clients of every listener. The listener list
 * is filled before the monitors start. Stopping disposes the monitors and then stops the
 * listeners.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Configuration;
using NLog;
using IDA.Common.Helper;
using IDA.EventMonitor;
using IDA.Utils;
using IDA.Common.Enums;
using IDA.Interfaces;
using IDA.Parser;
using IDA.cOS;
using IDA.Authentication;
using AuthenticationManager = IDA.Authentication.AuthenticationManager;
using IDA.Common.Models;
using System.DirectoryServices.ActiveDirectory;
using IDA.Extensions;

namespace IDA
{
    public class IDA : ServiceBase
    {
        /// <summary>
        /// One static logger shared by every instance of the class.
        /// </summary>
        private static Logger AnotarLogger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Filled in InitializeAndStartEventMonitor and walked again by _Stop to dispose each
        /// monitor.
        /// </summary>
        private readonly List<EventLogMonitor> eventMonitors = new List<EventLogMonitor>();
        /// <summary>
        /// Read by AuthManager_UserChanged on every user change, so it must be filled before events
        /// arrive.
        /// </summary>
        private readonly List<cOSListener> coreListeners = new List<cOSListener>();
        /// <summary>
        /// A single instance whose defaults ReadConfigurationFile overwrites. Inside that method a
        /// local variable named settings hides this field, which is why the method writes through
        /// this.settings.
        /// </summary>
        private readonly IDASettings settings = new IDASettings();

        /// <summary>
        /// Stays null until OnStart gets past configuration reading. GetUsers relies on that and
        /// returns an empty list.
        /// </summary>
        private AuthenticationManager authManager = null;
        private IADHelper adHelper = null;
        private IContainer components = null;

        /// <summary>
        /// Public Constructor for WindowsService.
        /// - Put all of your Initialization code here.
        /// </summary>
        public IDA()
        {
            // A failure in InitializeComponent is only logged. Construction goes on, and Instance
            // is still set.
            try
            {
                InitializeComponent();
            }
            catch (Exception e)
            {
                AnotarLogger.ErrorException($"Method: '{MethodBase.GetCurrentMethod()}'. " + e.Message, e);
            }
            // Points at the most recently constructed object; a later construction replaces it.
            Instance = this;
        }

        public static IDA Instance { get; private set; }

        /// <summary>
        /// Exposes the protected OnStart, so console debug mode can run the service without the
        /// service control manager.
        /// </summary>
        public void Start(string[] args)
        {
            OnStart(args);
        }

        /// <summary>
        /// Gives an empty list before a successful start, or when the configuration could not be
        /// read.
        /// </summary>
        public IEnumerable<UserLoginInfo> GetUsers()
        {
            if (authManager != null)
            {
                return authManager.GetLoginUsers();
            }

            return new List<UserLoginInfo>();
        }

        /// <summary>
        /// The Main Thread: This is where your Service is Run.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                // In debug mode args is null when nothing follows the debug argument, so the join
                // is skipped.
                if (args != null)
                {
                    AnotarLogger.Debug($"Command line arguments: {string.Join(" ", args)}");
                }

                bool isVerboseEnabled = false;
                ParseCommandLine(args, ref isVerboseEnabled);

                // If the config file cannot be opened, OnStart returns here without throwing.
                // authManager stays null and no listeners or monitors are created.
                if (!ReadConfigurationFile()) { return; }

                // GetGlobalCatalogServers never throws; on directory errors it returns the names
                // gathered so far, possibly none.
                adHelper = new ADHelper(settings.QueryGC, GetGlobalCatalogServers());
                authManager = new AuthenticationManager(settings.Timeout, settings.RefreshTimeout, settings.ExcludedUsers, adHelper);
                // Subscribed before the listeners and monitors start, so no change raised
                // afterwards is lost.
                authManager.UserChanged += AuthManager_UserChanged;

                string securityLogSource = "Security", eventSource = "Security";
                InitializeAndStartListeners();
                InitializeAndStartEventMonitor(securityLogSource, eventSource);

                var ver = Assembly.GetExecutingAssembly()?.GetName()?.Version?.ToString() ?? "?";
                AnotarLogger.Info($"Starting IDA v.{ver}");
            }
            catch (Exception e)
            {
                // Any startup failure, including the unsupported-OS exception, ends here. Stop
                // then runs OnStop, which shuts down whatever monitors and listeners were already
                // created.
                AnotarLogger.Fatal(e, $"Method: '{MethodBase.GetCurrentMethod()}'. {e.Message}");
                Stop();
            }           
        }

        /// <summary>
        /// Every listener gets the user's full name, IP, group names and remaining time in whole
        /// seconds. Convert.ToInt32 rounds to the nearest integer, so 89.6 seconds left is sent as
        /// 90.
        /// </summary>
        private void AuthManager_UserChanged(object sender, UserHasChangedArgs e)
        {
            // Notify all listening daemons
            coreListeners.ForEach(x => x.NotifyClients(e.User.Account.FullName, e.User.IpAddress, e.User.GetListOfGroupsAsStrings(), Convert.ToInt32(e.User.GetRemainingTime(DateTime.Now).TotalSeconds), e.Action));
        }

        private void InitializeAndStartEventMonitor(string logName, string eventSource)
        {
            var operatingSystemVersion = Environment.OSVersion.Version;
            // Versions below 6.1 are rejected. For example 5.2 and 6.0 throw, while 6.1, 6.2 and
            // 10.0 pass.
            if (operatingSystemVersion.Major < 6 || (operatingSystemVersion.Major == 6 && operatingSystemVersion.Minor < 1))
            {
                throw new NotSupportedException($"Albetro identity awareness agent is not support this OS(Current Version: {operatingSystemVersion})");
            }

            AnotarLogger.Debug($"Initializing for Windows 2008R2 and higher");
            // One parser is shared by every monitor, so all of them apply the same TSVIP, filtered
            // IP and default action rules.
            LogParser parser = new LogParser(settings.TSVIP, settings.FilteredIP, settings.DefaultAction);

            // A monitor is created for each remote host name, in config order, followed by the
            // local monitor when enabled.
            settings.RemoteMonitors.ForEach(monitor =>
            {
                var eventMonitor = new EventLogMonitor(parser, authManager, monitor);
                eventMonitors.Add(eventMonitor);
            });
            if (settings.LocalMonitorEnabled)
            {
                var eventMonitor = new EventLogMonitor(parser,authManager);
                eventMonitors.Add(eventMonitor);
            }

            // All monitors are constructed before any is started.
            eventMonitors.ForEach(eventMonitor =>
            {
                eventMonitor.Start();
            });
        }

        private void InitializeAndStartListeners()
        {
            // Drops listeners from any earlier call, so only the endpoints in the current settings
            // are served.
            coreListeners.Clear();

            foreach (var endPoint in settings.ListeningIPAddresses)
            {
                // Each endpoint gets its own listener sharing the same authentication manager,
                // encryption key and allowed networks.
                var coreListener = new cOSListener(endPoint, authManager, settings.EncryptionKey, settings.AllowedNetworks);
                coreListeners.Add(coreListener);
            }

            coreListeners.ForEach(x => x.Start());
        }

        /// <summary>
        /// Strips leading dashes or slashes and splits at the first '='. For example "--Verbose=1"
        /// gives option "Verbose" and value "1". Only "verbose" is recognised, case-insensitively,
        /// and any value is ignored.
        /// </summary>
        private void ParseCommandLine(string[] args, ref bool verbose)
        {
            if (args != null && args.Length > 0)
            {
                foreach (var arg in args)
                {
                    var option = arg.TrimStart('-', '/');
                    var value = "";
                    if (option.Contains("="))
                    {
                        value = option.Substring(option.IndexOf("=") + 1);
                        option = option.Substring(0, option.IndexOf("="));
                    }

                    // Unrecognised options fall through the switch silently.
                    switch (option?.ToLower())
                    {
                        case "verbose":
                            verbose = true;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Reached both from the service control manager and from Stop() in debug mode or after a
        /// failed start.
        /// </summary>
        protected override void OnStop()
        {
            _Stop();
        }

        /// <summary>
        /// Monitors are disposed first, so no new logon events are fed in while the listeners are
        /// being stopped.
        /// </summary>
        private void _Stop()
        {
            // Stop monitoring Event log
            foreach (var item in eventMonitors)
            {
                item.Dispose();
            }

            // Stop Auth Server Daemon
            foreach (var listener in coreListeners)
            {
                listener.Stop();
            }
        }
               
        /// <summary>
        /// Returns false only when the config file cannot be opened. An exception from
        /// UpdateConfigurationFile is not caught here and reaches OnStart's handler. Keys are
        /// matched case-sensitively, and unknown keys are ignored.
        /// </summary>
        private bool ReadConfigurationFile()
        {
            // Writes any missing default keys before reading, so the read below sees them.
            UpdateConfigurationFile();

            // Cleared first, so a config without listeningIP starts no listeners.
            this.settings.ListeningIPAddresses.Clear();

            Configuration configuration;
            try
            {
                configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                if (!System.IO.File.Exists(configuration.FilePath)) // Mono's HasFile is true for a missing file
                {
                    AnotarLogger.Fatal($"Method: '{MethodBase.GetCurrentMethod()}'. Failed to open IDA configuration");
                    return false;
                }
            }
            catch (Exception e)
            {
                AnotarLogger.FatalException($"Method: '{MethodBase.GetCurrentMethod()}'. Failed to open IDA configuration", e);
                return false;
            }

            var settings = configuration.AppSettings.Settings;

            // Keys are handled in file order, and that order matters for filteredIP. If filteredIP
            // comes before defaultAction=Deny, its entries are built with the earlier default
            // action, Allow.
            foreach (KeyValueConfigurationElement element in settings)
            {
                var key = element.Key;
                switch (key)
                {
                    #region Timeout
                    case "timeout":
                        // The helper's result is taken as seconds, so a value of 3600 gives a
                        // one-hour timeout.
                        var timeout = ConfigurationHelper.GetUserTimeOut(element.Value);
                        this.settings.Timeout = TimeSpan.FromSeconds(timeout);
                        break;
                    #endregion

                    #region Encryption
                    case "encryption":
                        var encryptionKey = ConfigurationHelper.GetEncryptionKey(element.Value);
                        // A null key keeps the previous key, so an unusable value does not clear
                        // it.
                        if (encryptionKey != null)
                            this.settings.EncryptionKey = encryptionKey;
                        break;
                    #endregion

                    #region AllowedIP
                    case "allowedIP":
                        this.settings.AllowedNetworks = ConfigurationHelper.GetAllowedNetworks(element.Value);
                        break;
                    #endregion

                    #region ExcludedUsers
                    case "excludedUsers":
                        this.settings.ExcludedUsers = ConfigurationHelper.GetValuesAsList(element.Value);
                        break;
                    #endregion

                    #region ListeningIPAddresses
                    case "listeningIP":
                        this.settings.ListeningIPAddresses = ConfigurationHelper.GetListeningIpAddresses(element.Value);
                        break;
                    #endregion

                    case "defaultAction":
                        // A value that Enum.TryParse rejects keeps the previous action.
                        if (Enum.TryParse(element.Value, out ActionState defaultState))
                        {
                            this.settings.DefaultAction = defaultState;
                        }
                        break;

                    case "filteredIP":
                        // Uses this.settings.DefaultAction as it stands at this point in the loop.
                        this.settings.FilteredIP = ConfigurationHelper.GetFilteredIPAddresses(element.Value, this.settings.DefaultAction);
                        break;

                    #region QueryGC
                    case "queryGc":
                        // A value that bool.TryParse rejects keeps the default of true.
                        if (bool.TryParse(element.Value, out bool queryDomainControllers))
                        {
                            this.settings.QueryGC = queryDomainControllers;
                        }
                        break;    
                    #endregion
                    case "TSVIP":
                        if (bool.TryParse(element?.Value, out bool useTSVIP))
                        {
                            this.settings.TSVIP = useTSVIP;
                        }
                        break;
                    #region LocalMonitorEnabled
                    case "localMonitorEnabled":
                        if (bool.TryParse(element.Value, out bool localMonitorEnabled))
                        {
                            this.settings.LocalMonitorEnabled = localMonitorEnabled;
                        }
                        break;
                    #endregion
                    case "remoteMonitors":
                        this.settings.RemoteMonitors = ConfigurationHelper.GetValuesAsList(element.Value);
                        break;
                    case "refreshTimeout":
                        this.settings.RefreshTimeout = TimeSpan.FromSeconds(ConfigurationHelper.GetUserTimeOut(element.Value));
                        break;
                    // These keys are recognised but have no effect on the settings here.
                    case "globalCatalogServers":
                    case "globalCatalogServersComment":
                    case "queryAllGc":
                    case "filteredIPComments":
                    case "databasePath":
                    default:
                        break;
                }
            }
            return true;
        }

        /// <summary>
        /// Opens the executable's config file, adds defaultAction and refreshTimeout if they are
        /// absent, and saves when it added one. Saving needs write access to the file, and a
        /// failure propagates to the caller.
        /// </summary>
        private void UpdateConfigurationFile()
        {
            var configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            var appSettings = configuration.AppSettings.Settings;
            var keyCount = appSettings.Count;
            if (appSettings["defaultAction"] == null)
            {
                appSettings.Add("defaultAction", "Allow");
            }
            if (appSettings["refreshTimeout"] == null)
            {
                // The invariant culture makes the stored text "60" regardless of the machine's
                // locale.
                appSettings.Add("refreshTimeout", 60.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            // Saved only when a key was added to an existing file: Mono's Modified save of an
            // unchanged file drops its appSettings.
            if (appSettings.Count != keyCount && System.IO.File.Exists(configuration.FilePath))
                configuration.Save(ConfigurationSaveMode.Modified);
            // Discards the cached appSettings section, so later ConfigurationManager reads see the
            // saved keys.
            ConfigurationManager.RefreshSection(configuration.AppSettings.SectionInformation.Name);
        }

        /// <summary>
        /// Lists one entry per global catalog in the current forest.
        /// </summary>
        private List<string> GetGlobalCatalogServers()
        {
            var result = new List<string>();
            try
            {
                var globalCatalog = Forest.GetCurrentForest().FindAllGlobalCatalogs();
                foreach (GlobalCatalog item in globalCatalog)
                {
                    // The domain name is stored, not the server name, so two catalogs in the same
                    // domain add that name twice.
                    result.Add(item.Domain.Name);
                }
            }
            catch (ActiveDirectoryOperationException e)
            {
                AnotarLogger.Error(e, $"Method: '{MethodBase.GetCurrentMethod()}'. A call to the active directory service resulted in an error");
            }
            catch (ActiveDirectoryServerDownException e)
            {
                AnotarLogger.Error(e, $"Method: '{MethodBase.GetCurrentMethod()}'. The Active directory server is either busy or unavailable");
            }
            catch (ObjectDisposedException e)
            {
                AnotarLogger.Error(e, $"Method: '{MethodBase.GetCurrentMethod()}'. The object is disposed");
            }
            catch (Exception e)
            {
                AnotarLogger.Error(e, $"Method: '{MethodBase.GetCurrentMethod()}'. Unknown error occurred");
            }

            // Every error type is logged and swallowed, so the caller always gets a list.
            return result;
        }

        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "IDA";
        }

        /// <summary>
        /// components is never assigned in this class, so only the base disposal runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion
    }
}
