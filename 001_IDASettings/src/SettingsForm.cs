/*
 * Presents the agent's settings in a tabbed form. It reads them from the agent's appSettings at
 * load, holds them in list views, check boxes, a numeric box and a filter rule grid, and writes
 * them back on save. Every edit handler ends in AllowReconf, which marks the form as changed and
 * enables the Save and Revert menu items; LoadFileConfig and a successful SaveFileConfig clear
 * that state again. A one-second timer polls the shared ServiceController to show the service
 * status and to enable the start, stop and restart items. ManageService runs those operations on a
 * BackgroundWorker behind a modal progress form.
 */
using IDA.Common.Enums;
using IDA.Common.Helper;
using IDA.Common.Models;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;
using IDA_Settings.Utils;
using IDA_Settings.Properties;

namespace IDA_Settings
{
    public partial class SettingsForm : Form
    {
        //Logger-------------------------------------------------------------
        private static Logger AnotarLogger = LogManager.GetLogger("IDA_Settings.SettingsForm");

        /// <summary>
        /// Ordered filter rules. The grid is a view rebuilt from this collection in the same order,
        /// so a grid row index is used directly as an index into FilteredIps.
        /// </summary>
        private FilteredIpAddresses m_filteredIpAddress = new FilteredIpAddresses();

        /// <summary>
        /// InitializeComponent must run first so the controls exist before handlers are attached
        /// and properties are set. The timer is a Windows Forms timer, so its Tick runs on the UI
        /// thread and only once the message loop is pumping.
        /// </summary>
        public SettingsForm()
        {
            InitializeComponent();
            SetupUnhandledExceptionCatch();
            // One controller for the agent's service is shared by the status timer,
            // SaveFileConfig, SettingsForm_Load and the background worker in ManageServiceWorker.
            m_Service = new ServiceController();
            m_Service.ServiceName = "IdentityAwarenessAgent";
            m_serviceStatus = new Timer();
            m_serviceStatus.Tick += m_serviceStatus_Tick;
            // At 1000 ms the status label and the service menu items lag the real service state by
            // about a second at most.
            m_serviceStatus.Interval = 1 * 1000;
            m_serviceStatus.Start();
            // The icon and title set here replace the ones assigned in InitializeComponent.
            Icon = Resources.RennoNor;
            this.Text = "RennoNor Identity Awareness Agent";

            // Each Enter/Leave pair swaps a gray placeholder for an empty box and back again; the
            // remote name box gets its pair from the designer instead.
            textBoxListeningIP.Leave += TextBoxListeningIP_Leave;
            textBoxListeningIP.Enter += TextBoxListeningIP_Enter;
            textBoxListeningPort.Leave += TextBoxListeningPort_Leave;
            textBoxListeningPort.Enter += TextBoxListeningPort_Enter;
            textBoxAllowed.Leave += TextBoxAllowed_Leave;
            textBoxAllowed.Enter += TextBoxAllowed_Enter;
            textBoxExcludedUsers.Leave += TextBoxIgnored_Leave;
            textBoxExcludedUsers.Enter += TextBoxIgnored_Enter;
            txtIpfilter.Enter += TextBoxIPFilter_Enter;
            txtIpfilter.Leave += TextBoxIPFilter_Leave;
            txtComment.Enter += TextBoxIPFilterComment_Enter;
            txtComment.Leave += TextBoxIPFilterComment_Leave;
            // Index 0 selects the first designer item, Allow, so a rule added without touching the
            // box gets that action.
            action_combobox.SelectedIndex = 0;
            AnotarLogger.Info("Method: 'Void .ctor()'. Line: ~81. Identity Awareness Settings Application started.");
        }

