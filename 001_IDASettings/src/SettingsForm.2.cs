using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using IDA_Settings;
using System.Configuration;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;

namespace IDA_Settings
{
    public partial class SettingsForm : Form
    {
        /// <summary>
        /// The numeric value of the custom control command; the service and this tool must use the
        /// same number.
        /// </summary>
        private const int SERVICE_COMMAND_RECONFIGURE = 129;    //The signal sent to the service indicating the service should reload the settings file
        /// <summary>
        /// OpenExeConfiguration is given this path, so the settings come from the config file that
        /// belongs to this executable name, not to the settings tool.
        /// </summary>
        private const string FILE_NAME_CONFIG = "IDA.exe";  //The name of the executable whose configuration file holds the settings

        /// <summary>
        /// These placeholder strings double as sentinels. The Add handlers compare against them to
        /// tell "nothing typed" from real input, so they must match the designer's initial Text
        /// exactly.
        /// </summary>
        private const string DEFAULT_LISTENING_TEXT = "Enter IP";  //Default empty listening textBox
        private const string DEFAULT_LISTENING_PORT_TEXT = "Port";  //Default empty listening port textBox
        private const string DEFAULT_ALLOWED_TEXT = "Enter IP or network";  //Default empty allowed textBox
        private const string DEFAULT_IGNORED_TEXT = "Enter user to exclude";  //Default empty ignored textBox

        private ServiceController m_Service;   //Instance of the service controller
        private System.Timers.Timer m_serviceStatus;
        private static readonly TimeSpan SERVICE_TIMEOUT = TimeSpan.FromSeconds(30);  //How long a stop or start may take

        private bool unSaved = false;
        
        public SettingsForm()
        {
            InitializeComponent();

            m_Service = new ServiceController();
            m_Service.ServiceName = "IdentityAwarenessAgent";  //the short name of the service

            // The status label is polled every 5000 ms. AutoReset keeps it repeating, and the form
            // as SynchronizingObject runs each poll on the UI thread.
            m_serviceStatus = new System.Timers.Timer();
            m_serviceStatus.SynchronizingObject = this;
            m_serviceStatus.Elapsed += new System.Timers.ElapsedEventHandler(m_serviceStatus_Elapsed);
            m_serviceStatus.Interval = 5000;
            m_serviceStatus.Enabled = true;
            m_serviceStatus.AutoReset = true;

            Icon = Properties.Resources.RennoNor;
            Text = "RennoNor Identity Awareness Agent";

            saveAndExitSubMenu.Enabled = false;
            revertSubMenu.Enabled = false;

            textBoxListeningIP.Leave += new EventHandler(textBoxListeningIP_Leave);
            textBoxListeningIP.Enter += new EventHandler(textBoxListeningIP_Enter);
            textBoxListeningPort.Leave += new EventHandler(textBoxListeningPort_Leave);
            textBoxListeningPort.Enter += new EventHandler(textBoxListeningPort_Enter);
            textBoxAllowed.Leave += new EventHandler(textBoxAllowed_Leave);
            textBoxAllowed.Enter += new EventHandler(textBoxAllowed_Enter);
            textBoxIgnored.Leave += new EventHandler(textBoxIgnored_Leave);
            textBoxIgnored.Enter += new EventHandler(textBoxIgnored_Enter);
            
            
        }

        /// <summary>
        /// Making Add the AcceptButton lets the Enter key add the typed entry. Entering the box
        /// also clears the gray placeholder so the user types into an empty field.
        /// </summary>
        private void textBoxListeningIP_Enter(object sender, EventArgs e)
        {
            AcceptButton = buttonListeningAdd;
            textBoxListeningIP.ForeColor = Color.Black;
            if (textBoxListeningIP.Text.Equals(DEFAULT_LISTENING_TEXT))
            {
                textBoxListeningIP.Text = string.Empty;
            }
        }