        /// <summary>
        /// Registers two process-wide handlers. UI-thread exceptions are logged as warnings and
        /// shown, and the application keeps running. Exceptions on other threads are logged as
        /// fatal, and NLog is shut down so buffered entries are flushed before the runtime ends the
        /// process.
        /// </summary>
        private static void SetupUnhandledExceptionCatch()
        {
            #region Setup unhandled exception handling

            string errorMessage = "Exception caught in last error handling";
            // To catch exceptions that are called from winforms we register a handler
            // that is called when there is an unhandled exception in the main thread.
            Application.ThreadException +=
                (object s, System.Threading.ThreadExceptionEventArgs e) =>
                {
                    AnotarLogger.WarnException("Method: 'Void SetupUnhandledExceptionCatch()'. Line: ~95. " + errorMessage, e.Exception);
                    MessageBox.Show(errorMessage + ": " + e.Exception.Message,
                        "Identity Awareness Agent", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                };

            // To catch exceptions that are called from a non-winform context we register
            // a handler that is called when there is an unhandled exception in any thread.
            AppDomain.CurrentDomain.UnhandledException +=
                (object s, UnhandledExceptionEventArgs e) =>
                {
                    // ExceptionObject is typed as object and need not be an Exception, hence the
                    // as-cast and the "unknown" text in the message.
                    Exception ex = e.ExceptionObject as Exception;
                    AnotarLogger.FatalException("Method: 'Void SetupUnhandledExceptionCatch()'. Line: ~102. " + errorMessage, ex);
                    MessageBox.Show(errorMessage + ": " + (ex != null ? ex.Message : "unknown"),
                        "Identity Awareness Agent", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    NLog.LogManager.Shutdown();
                };

            #endregion
        }

        #region Enums

        /// <summary>
        /// Passed to the worker as its argument, and used to pick the progress title, the progress
        /// steps and the failure message.
        /// </summary>
        private enum ServiceOperation
        {
            Start,
            Stop,
            Restart
        }

        #endregion

        #region Member attributes

        private const int SERVICE_COMMAND_RECONFIGURE = 129;
        /// <summary>
        /// How long a start or stop may take before it counts as failed.
        /// </summary>
        private static readonly TimeSpan SERVICE_TIMEOUT = TimeSpan.FromSeconds(30);
        private const string FILE_NAME_CONFIG = "IDA.exe";
        /// <summary>
        /// The DEFAULT_*_TEXT values are placeholder texts. Handlers compare box contents with them
        /// to tell a placeholder from real input, so each must equal the matching Text value set in
        /// the designer.
        /// </summary>
        private const string DEFAULT_LISTENING_TEXT = "Enter IP";
        private const string DEFAULT_COMMENT_TEXT = "Comment";
        private const string DEFAULT_IPFILTER_TEXT = "Enter IP address, IP range or network";
        private const string DEFAULT_LISTENING_PORT_TEXT = "Port";
        private const string DEFAULT_ALLOWED_TEXT = "Enter IP or network";
        /// <summary>
        /// Handed both to Fill when loading the allowed list and to GetConcatenatedData when saving
        /// it.
        /// </summary>
        private const string DEFAULT_ALLOWED_FALLBACK_VALUE = "0.0.0.0/0";
        private const string DEFAULT_IGNORED_TEXT = "Enter user to exclude";
        private const string DEFAULT_REMOTE_TEXT = "Enter IP or computer name";

        private ServiceController m_Service;
        private Timer m_serviceStatus;
        /// <summary>
        /// Set by AllowReconf on any edit, and cleared after a load or a successful save;
        /// OnFormClosing asks to save only while it is true.
        /// </summary>
        private bool unSaved = false;

        #endregion

        #region Helpers

        /// <summary>
        /// Checks only the listening list's first column and ignores the port, so an address
        /// already listed on another port counts as present. The compare ignores case, so IPv6 hex
        /// digits match in either case.
        /// </summary>
        private bool IsInCollection(string text)
        {
            foreach (ListViewItem item in listViewListening.Items)
            {
                if (string.Equals(item.Text, text, StringComparison.CurrentCultureIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Adds the IP address and/or network entered by the user to the Allowed sources list
        /// </summary>
        private void AllowedAdd()
        {
            // Without a slash the whole text is taken as the address, and the entry is added with
            // no prefix.
            String ipAddress = textBoxAllowed.Text;
            String cidr = String.Empty;

            if (textBoxAllowed.Text.Contains("/"))
            {
                // Check if we have IPaddress/CIDR
                string[] segments = textBoxAllowed.Text.Split('/');

                // At least one part is a valid IP address
                ipAddress = segments[0];
                // Anything after a further slash is dropped.
                cidr = segments[1];  // Should be IPv4/CIDR or IPv6/CIDR

                if (!string.IsNullOrEmpty(cidr))
                {
                    int result;
                    if (int.TryParse(cidr, out result))
                    {
                        cidr = result.ToString();
                    }
                    else
                    {
                        cidr = string.Empty;
                    }
                }
            }

            // Parse the IP address
            IPAddress parsedIpAddress;
            // The list stores the parsed address's ToString, so equivalent spellings are
            // normalised: "2001:0db8::0001" is stored as "2001:db8::1". An entry already in the
            // list is added again.
            if (System.Net.IPAddress.TryParse(ipAddress, out parsedIpAddress))
            {
                listViewAllowed.BeginUpdate();
                if (string.IsNullOrEmpty(cidr))
                {
                    listViewAllowed.Items.Add(parsedIpAddress.ToString());
                }
                else
                {
                    listViewAllowed.Items.Add(parsedIpAddress + "/" + cidr);
                }
                listViewAllowed.EndUpdate();

                // Resetting to the gray placeholder matches what TextBoxAllowed_Leave does, so the
                // next Enter event clears it.
                textBoxAllowed.ForeColor = System.Drawing.Color.Gray;
                textBoxAllowed.Text = DEFAULT_ALLOWED_TEXT;

                AllowReconf();
            }
            else
            {
                // Invalid input leaves the text box as typed so it can be corrected, and nothing
                // is marked as changed.
                MessageBox.Show("The entered IP address is not valid.",
                    "Identity Awareness Agent", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }


        /// <summary>
        /// Adds the username entered to the Excluded users box
        /// </summary>
        private void ExcludedUsersAdd()
        {
            // Adds the text exactly as entered, once ButtonExcludedUsersAdd_Click has checked the
            // user@domain shape; a name already listed is added again.
            ListViewItem item = new ListViewItem(textBoxExcludedUsers.Text);

            listViewExcludedUsers.Items.Add(item);

            textBoxExcludedUsers.ForeColor = System.Drawing.Color.Gray;
            textBoxExcludedUsers.Text = DEFAULT_IGNORED_TEXT;

            AllowReconf();
        }

        #endregion

        #region Menu events

        /// <summary>
        /// Discards edits by emptying the lists and the filter rules and reloading from the file.
        /// </summary>
        private void revertSubMenu_Click(object sender, EventArgs e)
        {
            // Clearing must come first because UpdateListeningIPs only appends rows, and
            // SetDefaultConnectionSettings adds the default listener only to an empty list.
            ClearLists();
            LoadFileConfig();
        }

        /// <summary>
        /// Clears the listboxes
        /// </summary>
        private void ClearLists()
        {
            listViewAllowed.Items.Clear();
            listViewExcludedUsers.Items.Clear();
            listViewListening.Items.Clear();
            listViewRemoteMonitors.Items.Clear();
            m_filteredIpAddress.FilteredIps.Clear();
            UpdateDataGridFiltered();
        }

        /// <summary>
        /// Saves; the form stays open afterwards.
        /// </summary>
        private void saveSubMenu_Click(object sender, EventArgs e)
        {
            SaveFileConfig();
        }

        private void exitSubMenu_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Allows for reconfiguration by activating the Save button
        /// </summary>
        private void AllowReconf()
        {
            // Revert is always enabled after an edit, but Save stays disabled while the listening
            // list is empty. unSaved is set either way, so closing the form still offers to save.
            saveSubMenu.Enabled = true;
            revertSubMenu.Enabled = true;

            if (listViewListening.Items.Count == 0)
            {
                saveSubMenu.Enabled = false;
            }

            unSaved = true;
        }

        /// <summary>
        /// Loads data from the config file
        /// </summary>
        private void LoadFileConfig()
        {
            // The outer try exists for its finally: whether the file is missing, fails to parse or
            // loads fully, defaults are applied and the changed state is reset. The reset is
            // needed because filling the controls fires TextChanged, CheckedChanged and
            // ValueChanged handlers that call AllowReconf.
            try
            {
                // Try opening the configuration file (it should be located in the same directory)
                try
                {
                    System.Configuration.Configuration config;
                    // OpenExeConfiguration opens the configuration belonging to the named
                    // executable, IDA.exe.config, rather than this tool's own file.
                    config = ConfigurationManager.OpenExeConfiguration(FILE_NAME_CONFIG);

                    // Make sure the configuration file exists
                    if (!config.HasFile)
                    {
                        AnotarLogger.Warn("Method: 'Void LoadFileConfig()'. Line: ~217. Configuration file was not found for IDA.exe. Could not load config.");
                        // Returning here still runs the outer finally, so the form ends up with a
                        // default key and listener.
                        return;
                    }

                    // Keys are handled in the order they appear in the file, and keys not listed
                    // below are ignored.
                    foreach (KeyValueConfigurationElement element in config.AppSettings.Settings)
                    {
                        AnotarLogger.Debug("Method: 'Void LoadFileConfig()'. Line: ~224. Reading config - KEY: {0}, VALUE: {1}", element.Key, element.Value);

                        switch (element.Key)
                        {
                            case "encryption":
                                textBoxEncryption.Text = element.Value;
                                break;
                            case "allowedIP":
                                if (listViewAllowed != null)
                                    listViewAllowed.Fill(element.Value,DEFAULT_ALLOWED_FALLBACK_VALUE);
                                break;
                            case "excludedUsers":
                                if (listViewExcludedUsers != null)
                                    listViewExcludedUsers.Fill(element.Value);
                                break;
                            case "listeningIP":

                                if (listViewListening != null)
                                    UpdateListeningIPs(element.Value);
                                break;
                            case "defaultAction":
                                // Parsing through ActionState and printing back means the combo is
                                // selected by the enum member's name, which has to match one of
                                // the item texts, Allow or Deny.
                                var defaultAction = Enum.Parse(typeof(ActionState), element.Value).ToString();
                                if (!string.IsNullOrEmpty(defaultAction))
                                {
                                    cbxDefaultAction.SelectedIndex = cbxDefaultAction.FindString(defaultAction);
                                    cbxDefaultAction.SelectedItem = defaultAction;
                                }
                                else
                                    cbxDefaultAction.SelectedItem = "Allow";
                                break;
                            case "filteredIP":
                                // The rule collection is filled in two steps: addresses with their
                                // actions here, and comments under the next key.
                                m_filteredIpAddress.FillIpAddresses(element.Value);
                                break;
                             // The grid is rebuilt only here during a load, so it shows whatever
                             // filteredIP has filled by the time this key is read. If the
                             // collection reports needsSave, the file is rewritten once every key
                             // is read, which can also raise the restart prompt; the finally below
                             // then resets the menu items and unSaved as usual.
                             case "filteredIPComments":
                                m_filteredIpAddress.FillComments(element.Value);
                                UpdateDataGridFiltered();
                                break;
                            case "queryGc":
                                // Convert.ToBoolean accepts "True" or "False" in any case, which
                                // matches what SaveFileConfig writes through Convert.ToString.
                                cbGCQueryEnabled.Checked = false;
                                if (Convert.ToBoolean(element.Value))
                                {
                                    cbGCQueryEnabled.Checked = true;
                                }
                                break;
                            case "TSVIP":
                                checkBoxTS.Checked = false;
                                if (Convert.ToBoolean(element.Value))
                                {
                                    checkBoxTS.Checked = true;
                                }
                                break;
                            case "timeout":
                                int value;
                                if (int.TryParse(element.Value, out value))
                                {
                                    // The file stores seconds and the box shows whole minutes,
                                    // truncated: 36000 becomes 600, 90 becomes 1, and zero or
                                    // negative values become 0.
                                    numericUpDownTimeOut.Value = value > 0 ? value / 60 : 0;
                                }
                                break;
                            case "localMonitorEnabled":
                                checkBoxLocalMonitoring.Checked = false;
                                if (Convert.ToBoolean(element.Value))
                                {
                                    checkBoxLocalMonitoring.Checked = true;
                                }
                                break;
                            case "remoteMonitors":
                                if (listViewRemoteMonitors != null) listViewRemoteMonitors.Fill(element.Value);
                                break;
                        }
                    }
                    if (m_filteredIpAddress.needsSave)
                        SaveFileConfig();
                }
                catch (ConfigurationErrorsException e)
                {
                    // BareMessage leaves out the file name and line number that Message appends.
                    string message = "Failed to load the configuration file: " + e.BareMessage;
                    AnotarLogger.ErrorException("Method: 'Void LoadFileConfig()'. Line: ~300. " + message, e);
                    MessageBox.Show(message, "Configuration load error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            finally
            {
                // SetDefaultConnectionSettings must run before the reset below, because it can
                // change the key text and so call AllowReconf.
                SetDefaultConnectionSettings();
                revertSubMenu.Enabled = false;
                saveSubMenu.Enabled = false;
                unSaved = false;
            }
        }

        private void SetDefaultConnectionSettings()
        {
            // Set default connection settings if nessessary
            if (string.IsNullOrEmpty(textBoxEncryption.Text))
            {
                // A new random key, as ButtonEncryption_Click makes.
                textBoxEncryption.Text = NewKey();
            }

            if (listViewListening.Items.Count == 0)
            {
                ListViewItem item = new ListViewItem();
                item.Text = "0.0.0.0";
                item.SubItems.Add("9999");

                listViewListening.Items.Add(item);
            }
        }

        /// <summary>
        /// Rewrites the agent's appSettings from the controls and saves only the modified sections.
        /// A missing file is logged and nothing is written, and the changed state and menu items
        /// stay as they were.
        /// </summary>
        private void SaveFileConfig()
        {
            try
            {
                System.Configuration.Configuration config;
                config = ConfigurationManager.OpenExeConfiguration(FILE_NAME_CONFIG);

                // Make sure the configuration file exists
                if (!config.HasFile)
                {
                    AnotarLogger.Error("Method: 'Void SaveFileConfig()'. Line: ~337. Configuration file was not found for IDA.exe. Could not save config.");
                    return;
                }

                // Save encryption key
                if (!string.IsNullOrEmpty(textBoxEncryption.Text))
                {
                    // Each key is removed before it is added because
                    // KeyValueConfigurationCollection.Add on an existing key appends the new value
                    // to the old one instead of replacing it. An empty key box leaves the stored
                    // key as it was.
                    config.AppSettings.Settings.Remove("encryption");
                    config.AppSettings.Settings.Add("encryption", textBoxEncryption.Text);
                }

                // Save allowed IPs
                config.AppSettings.Settings.Remove("allowedIP");
                config.AppSettings.Settings.Add("allowedIP", listViewAllowed.GetConcatenatedData(DEFAULT_ALLOWED_FALLBACK_VALUE));

                // Save listening IP
                if(listViewListening.Items.Count> 0)
                {
                    config.AppSettings.Settings.Remove("listeningIP");
                    config.AppSettings.Settings.Add("listeningIP", ListViewListeningToString());
                }

                // Save defaultAction
                config.AppSettings.Settings.Remove("defaultAction");
                config.AppSettings.Settings.Add("defaultAction", cbxDefaultAction.SelectedItem.ToString());

                // Save filteredIP
                config.AppSettings.Settings.Remove("filteredIP");
                config.AppSettings.Settings.Remove("filteredIPComments");
                // Both filter keys are removed first and written only when the grid has rows, so
                // an empty grid drops them from the file. Comments are joined with ';' in rule
                // order, which is why add_button_Click rejects ';' in a comment.
                if (ipfilter_grid.Rows.Count>0)
                {
                    config.AppSettings.Settings.Add("filteredIP", m_filteredIpAddress.GetIpAddressWithAction());
                    config.AppSettings.Settings.Add("filteredIPComments", string.Join(";", m_filteredIpAddress.FilteredIps.Select(fip => fip.Comment)));
                }

                // Save remote monitoring
                config.AppSettings.Settings.Remove("remoteMonitors");
                // An empty remote list likewise drops the key instead of writing an empty value.
                if (listViewRemoteMonitors.Items.Count > 0)
                {
                    config.AppSettings.Settings.Add("remoteMonitors", listViewRemoteMonitors.GetConcatenatedData());
                }

                // Remove databasePath
                config.AppSettings.Settings.Remove("databasePath");

                // Save ignored users
                config.AppSettings.Settings.Remove("excludedUsers");
                // Unlike the keys above, this one is written whatever the list holds.
                config.AppSettings.Settings.Add("excludedUsers", listViewExcludedUsers.GetConcatenatedData());

                // GC-Query
                config.AppSettings.Settings.Remove("queryGc");
                // Convert.ToString of a bool gives "True" or "False", which the load path reads
                // back with Convert.ToBoolean.
                config.AppSettings.Settings.Add("queryGc", Convert.ToString(cbGCQueryEnabled.Checked));

                // TSVIP
                config.AppSettings.Settings.Remove("TSVIP");
                config.AppSettings.Settings.Add("TSVIP", Convert.ToString(checkBoxTS.Checked));

                // Local monitor-enabled
                config.AppSettings.Settings.Remove("localMonitorEnabled");
                config.AppSettings.Settings.Add("localMonitorEnabled", Convert.ToString(checkBoxLocalMonitoring.Checked));

                // Timeout
                int timeout;
                // The box holds minutes and the file holds seconds, so 600 minutes is saved as
                // 36000. The fallback 10 * 60 * 60 is also 36000 seconds, the same as the
                // designer's default of 600 minutes.
                if (numericUpDownTimeOut != null && int.TryParse(numericUpDownTimeOut.Value.ToString(), out timeout))
                {
                    timeout *= 60;
                }
                else
                {
                    timeout = 10 * 60 * 60;
                }
                config.AppSettings.Settings.Remove("timeout");
                config.AppSettings.Settings.Add("timeout", timeout.ToString());

                // Save file
                config.Save(ConfigurationSaveMode.Modified);

                // The changed state is reset only after Save returns. A
                // ConfigurationErrorsException skips these lines, so the edits still count as
                // unsaved.
                revertSubMenu.Enabled = false;
                saveSubMenu.Enabled = false;
                unSaved = false;

                AnotarLogger.Info("Method: 'Void SaveFileConfig()'. Line: ~406. Configuration saved.");

                // Restart agent if running
                if (m_Service != null && m_Service.Status == ServiceControllerStatus.Running)
                {
                    // Restart is offered only when the service is running, and Status here is
                    // whatever the timer's last Refresh fetched.
                    if (MessageBox.Show("The service is currently running. Do you want to restart it so the changes take effect?",
                                        "Identity Awareness Agent",
                                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        // ManageService blocks in ShowDialog until the restart finishes or fails,
                        // so the log line below is written afterwards.
                        ManageService(ServiceOperation.Restart);
                        AnotarLogger.Debug("Method: 'Void SaveFileConfig()'. Line: ~418. Restart initiated from IDA Settings, in order to make changes take effect.");
                    }
                }
            }
            catch (ConfigurationErrorsException e)
            {
                string message = "Failed to save the configuration: " + e.BareMessage;
                AnotarLogger.ErrorException("Method: 'Void SaveFileConfig()'. Line: ~425. " + message, e);
                MessageBox.Show(message, "Save error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        #endregion

        #region Helper functions

        /// <summary>
        /// Fills 32 bytes from the platform's cryptographic random generator and gives them as 64
        /// hex characters.
        /// </summary>
        private static string NewKey()
        {
            byte[] key = new byte[32];
            using (RandomNumberGenerator rngCsp = RandomNumberGenerator.Create())
                rngCsp.GetBytes(key);
            return Key2Hex(key);
        }

        /// <summary>
        /// Converts a list of key bytes to a printable hex string
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        private static string Key2Hex(byte[] key)
        {
            // Each byte becomes two uppercase hex digits, with a leading zero where needed: {0x0A,
            // 0xFF} gives "0AFF".
            StringBuilder builder = new StringBuilder();
            foreach (byte b in key)
            {
                builder.Append(b.ToString("X2"));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Updates the Listening IPs with values read from configuration file
        /// </summary>
        /// <param name="data"></param>
        private void UpdateListeningIPs(string data)
        {
            // Expects ip:port entries separated by ';', as written by ListViewListeningToString;
            // the empty piece after the trailing ';' is skipped. Rows are appended and never
            // replace existing ones.
            string[] listeningItems = data.Split(new char[] { ';' });

            listViewListening.BeginUpdate();
            foreach (var item in listeningItems)
            {
                if (string.IsNullOrEmpty(item))
                    continue;
                // The port follows the last ':', since an IPv6 address holds colons too.
                int colon = item.LastIndexOf(':');
                string[] listeningParts = colon < 0 ? new[] { item } : new[] { item.Substring(0, colon), item.Substring(colon + 1) };

                if (2 == listeningParts.Length)
                {
                    ListViewItem newItem = new ListViewItem();
                    newItem.Text = listeningParts[0];
                    newItem.SubItems.Add(listeningParts[1]);

                    listViewListening.Items.Add(newItem);
                }
            }
            listViewListening.EndUpdate();
        }

        /// <summary>
        /// Rebuilds the whole grid from the rule collection in order; the remove and move handlers
        /// rely on row i showing FilteredIps[i].
        /// </summary>
        private void UpdateDataGridFiltered()
        {
            ipfilter_grid.Rows.Clear();
            foreach (var ip in m_filteredIpAddress.FilteredIps)
            {
                // Rows.Count is read before Add, so the first column numbers the rows from 1.
                ipfilter_grid.Rows.Add(ipfilter_grid.Rows.Count+1,ip.IPAddress, ip.IPFilterAction.ToString(), ip.Comment);
            }
        }



        private String ListViewListeningToString()
        {
            var s = string.Empty;
            foreach (ListViewItem item in listViewListening.Items)
            {
                s += item.Text + ":" + item.SubItems[1].Text + ";";
            }
            return s;
        }

        private static String GridViewFilteredToString()
        {
            var ipFilterList = new List<string>
            {
                "-10.13.0.13",
                "-10.13.0.101-10.13.0.102",
                "-10.12.0.0/24",
                "+10.13.0.103"
            };
            return string.Join(";", ipFilterList);
        }

        #endregion

        /// <summary>
        /// This and the other CheckedChanged and ValueChanged handlers only mark the form as
        /// changed; values are read from the controls at save time.
        /// </summary>
        private void checkBoxTS_CheckedChanged(object sender, EventArgs e)
        {
            AllowReconf();
        }

        /// <summary>
        /// Runs the operation on a BackgroundWorker while the UI is held behind a modal progress
        /// form until it ends. ProgressChanged and RunWorkerCompleted are raised on this UI thread,
        /// so they can touch serviceForm directly.
        /// </summary>
        private void ManageService(ServiceOperation operation)
        {
            // Show progress form
            ServiceForm serviceForm = new ServiceForm();

            BackgroundWorker serviceWorker = new BackgroundWorker();
            serviceWorker.WorkerReportsProgress = true;
            serviceWorker.DoWork += ManageServiceWorker;
            serviceWorker.ProgressChanged += (sender, e) => { serviceForm.Progress = e.ProgressPercentage; };
            // Error is tested first because reading Result after the worker threw would throw.
            // Result is false when the worker caught an InvalidOperationException.
            serviceWorker.RunWorkerCompleted += (sender, e) =>
            {
                if (e.Error != null || !((bool)e.Result))
                {
                    string message = string.Empty;
                    switch (operation)
                    {
                        case ServiceOperation.Start:
                            message = "Failed to start service.";
                            break;
                        case ServiceOperation.Stop:
                            message = "Failed to stop service.";
                            break;
                        case ServiceOperation.Restart:
                            message = "Failed to restart service.";
                            break;
                    }
                    MessageBox.Show(message, "Service error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    AnotarLogger.Error("Method: 'Void ManageService(ServiceOperation)'. Line: ~529. " + message);
                }
                // The completion is logged whether or not the operation succeeded.
                AnotarLogger.Info("Method: 'Void ManageService(ServiceOperation)'. Line: ~532. {0} operation completed.", operation);
                
                // Closing the progress form ends ShowDialog below and returns control to the
                // caller.
                serviceForm.Close();
            };

            // The title is set before the dialog opens. Starting the worker before ShowDialog is
            // fine: the completion is posted to this thread and handled only once ShowDialog's
            // message loop runs, so Close cannot come before the dialog opens.
            switch (operation)
            {
                case ServiceOperation.Start:
                    serviceForm.Text = "Starting service...";
                    break;
                case ServiceOperation.Stop:
                    serviceForm.Text = "Stopping service...";
                    break;
                case ServiceOperation.Restart:
                    serviceForm.Text = "Restarting service...";
                    break;
            }

            // Start the async, long-running operation in a background thread
            serviceWorker.RunWorkerAsync(operation);

            // Show the progress/wait form exclusively
            serviceForm.ShowDialog();
        }

        /// <summary>
        /// Runs on a worker thread and uses the shared m_Service, which the timer also refreshes on
        /// the UI thread. A service that does not reach the target state within SERVICE_TIMEOUT
        /// fails the operation.
        /// </summary>
        private void ManageServiceWorker(object sender, DoWorkEventArgs e)
        {
            ServiceOperation operation = (ServiceOperation)e.Argument;

            BackgroundWorker serviceWorker = (BackgroundWorker)sender;

            try
            {
                // Perform the service operation
                switch (operation)
                {
                    // The progress steps are 50 once the request is sent and 100 once the target
                    // status is reached.
                    case ServiceOperation.Start:
                        m_Service.Start();

                        serviceWorker.ReportProgress(50);

                        m_Service.WaitForStatus(ServiceControllerStatus.Running, SERVICE_TIMEOUT);

                        serviceWorker.ReportProgress(100);
                        break;
                    case ServiceOperation.Stop:
                        m_Service.Stop();

                        serviceWorker.ReportProgress(50);

                        m_Service.WaitForStatus(ServiceControllerStatus.Stopped, SERVICE_TIMEOUT);

                        serviceWorker.ReportProgress(100);
                        break;
                    // A restart is a full stop followed by a start, reported in quarters: 25 after
                    // Stop is requested, 50 when stopped, 75 after Start is requested and 100 when
                    // running.
                    case ServiceOperation.Restart:
                        m_Service.Stop();

                        serviceWorker.ReportProgress(25);

                        m_Service.WaitForStatus(ServiceControllerStatus.Stopped, SERVICE_TIMEOUT);

                        serviceWorker.ReportProgress(50);

                        m_Service.Start();

                        serviceWorker.ReportProgress(75);

                        m_Service.WaitForStatus(ServiceControllerStatus.Running, SERVICE_TIMEOUT);

                        serviceWorker.ReportProgress(100);
                        break;
                }
            }
            catch (System.InvalidOperationException exp)
            {
                // ServiceController reports a service that cannot be started or stopped with
                // InvalidOperationException, and that case returns false. Any other exception
                // escapes and arrives in the completed handler as e.Error.
                AnotarLogger.ErrorException("Method: 'Void ManageServiceWorker(Object, DoWorkEventArgs)'. Line: ~596. Failed to " + operation.ToString().ToLower() + " the service.", exp);
                e.Result = false;
                return;
            }

            // Signal that the operation has completed
            e.Result = true;
        }

        #region Gui events

        //fix for input fields with default text
        private void TextBoxListeningIP_Enter(object sender, EventArgs e)
        {
            // Making the Add button the AcceptButton lets the Enter key in this box add the entry.
            this.AcceptButton = this.buttonListeningAdd;
            textBoxListeningIP.ForeColor = System.Drawing.Color.Black;
            // Clearing only the exact placeholder keeps real input when the box is entered again.
            if (textBoxListeningIP.Text.Equals(DEFAULT_LISTENING_TEXT))
                textBoxListeningIP.Text = string.Empty;
        }
        private void TextBoxListeningIP_Leave(object sender, EventArgs e)
        {
            // A box left empty gets the gray placeholder back; otherwise its text stays black.
            textBoxListeningIP.ForeColor = System.Drawing.Color.Black;
            if (textBoxListeningIP.Text.Equals(string.Empty))
            {
             textBoxListeningIP.ForeColor = System.Drawing.Color.Gray;
                textBoxListeningIP.Text = DEFAULT_LISTENING_TEXT;
            }
        }

        private void TextBoxIgnored_Enter(object sender, EventArgs e)
        {
            this.AcceptButton = this.buttonExcludedUsersAdd;
            textBoxExcludedUsers.ForeColor = System.Drawing.Color.Black;
            if (textBoxExcludedUsers.Text.Equals(DEFAULT_IGNORED_TEXT))
                textBoxExcludedUsers.Text = string.Empty;
        }

        /// <summary>
        /// The two filter boxes do not change AcceptButton, so pressing Enter in them triggers
        /// whichever button another box set last.
        /// </summary>
        private void TextBoxIPFilter_Enter(object sender, EventArgs e)
        {
           txtIpfilter.ForeColor = System.Drawing.Color.Black;
           if (txtIpfilter.Text.Equals(DEFAULT_IPFILTER_TEXT))
              txtIpfilter.Text = string.Empty;
        }
        private void TextBoxIPFilter_Leave(object sender, EventArgs e)
        {
           txtIpfilter.ForeColor = System.Drawing.Color.Black;
           if (txtIpfilter.Text.Equals(string.Empty))
           {
              txtIpfilter.ForeColor = System.Drawing.Color.Gray;
              txtIpfilter.Text = DEFAULT_IPFILTER_TEXT;
           }
        }

        private void TextBoxIPFilterComment_Enter(object sender, EventArgs e)
        {
            txtComment.ForeColor = System.Drawing.Color.Black;
            if (txtComment.Text.Equals(DEFAULT_COMMENT_TEXT))
                txtComment.Text = string.Empty;
        }
        private void TextBoxIPFilterComment_Leave(object sender, EventArgs e)
        {
            txtComment.ForeColor = System.Drawing.Color.Black;
            if (txtComment.Text.Equals(string.Empty))
            {
                txtComment.ForeColor = System.Drawing.Color.Gray;
                txtComment.Text = DEFAULT_COMMENT_TEXT;
            }
        }

        
        private void TextBoxIgnored_Leave(object sender, EventArgs e)
        {
            textBoxExcludedUsers.ForeColor = System.Drawing.Color.Black;
            if (textBoxExcludedUsers.Text.Equals(string.Empty))
            {
                textBoxExcludedUsers.ForeColor = System.Drawing.Color.Gray;
                textBoxExcludedUsers.Text = DEFAULT_IGNORED_TEXT;
            }
        }

        /// <summary>
        /// Shares the listening Add button with the IP box, so pressing Enter in either box adds
        /// the pair.
        /// </summary>
        private void TextBoxListeningPort_Enter(object sender, EventArgs e)
        {
            this.AcceptButton = this.buttonListeningAdd;
            textBoxListeningPort.ForeColor = System.Drawing.Color.Black;
            if (textBoxListeningPort.Text.Equals(DEFAULT_LISTENING_PORT_TEXT))
                textBoxListeningPort.Text = string.Empty;
        }

        private void TextBoxListeningPort_Leave(object sender, EventArgs e)
        {
            textBoxListeningPort.ForeColor = System.Drawing.Color.Black;
            if (textBoxListeningPort.Text.Equals(string.Empty))
            {
                textBoxListeningPort.ForeColor = System.Drawing.Color.Gray;
                textBoxListeningPort.Text = DEFAULT_LISTENING_PORT_TEXT;
            }
        }

        private void TextBoxAllowed_Enter(object sender, EventArgs e)
        {
            this.AcceptButton = this.buttonAllowedAdd;
            textBoxAllowed.ForeColor = System.Drawing.Color.Black;
            if (textBoxAllowed.Text.Equals(DEFAULT_ALLOWED_TEXT))
                textBoxAllowed.Text = string.Empty;
        }

        private void TextBoxAllowed_Leave(object sender, EventArgs e)
        {
            textBoxAllowed.ForeColor = System.Drawing.Color.Black;
            if (textBoxAllowed.Text.Equals(string.Empty))
            {
                textBoxAllowed.ForeColor = System.Drawing.Color.Gray;
                textBoxAllowed.Text = DEFAULT_ALLOWED_TEXT;
            }
        }

        private void ButtonOK_Click(object sender, EventArgs e)
        {
            try
            {
                SaveFileConfig();
				
				m_Service.Stop();
                m_Service.WaitForStatus(ServiceControllerStatus.Stopped, SERVICE_TIMEOUT);

                m_Service.Start();
                m_Service.WaitForStatus(ServiceControllerStatus.Running, SERVICE_TIMEOUT);
            }
            catch (Exception exp)
            {
                AnotarLogger.ErrorException("Method: 'Void ButtonOK_Click(Object, EventArgs)'. Failed to restart service.", exp);
                MessageBox.Show("Failed to restart service.", "Service error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ButtonCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Wired to the key box's TextChanged, so it also fires when code sets the key during a
        /// load or after generation.
        /// </summary>
        private void BoxTextChanged(object sender, EventArgs e)
        {
            AllowReconf();
        }

        /// <summary>
        /// Shows a new random key.
        /// </summary>
        private void ButtonEncryption_Click(object sender, EventArgs e)
        {
            textBoxEncryption.Text = NewKey();

            // Setting Text has already called AllowReconf through BoxTextChanged unless the new
            // text equals the old one; this call covers that case.
            AllowReconf();

            //setting the focus in an empty groupbox, needed to make sure it cannot click on something stupid
            groupBoxEncryption.Focus();
        }

        private void ButtonAllowedAdd_Click(object sender, EventArgs e)
        {
            //setting the focus in an empty groupbox, needed to make sure it cannot click on something stupid
            groupBoxAllowed.Focus();

            // Whitespace-only text and the placeholder are both rejected before AllowedAdd parses
            // the address.
            if (string.IsNullOrWhiteSpace(textBoxAllowed.Text) || textBoxAllowed.Text.Equals(DEFAULT_ALLOWED_TEXT))
            {
                MessageBox.Show("An IP address has to be entered.",
                    "Identity Awareness Agent", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // correct format
            AllowedAdd();
        }

        private void ButtonListeningAdd_Click(object sender, EventArgs e)
        {
            //setting the focus in an empty groupbox, needed to make sure it cannot click on something stupid
            groupBoxListening.Focus();

            string ipAddress = textBoxListeningIP.Text;
            string port = textBoxListeningPort.Text;

            // Both fields must hold something other than their placeholders before any parsing
            // starts.
            if (string.IsNullOrEmpty(ipAddress) || ipAddress.Equals(DEFAULT_LISTENING_TEXT) 
                || string.IsNullOrEmpty(port) || port.Equals(DEFAULT_LISTENING_PORT_TEXT))
            {
                MessageBox.Show("An IP address and port number has to be entered.",
                    "Identity Awareness Agent", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            int numPort;
            // Ports 0 to 65535 are accepted and printed back, so "0080" is stored as "80"; "70000"
            // or "abc" are rejected.
            if (Int32.TryParse(port, out numPort) && numPort >= 0 && numPort <= 65535)
            {
                port = numPort.ToString();
            }
            else
            {
                MessageBox.Show("The entered port number is not valid.",
                    "Identity Awareness Agent", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Parse the IP address
            IPAddress parsedIpAddress;
            if (System.Net.IPAddress.TryParse(ipAddress, out parsedIpAddress))
            {
                // The duplicate check uses the normalised address and ignores the port, so each
                // address can be listed only once.
                if (IsInCollection(parsedIpAddress.ToString()))
                {
                    MessageBox.Show("The entered IP is already added.",
                        "Identity Awareness Agent", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                ListViewItem item = new ListViewItem();
                item.Text = parsedIpAddress.ToString();
                item.SubItems.Add(port);

                listViewListening.Items.Add(item);

                // Both boxes return to their placeholders so the next Enter event clears them.
                this.textBoxListeningIP.ForeColor = System.Drawing.Color.Gray;
                this.textBoxListeningIP.Text = DEFAULT_LISTENING_TEXT;

                this.textBoxListeningPort.ForeColor = System.Drawing.Color.Gray;
                this.textBoxListeningPort.Text = DEFAULT_LISTENING_PORT_TEXT;

                AllowReconf();
            }
            else
            {
                MessageBox.Show("The entered IP address is not valid.",
                    "Identity Awareness Agent", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ButtonExcludedUsersAdd_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(textBoxExcludedUsers.Text) || textBoxExcludedUsers.Text.Equals(DEFAULT_IGNORED_TEXT))
            {
                MessageBox.Show("A username and domain has to be entered.",
                    "Identity Awareness Agent", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            else
            {
                var bError = false;
                // Splitting on '@': "alice@corp" passes, while "alice" (one part) and "alice@ "
                // (blank domain) fail. Text containing a backslash, such as corp\alice@corp, fails
                // as well. Only the second part is checked, so "a@b@c" passes.
                var strArrUsr = textBoxExcludedUsers.Text.Split(new char[] { '@' });
                if (strArrUsr.Length == 1 || (strArrUsr.Length > 1 && string.IsNullOrWhiteSpace(strArrUsr[1])))
                {
                    bError = true;
                }
                else if (textBoxExcludedUsers.Text.Contains(@"\"))
                {
                    bError = true;
                }

                if (bError)
                {
                    MessageBox.Show("The username and domain has to be entered in the format user@domain.",
                        "Identity Awareness Agent", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }

            // correct format
            //setting the focus in an empty groupbox, needed to make sure it cannot click on something stupid
            groupBoxExcludedUsers.Focus();
            ExcludedUsersAdd();
        }

        /// <summary>
        /// Sets an item's tooltip to its full text the first time it is hovered, so names cut off
        /// by the column width can be read; ShowItemToolTips is enabled in the designer.
        /// </summary>
        private void ListViewExcludedUsers_ItemMouseHover(object sender, ListViewItemMouseHoverEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Item.ToolTipText))
            {
                e.Item.ToolTipText = e.Item.Text;
            }
        }

        private void cbGCQueryEnabled_CheckedChanged(object sender, EventArgs e)
        {
            AllowReconf();
        }

        #endregion

        /// <summary>
        /// Asks only while unSaved is true. Either answer lets the form close, since e.Cancel is
        /// never set, and a failed save is reported without stopping the close.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (unSaved && MessageBox.Show("Save configuration changes?", "Identity Awareness Agent", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                SaveFileConfig();
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Reading Status queries the service for the first time and throws when the service cannot
        /// be found; that path logs, flushes NLog and asks the application to exit. LoadFileConfig
        /// runs after the status check in both cases.
        /// </summary>
        private void SettingsForm_Load(object sender, EventArgs e)
        {
            try
            {
                toolStripStatusLabel1.Text = "Agent service " + m_Service.Status.ToString().ToLower();
            }
            catch (Exception exp)
            {
                string message = "Could not find the Identity Awareness Agent service";

                AnotarLogger.FatalException("Method: 'Void SettingsForm_Load(Object, EventArgs)'. Line: ~881. " + message, exp);
                MessageBox.Show(message, "Identity Awareness Agent", MessageBoxButtons.OK, MessageBoxIcon.Error);
                NLog.LogManager.Shutdown();
                Application.Exit();
            }

            LoadFileConfig();
        }

        private void ButtonListeningRemove_Click(object sender, EventArgs e)
        {
            //setting the focus in an empty groupbox, needed to make sure it cannot click on something stupid
            groupBoxListening.Focus();

            // MultiSelect is off in the designer, so the count is 0 or 1, and 0 means there is
            // nothing to remove.
            if (listViewListening.SelectedItems.Count != 1)
            {
                return;
            }

            listViewListening.SelectedItems[0].Remove();

            // Removing the last listener makes AllowReconf disable Save.
            AllowReconf();
        }

        private void ButtonAllowedRemove_Click(object sender, EventArgs e)
        {
            //setting the focus in an empty groupbox, needed to make sure it cannot click on something stupid
            groupBoxAllowed.Focus();

            if (listViewAllowed.SelectedItems.Count != 1)
            {
                return;
            }

            listViewAllowed.SelectedItems[0].Remove();

            AllowReconf();
        }

        private void ButtonExcludedUsersRemove_Click(object sender, EventArgs e)
        {
            //setting the focus in an empty groupbox, needed to make sure it cannot click on something stupid
            groupBoxExcludedUsers.Focus();

            if (listViewExcludedUsers.SelectedItems.Count != 1)
            {
                return;
            }

            listViewExcludedUsers.SelectedItems[0].Remove();

            AllowReconf();
        }

        /// <summary>
        /// Refresh is needed because ServiceController caches Status after the first read. Start is
        /// enabled only when stopped, and Stop and Restart only when running, so all three are
        /// disabled while the service is in a pending state.
        /// </summary>
        private void m_serviceStatus_Tick(object sender, EventArgs e)
        {
            try
            {
                m_Service.Refresh();

                toolStripStatusLabel1.Text = "Agent service " + m_Service.Status.ToString().ToLower();

                startToolStripMenuItem.Enabled = m_Service.Status == ServiceControllerStatus.Stopped;
                stopToolStripMenuItem.Enabled = m_Service.Status == ServiceControllerStatus.Running;
                restartToolStripMenuItem.Enabled = m_Service.Status == ServiceControllerStatus.Running;
            }
            catch (InvalidOperationException)
            {
                // A service that is not installed throws on every tick; that is shown, not raised.
                toolStripStatusLabel1.Text = "Agent service not found";
                startToolStripMenuItem.Enabled = stopToolStripMenuItem.Enabled = restartToolStripMenuItem.Enabled = false;
            }
        }

        /// <summary>
        /// Remove is enabled only while a row is selected; the allowed, excluded and remote lists
        /// follow the same pattern.
        /// </summary>
        private void listViewListening_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (listViewListening.SelectedItems.Count > 0)
            {
                buttonListeningRemove.Enabled = true;
            }
            else
            {
                buttonListeningRemove.Enabled = false;
            }
        }

        private void numericUpDownTimeOut_ValueChanged(object sender, EventArgs e)
        {
            AllowReconf();
        }

        private void listViewAllowed_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (listViewAllowed.SelectedItems.Count > 0)
            {
                buttonAllowedRemove.Enabled = true;
            }
            else
            {
                buttonAllowedRemove.Enabled = false;
            }
        }

        private void ListViewExcludedUsers_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (listViewExcludedUsers.SelectedItems.Count > 0)
            {
                buttonExcludedUsersRemove.Enabled = true;
            }
            else
            {
                buttonExcludedUsersRemove.Enabled = false;
            }
        }

        private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            AboutForm aboutForm = new AboutForm();
            aboutForm.ShowDialog();
        }

        private void startToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ManageService(ServiceOperation.Start);
        }

        private void stopToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ManageService(ServiceOperation.Stop);
        }

        private void restartToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ManageService(ServiceOperation.Restart);
        }

        private void checkBoxLocalMonitoring_CheckedChanged(object sender, EventArgs e)
        {
            AllowReconf();
        }

        /// <summary>
        /// Any text other than blank or the placeholder is accepted and added exactly as typed.
        /// </summary>
        private void buttonRemoteAdd_Click(object sender, EventArgs e)
        {
            string name = textBoxRemoteName.Text;

            if (string.IsNullOrWhiteSpace(name) || name.Equals(DEFAULT_REMOTE_TEXT))
            {
                MessageBox.Show("An IP address or a computer name has to be entered.",
                    "Identity Awareness Agent", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            listViewRemoteMonitors.Items.Add(name);
            textBoxRemoteName.Text = DEFAULT_REMOTE_TEXT;

            AllowReconf();
        }

        private void textBoxRemoteName_Enter(object sender, EventArgs e)
        {
            this.AcceptButton = this.buttonRemoteAdd;
            textBoxRemoteName.ForeColor = System.Drawing.Color.Black;
            if (textBoxRemoteName.Text.Equals(DEFAULT_REMOTE_TEXT))
                textBoxRemoteName.Text = string.Empty;
        }

        /// <summary>
        /// Unlike the other boxes, whitespace-only text also counts as empty here.
        /// </summary>
        private void textBoxRemoteName_Leave(object sender, EventArgs e)
        {
            textBoxRemoteName.ForeColor = System.Drawing.Color.Black;
            if (string.IsNullOrWhiteSpace(textBoxRemoteName.Text))
            {
                textBoxRemoteName.ForeColor = System.Drawing.Color.Gray;
                textBoxRemoteName.Text = DEFAULT_REMOTE_TEXT;
            }
        }

        private void listViewRemoteMonitors_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (listViewRemoteMonitors.SelectedItems.Count > 0)
            {
                buttonRemoteRemove.Enabled = true;
            }
            else
            {
                buttonRemoteRemove.Enabled = false;
            }
        }

        /// <summary>
        /// MultiSelect is off, so exactly one selected row is required.
        /// </summary>
        private void buttonRemoteRemove_Click(object sender, EventArgs e)
        {
            if (listViewRemoteMonitors.SelectedItems.Count != 1)
            {
                return;
            }

            listViewRemoteMonitors.SelectedItems[0].Remove();

            AllowReconf();
        }

        private void add_button_Click(object sender, EventArgs e)
        {
            // ';' is the separator SaveFileConfig uses when it joins all comments into
            // filteredIPComments, so it cannot appear inside one comment.
            if (txtComment.Text.Contains(";"))
            {
                MessageBox.Show("The ';' character is not allowed in the comment field.");
                return;
            }
            var comment = "";
            // The gray placeholder counts as no comment.
            if ( txtComment.Text == DEFAULT_COMMENT_TEXT)
                comment = "";
            else
                comment = txtComment.Text;
            // The text is passed to ConfigurationHelper.IpInRangeNetwork unchanged, and the action
            // is the combo text, Allow or Deny, parsed as ActionState.
            if (ConfigurationHelper.IpInRangeNetwork(txtIpfilter.Text))
            {
                m_filteredIpAddress.AddNewIp(new FilteredIp(txtIpfilter.Text, (ActionState)Enum.Parse(typeof(ActionState), action_combobox.SelectedItem.ToString())) { Comment = comment });
            }
            else
            {
                MessageBox.Show("IPAddress is not a valid IP Address, Range or Network");
            }
            UpdateDataGridFiltered();  //need to update grid always, to make sure deleted IPs are removed properly
            // The fields are set to empty text rather than to placeholders; the Leave handlers
            // restore the placeholders when focus leaves them.
            ClearIpFilterFields();
            // AllowReconf runs even when the address was rejected.
            AllowReconf();
        }

        private void ClearIpFilterFields()
        {
            txtIpfilter.Text = "";
            txtComment.Text = "";
        }

        private void Remove_button_Click(object sender, EventArgs e)
        {
            if (ipfilter_grid.Rows.Count == 0)
                return;
            // The current cell's row index is used as the rule index, which holds because
            // UpdateDataGridFiltered builds the rows in collection order.
            var i = ipfilter_grid.CurrentCell.RowIndex;
            if (i < 0)
                return;
            var fip = m_filteredIpAddress.FilteredIps[i];
            m_filteredIpAddress.RemoveIp(fip);
            UpdateDataGridFiltered();

            //reset select after removing som data in the grid
            ipfilter_grid.ClearSelection();
            // After a removal, the row now at the same position is selected if the removed row was
            // the first, and otherwise the row above it. Removing row 2 of 3 leaves rows 0 and 1
            // and selects row 1.
            if (ipfilter_grid.Rows.Count > 0)
            {
                if (i == 0)
                    ipfilter_grid.Rows[i].Selected = true;
                else
                    ipfilter_grid.Rows[i - 1].Selected = true;
            }
            AllowReconf();
        }

        private void cbxDefaultAction_SelectedIndexChanged(object sender, EventArgs e)
        {
            AllowReconf();
        }

        /// <summary>
        /// Moves the selected rule one place in the collection and rebuilds the grid. It then
        /// reselects the moved rule and scrolls so that it stays in view.
        /// </summary>
        private void MoveIp(bool up)
        {
            int rowCount = ipfilter_grid.Rows.Count;
            //if there are no rows in the grid there is nothing to move
            if (rowCount == 0)
                return;

            // The grid is single-select with full-row selection, so the first selected cell
            // identifies the row.
            int selected = ipfilter_grid.SelectedCells[0].OwningRow.Index;
            // The first row cannot move up and the last cannot move down; both cases return
            // without marking a change.
            if (up)
            {
                if (selected == 0)
                    return;
            }
            else
            {
                if (selected == rowCount - 1)
                    return;
            }

            var fip= m_filteredIpAddress.FilteredIps[selected];
            if (up)
                m_filteredIpAddress.MoveUp(fip, selected);
            else
                m_filteredIpAddress.MoveDown(fip, selected);

            UpdateDataGridFiltered();
            ipfilter_grid.ClearSelection();
            // Moving up from row 3 selects row 2 and scrolls so that row 1 is shown first, keeping
            // one row above it visible. From row 1 the scroll is left alone, since selected - 2
            // would be -1. Moving down from row 2 selects row 3 and makes row 2 the first row
            // shown.
            if (up)
            {
                ipfilter_grid.Rows[selected - 1].Selected = true;
                if(selected!=1)
                    ipfilter_grid.FirstDisplayedScrollingRowIndex = selected - 2;
            }
            else
            {
                ipfilter_grid.Rows[selected + 1].Selected = true;
                ipfilter_grid.FirstDisplayedScrollingRowIndex = selected;
            }
            AllowReconf();
        }

        private void Filter_up_button_Click(object sender, EventArgs e)
        {
            MoveIp(true);
        }

        private void Filter_down_button_Click(object sender, EventArgs e)
        {
            MoveIp(false);
        }
    }
}