        /// <summary>
        /// An empty box on leaving gets the gray placeholder back. The Add handlers rely on this to
        /// detect an empty field.
        /// </summary>
        private void textBoxListeningIP_Leave(object sender, EventArgs e)
        {
            textBoxListeningIP.ForeColor = Color.Black;
            if (textBoxListeningIP.Text.Equals(string.Empty))
            {
                textBoxListeningIP.ForeColor = Color.Gray;
                textBoxListeningIP.Text = DEFAULT_LISTENING_TEXT;
            }
                
        }

        private void textBoxIgnored_Enter(object sender, EventArgs e)
        {
            AcceptButton = buttonIgnoredAdd;
            textBoxIgnored.ForeColor = Color.Black;
            if (textBoxIgnored.Text.Equals(DEFAULT_IGNORED_TEXT))
            {
                textBoxIgnored.Text = string.Empty;
            }
        }

        /// <summary>
        /// Leaving the box enables Save and Revert even when nothing was changed.
        /// </summary>
        private void textBoxIgnored_Leave(object sender, EventArgs e)
        {
            textBoxIgnored.ForeColor = Color.Black;
            saveAndExitSubMenu.Enabled = true;
            revertSubMenu.Enabled = true;
            if (textBoxIgnored.Text.Equals(string.Empty))
            {
                textBoxIgnored.ForeColor = Color.Gray;
                textBoxIgnored.Text = DEFAULT_IGNORED_TEXT;
            }

        }

        private void textBoxListeningPort_Enter(object sender, EventArgs e)
        {
            AcceptButton = buttonListeningAdd;
            textBoxListeningPort.ForeColor = Color.Black;
            if (textBoxListeningPort.Text.Equals(DEFAULT_LISTENING_PORT_TEXT))
            {
                textBoxListeningPort.Text = string.Empty;
            }
        }

        private void textBoxListeningPort_Leave(object sender, EventArgs e)
        {
            textBoxListeningPort.ForeColor = Color.Black;
            saveAndExitSubMenu.Enabled = true;
            revertSubMenu.Enabled = true;
            if (textBoxListeningPort.Text.Equals(string.Empty))
            {
                textBoxListeningPort.ForeColor = Color.Gray;
                textBoxListeningPort.Text = DEFAULT_LISTENING_PORT_TEXT;
            }

        }

        private void textBoxAllowed_Enter(object sender, EventArgs e)
        {
            AcceptButton = buttonAllowedAdd;
            textBoxAllowed.ForeColor = Color.Black;
            if (textBoxAllowed.Text.Equals(DEFAULT_ALLOWED_TEXT))
            {
                textBoxAllowed.Text = string.Empty;
            }
                
        }

        private void textBoxAllowed_Leave(object sender, EventArgs e)
        {
            textBoxAllowed.ForeColor = Color.Black;
            saveAndExitSubMenu.Enabled = true;
            revertSubMenu.Enabled = true;
            if (textBoxAllowed.Text.Equals(string.Empty))
            {
                textBoxAllowed.ForeColor = Color.Gray;
                textBoxAllowed.Text = DEFAULT_ALLOWED_TEXT;
            }
                
        }

        /// <summary>
        /// Saves all the settings to file and stops and starts the service.
        /// </summary>
        private void ButtonOK_Click(object sender, EventArgs e)
        {
            // The file is saved before the stop and start so the restarted service reads the new
            // settings. A stopped service is only started. Any failure in saving, stopping or
            // starting is shown.
            try
            {
                SaveFileConfig();

                RestartService();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to restart the service: " + ex.Message, "Identity Awareness Agent", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Stops the service unless it is stopped, then starts it, waiting for each state.
        /// </summary>
        private void RestartService()
        {
            m_Service.Refresh();
            if (m_Service.Status != ServiceControllerStatus.Stopped)
            {
                m_Service.Stop();
                // Waiting for Stopped keeps Start from being issued while the service is
                // still stopping.
                m_Service.WaitForStatus(ServiceControllerStatus.Stopped, SERVICE_TIMEOUT);
            }
            m_Service.Start();
            m_Service.WaitForStatus(ServiceControllerStatus.Running, SERVICE_TIMEOUT);
        }

        /// <summary>
        /// Closes the application form.
        /// </summary>
        private void ButtonCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Event handler that shall be attached to all textboxes and textboxcombos that signals
        /// that the user changed something.
        /// </summary>
        private void BoxTextChanged(object sender, EventArgs e)
        {
            AllowReconf();
        }

        /// <summary>
        /// Generates encryption key and sets the inputbox to this value
        /// </summary>
        private void ButtonEncryption_Click(object sender, EventArgs e)
        {
            textBoxEncryption.Text = NewKey();
            AllowReconf();
            groupBoxEncryption.Focus();
        }

        /// <summary>
        /// Adds a network to the allowed networks listview and clears the text box.
        /// </summary>
        private void ButtonAllowedAdd_Click(object sender, EventArgs e)
        {
            // Moving focus to the group fires the textbox Leave handler first, so an empty box
            // already shows the placeholder when it is compared below.
            groupBoxAllowed.Focus();
            if(textBoxAllowed.Text.Equals(DEFAULT_ALLOWED_TEXT))
            {
                return;
            }
            AllowedAdd();
        }

        /// <summary>
        /// Adds an ip/port to the listening listview and clears the text boxes.
        /// The change has to be saved before the service uses it.
        /// </summary>
        private void ButtonListeningAdd_Click(object sender, EventArgs e)
        {
            groupBoxListening.Focus();
            if (textBoxListeningIP.Text.Equals(DEFAULT_LISTENING_TEXT))
            {
                return;
            }

            // The port must be given as well; an IP without a port adds nothing.
            if (textBoxListeningPort.Text.Equals(DEFAULT_LISTENING_PORT_TEXT) || 
                textBoxListeningPort.Text.Equals(string.Empty))
            {
                return;
            }

            string ip = textBoxListeningIP.Text;
            string port = textBoxListeningPort.Text;

            if (string.IsNullOrEmpty(ip) || string.IsNullOrEmpty(port))
            {
                return;
            }

            //Parse and sanitize the port
            int tmpPort;
            // int.TryParse normalises the text, for example "0080" becomes "80". The range is not
            // checked, so "0" or "70000" are accepted.
            if (int.TryParse(port, out tmpPort))
            {
                port = tmpPort.ToString();  //will remove leading zeroes etc
            }
            else
            {
                return; //Port is not an integer
            }

            //Parse and sanitize the IP
            IPAddress tmpIP;
            // tmpIP.ToString() is the normalised address. Both the duplicate check and the stored
            // text use that form, so two spellings of one address count as the same.
            if (IPAddress.TryParse(ip, out tmpIP))
            {
                //Check if IP is already in collection
                if (IsInCollection(tmpIP.ToString()))
                {
                    MessageBox.Show("IP already added", "Identity Awareness Agent", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return;
                }
                ListViewItem li = new ListViewItem();
                li.Text = tmpIP.ToString();
                li.SubItems.Add(port);
                listViewListening.Items.Add(li);
                saveAndExitSubMenu.Enabled = true;
                revertSubMenu.Enabled = true;
            }

            //Clear the textboxes
            textBoxListeningIP.ForeColor = Color.Gray;
            textBoxListeningIP.Text = DEFAULT_LISTENING_TEXT;
            textBoxListeningPort.ForeColor = Color.Gray;
            textBoxListeningPort.Text = DEFAULT_LISTENING_PORT_TEXT;
            

            AllowReconf();
        }

        private void buttonIgnoredAdd_Click(object sender, EventArgs e)
        {
            bool hasError = false;
            // A valid entry must contain '@' and must not contain '\', as in "user@domain". The
            // placeholder text has no '@', so it is already rejected here with the format alert.
            if (!textBoxIgnored.Text.Contains("@"))
            {
                hasError = true;
            }
            else if(textBoxIgnored.Text.Contains("\\"))
            {
                hasError = true;
            }
            if (hasError)
            {
                AlertForm am = new AlertForm();
                am.setText("Wrong format, use both username and domain");
                am.Show();
                return;
            }

            groupBoxIgnored.Focus();

            if (textBoxIgnored.Text.Equals(DEFAULT_IGNORED_TEXT))
            {
                return;
            }
            IgnoredAdd();
        }
        /// <summary>
        /// Handles the closing event for the form. If any changes to the settings
        /// has been made, it queries the user.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // unSaved is set by AllowReconf and cleared by LoadFileConfig and SaveFileConfig.
            // Choosing No closes the form without writing anything.
            if (unSaved)
            {
                if (MessageBox.Show("Save configuration changes?", "Identity Awareness Agent", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    SaveFileConfig();
                }
            }
            base.OnFormClosing(e);
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            //Check if service is installed

            try
            {
                // Reading Status throws when no service with this name is installed. That is used
                // as the "service missing" check, and the tool then exits.
                toolStripStatusLabel1.Text = "Agent service " + (m_Service.Status.ToString()).ToLower();
            }
            catch (Exception)
            {
                MessageBox.Show("Not possible to find service Identity Awareness Agent", "Identity Awareness Agent", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                Application.Exit();
            }
            
            LoadFileConfig();
        }
        
        private void ButtonListeningRemove_Click(object sender, EventArgs e)
        {
            groupBoxListening.Focus();
            // Removal acts only when exactly one row is selected. The list views are
            // single-select, so this also ignores an empty selection.
            if (1 != listViewListening.SelectedItems.Count)
            {
                return;
            }
            listViewListening.SelectedItems[0].Remove();
            
            AllowReconf();
        }

        private void ButtonAllowedRemove_Click(object sender, EventArgs e)
        {
            groupBoxAllowed.Focus();
            if (1 != listViewAllowed.SelectedItems.Count)
            {
                return;
            }
            listViewAllowed.SelectedItems[0].Remove();

            AllowReconf();
        }

        private void buttonIgnoredRemove_Click(object sender, EventArgs e)
        {
            groupBoxIgnored.Focus();
            if (1 != listViewIgnored.SelectedItems.Count)
            {
                return;
            }
            listViewIgnored.SelectedItems[0].Remove();

            AllowReconf();
        }
        private void m_serviceStatus_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Refresh is needed because ServiceController caches Status after the first read.
            try
            {
                m_Service.Refresh();
                toolStripStatusLabel1.Text = "Agent service " + (m_Service.Status.ToString()).ToLower();
            }
            catch (InvalidOperationException)
            {
                // A service that is not installed throws on every poll.
                toolStripStatusLabel1.Text = "Agent service not found";
            }
        }

        /// <summary>
        ///  Checks whether string parameter is in the IP listening list.
        /// </summary>
        /// <param name="text">string to check for</param>
        /// <returns>true if string is present in listening IP list, false otherwise</returns>
        private bool IsInCollection(string text)
        {
            foreach(ListViewItem tmp in listViewListening.Items)
            {
                
                // Called with the normalised IP text, so a case-insensitive match finds entries
                // stored in the same normalised form.
                if(string.Equals(tmp.Text, text, StringComparison.CurrentCultureIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
        private void AllowedAdd()
        {
            //Parse and sanitize IP and CIDR
            string ip = textBoxAllowed.Text;
            string cidr = string.Empty;
            if (textBoxAllowed.Text.Contains("/"))
            {
                string[] IP_CIDR = textBoxAllowed.Text.Split('/');
                ip = IP_CIDR[0];
                cidr = IP_CIDR[1];
                if (!string.IsNullOrEmpty(cidr))
                {
                    int tmpCidr;
                    if (int.TryParse(cidr, out tmpCidr))
                    {
                        cidr = tmpCidr.ToString();  //will remove leading zeroes etc
                    }
                    else
                    {
                        return; //CIDR is not an integer
                    }
                }
            } 
            IPAddress tmpIP;
            // When the address does not parse, nothing is added, but the box is still reset and
            // AllowReconf still runs.
            if (IPAddress.TryParse(ip, out tmpIP))
            {
                ListViewItem li;
                listViewAllowed.BeginUpdate();
                li = new ListViewItem();
                if(string.IsNullOrEmpty(cidr))
                {
                    li.Text = tmpIP.ToString();
                    listViewAllowed.Items.Add(tmpIP.ToString());
                }
                else
                {
                    li.Text = tmpIP + "/" + cidr;
                    listViewAllowed.Items.Add(tmpIP + "/" + cidr);
                }
                listViewAllowed.EndUpdate();
                saveAndExitSubMenu.Enabled = true;
                revertSubMenu.Enabled = true;
            }
            //Clear textbox
            textBoxAllowed.ForeColor = Color.Gray;
            textBoxAllowed.Text = DEFAULT_ALLOWED_TEXT;
            AllowReconf();
        }

        
        private void IgnoredAdd()
        {
            // No duplicate check is made here, unlike the listening list.
            listViewIgnored.Items.Add(textBoxIgnored.Text);
            saveAndExitSubMenu.Enabled = true;
            revertSubMenu.Enabled = true;
            //Clear textbox
            textBoxIgnored.ForeColor = Color.Gray;
            textBoxIgnored.Text = DEFAULT_IGNORED_TEXT;
            AllowReconf();
        }

        private void revertSubMenu_Click(object sender, EventArgs e)
        {
            // LoadFileConfig appends to the list views, so they must be cleared first or the
            // entries would be doubled.
            this.ClearLists();
            this.LoadFileConfig();
            // Disabled after reloading because the views now match the file again.
            saveAndExitSubMenu.Enabled = false;
            revertSubMenu.Enabled = false;
        }

        private void ClearLists()
        {
            listViewAllowed.Items.Clear();
            listViewIgnored.Items.Clear();
            listViewListening.Items.Clear();
        }

        private void saveAndExitSubMenu_Click(object sender, EventArgs e)
        {
            SaveFileConfig();

            // Same order as ButtonOK_Click, which also shows a failure; the form then closes.
            try
            {
                RestartService();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to restart the service: " + ex.Message, "Identity Awareness Agent", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            Close();
        }

        private void exitSubMenu_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Enables the save button if all necessary fields are filled with values.
        /// </summary>
        private void AllowReconf()
        {
            // Save and Revert stay disabled while either the listening list or the allowed list is
            // empty, because a save would then keep the old value for that key. unSaved is still
            // set.
            saveAndExitSubMenu.Enabled = true;
            revertSubMenu.Enabled = true;
            if (listViewListening.Items.Count == 0 || listViewAllowed.Items.Count == 0)
            {
                saveAndExitSubMenu.Enabled = false;
                revertSubMenu.Enabled = false;
            }

            //Also maintains a boolean that we look at on form close to determine
            //whether the user should be prompted to save changes or not
            unSaved = true;
        }

        /// <summary>
        /// Load the configuration from file
        /// </summary>
        private void LoadFileConfig()
        {
            try
            {
                //Find the file
                Configuration tmpConfig = System.Configuration.ConfigurationManager.OpenExeConfiguration(FILE_NAME_CONFIG);
                // With no config file the loop is skipped, but the finally block still fills in
                // defaults.
                if (!tmpConfig.HasFile)
                {
                    return;
                }

                KeyValueConfigurationCollection tmpConfigCollection = tmpConfig.AppSettings.Settings;
                
                // Unknown keys are ignored.
                foreach (KeyValueConfigurationElement tmpConfigItem in tmpConfigCollection)
                {
                    switch (tmpConfigItem.Key)
                    {
                        case "encryption":  //Encryption key
                            textBoxEncryption.Text = tmpConfigItem.Value;
                            break;
                        case "allowedIP":   //Allowed IP and networks
                            if (listViewAllowed != null)
                            {
                                updateListView(listViewAllowed, tmpConfigItem.Value);
                            }
                            break;
                        case "excludedUsers":   //Ignored users
                            if (listViewAllowed != null)
                            {
                                updateListView(listViewIgnored, tmpConfigItem.Value);
                            }
                            break;
                        case "listeningIP":     //Listening IP
                            if (listViewListening != null)
                            {
                                updateListeningIPs(tmpConfigItem.Value);
                            }
                            break;
                        case "timeout":     //Timeout (convert from seconds to minutes)
                            int seconds;
                            if (int.TryParse(tmpConfigItem.Value, out seconds))
                            {
                                numericUpDownTimeOut.Value = seconds > 0 ? seconds / 60 : 0;
                            }
                            break;
                        case "TSVIP":
                            checkBoxTS.Checked = false;
                            // The stored text is "True" or "False", as written by Convert.ToString
                            // in SaveFileConfig.
                            if(Convert.ToBoolean(tmpConfigItem.Value))
                            {
                                checkBoxTS.Checked = true;
                            }
                            break;
                    }
                }
            }
            catch
            {
            }
            finally
            {
                // Defaults run even after a failed or partial load. unSaved is reset afterwards
                // because setting textBoxEncryption.Text fires BoxTextChanged, which would
                // otherwise mark the form as changed.
                SetDefaultConnectionSettings();
                unSaved = false;
            }
        }

        /// <summary>
        /// Sets IDA settings to a default state in case they are not initially set.
        /// Typically this would be an encryption_key, listening IP and allowed networks
        /// </summary>
        private void SetDefaultConnectionSettings()
        {
            if (string.IsNullOrEmpty(textBoxEncryption.Text))
            {
                textBoxEncryption.Text = NewKey();
            }
            if (listViewAllowed.Items.Count == 0)
            {
                listViewAllowed.Items.Add("0.0.0.0/0");
            }
            if (listViewListening.Items.Count == 0)
            {
                ListViewItem li = new ListViewItem();
                li.Text = "0.0.0.0";
                li.SubItems.Add("9999");
                listViewListening.Items.Add(li);
            }
            
        }

        /// <summary>
        /// Saves the configuration to file
        /// </summary>
        private void SaveFileConfig()
        {
            //Find the file
            Configuration tmpConfig = System.Configuration.ConfigurationManager.OpenExeConfiguration(FILE_NAME_CONFIG);
            // With no config file nothing is written and unSaved stays true, so the close prompt
            // will still appear.
            if (!tmpConfig.HasFile)
            {
                return;
            }

            // Every key is removed before it is added, because Add on an existing key in
            // KeyValueConfigurationCollection appends the new value to the old one, separated by a
            // comma.
            if (!string.IsNullOrEmpty(textBoxEncryption.Text))    //Encryption key
            {
                tmpConfig.AppSettings.Settings.Remove("encryption");
                tmpConfig.AppSettings.Settings.Add("encryption", textBoxEncryption.Text);
            }
            // The encryption, allowed and listening keys are written only when non-empty, so an
            // empty field or list leaves the previous file value in place.
            if (listViewAllowed.Items.Count > 0)    //Allowed IPs and networks
            {
                tmpConfig.AppSettings.Settings.Remove("allowedIP");
                tmpConfig.AppSettings.Settings.Add("allowedIP", ListViewToString(listViewAllowed));
            }
            if (listViewListening.Items.Count > 0)    //Listening IPs
            {
                tmpConfig.AppSettings.Settings.Remove("listeningIP");
                tmpConfig.AppSettings.Settings.Add("listeningIP", ListViewListeningToString());
            }
             //Ignored users
            tmpConfig.AppSettings.Settings.Remove("excludedUsers");
            tmpConfig.AppSettings.Settings.Add("excludedUsers", ListViewToString(listViewIgnored));
            //Terminal services virtualization
            tmpConfig.AppSettings.Settings.Remove("TSVIP");
            tmpConfig.AppSettings.Settings.Add("TSVIP", Convert.ToString(checkBoxTS.Checked));
            //Timeout (convert from minutes to seconds)
            int parsedValue;
            // The box holds minutes and the file stores seconds. For example 600 minutes * 60 =
            // 36000 seconds, and the maximum of 10080 minutes gives 604800.
            if (numericUpDownTimeOut == null || !int.TryParse(numericUpDownTimeOut.Value.ToString(), out parsedValue))
            {
                parsedValue = 36000;    //default value
            }
            else
            {
                parsedValue = parsedValue * 60;
            }
            tmpConfig.AppSettings.Settings.Remove("timeout");
            tmpConfig.AppSettings.Settings.Add("timeout", parsedValue.ToString());

            // Modified mode writes only the changed settings back to the existing file.
            tmpConfig.Save(ConfigurationSaveMode.Modified);
            
            unSaved = false;
        }

        /// <summary>
        /// 32 random bytes as a 64-character hex key.
        /// </summary>
        private static string NewKey()
        {
            byte[] key = new byte[32];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                rng.GetBytes(key);
            return Hex2Key(key);
        }

        /// <summary>
        /// Converts a byte array of into its Hex string representation,
        /// i.e. {32, 42, 12} -> "202A0C"
        /// </summary>
        private static string Hex2Key(byte[] key)
        {
            StringBuilder ret = new StringBuilder();
            foreach (byte b in key)
            {
                // "X2" gives two uppercase hex digits per byte, so 32 bytes always yield 64
                // characters, with leading zeros kept (0x0C gives "0C").
                ret.Append(b.ToString("X2"));
            }
            return ret.ToString();
        }

        /// <summary>
        /// Parses the IP:Port combinations from the input string. Expected information in data is
        /// IP:Port;IP:Port, e.g. 0.0.0.0:100;0.0.0.0:200
        /// </summary>
        private void updateListeningIPs(string data)
        {
            // Written with a trailing ';', so the last split element is empty and is skipped.
            string[] tmpData = data.Split(';');
            string[] tmpIPPort;
            listViewListening.BeginUpdate();
            foreach (string ipPortPair in tmpData)
            {
                if (!string.IsNullOrEmpty(ipPortPair))
                {
                    // The port follows the last ':', since an IPv6 address holds colons too. The
                    // port text is taken as stored, without parsing.
                    int colon = ipPortPair.LastIndexOf(':');
                    tmpIPPort = colon < 0 ? new[] { ipPortPair } : new[] { ipPortPair.Substring(0, colon), ipPortPair.Substring(colon + 1) };
                    if (2 == tmpIPPort.Length)
                    {
                        ListViewItem li = new ListViewItem();
                        li.Text = tmpIPPort[0];
                        li.SubItems.Add(tmpIPPort[1]);
                        listViewListening.Items.Add(li);
                    }
                }
            }
            listViewListening.EndUpdate();
        }

        /// <summary>
        /// Parses the IP/CIDR combinations from the input string. Expected information in the
        /// data parameter is IP/CIDR;IP/CIDR e.g. 0.0.0.0/0;172.0.0.0/8
        /// </summary>
        private static void updateListView(ListView lv, string data)
        {
            // The same format is used for the excluded users as for the allowed networks. Empty
            // pieces, including the one after the trailing ';', are skipped.
            string[] tmpData = data.Split(';');
            lv.BeginUpdate();
            foreach (string ipNetPair in tmpData)
            {
                if (!string.IsNullOrEmpty(ipNetPair))
                {
                    ListViewItem li = new ListViewItem();
                    li.Text = ipNetPair;
                    lv.Items.Add(ipNetPair);
                }
            }
            lv.EndUpdate();
        }

        /// <summary>
        /// Converts a ListView to a string with the appropriate format
        /// for the configuration system
        /// </summary>
        private static string ListViewToString(ListView lv)
        {
            string tmpString = string.Empty;
            foreach (ListViewItem li in lv.Items)
            {
                tmpString = tmpString + li.Text + ";";
            }
            return tmpString;
        }

        /// <summary>
        /// Converts the listening ListView to a string with the appropriate format
        /// for the configuration system
        /// </summary>
        private string ListViewListeningToString()
        {
            string tmpString = string.Empty;
            foreach (ListViewItem li in listViewListening.Items)
            {
                tmpString = tmpString + li.Text + ":" + li.SubItems[1].Text + ";";
            }
            return tmpString;
        }

        private void checkBoxTS_CheckedChanged(object sender, EventArgs e)
        {
            // Unlike the list edits, toggling this box does not go through AllowReconf, so unSaved
            // is not set and closing will not prompt for this change alone.
            saveAndExitSubMenu.Enabled = true;
            revertSubMenu.Enabled = true;
        }

       
    }
}
