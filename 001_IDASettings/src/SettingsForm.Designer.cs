namespace IDA_Settings
{
    partial class SettingsForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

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

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SettingsForm));
            this.buttonEncryption = new System.Windows.Forms.Button();
            this.groupBoxEncryption = new System.Windows.Forms.GroupBox();
            this.textBoxEncryption = new System.Windows.Forms.TextBox();
            this.groupBoxAllowed = new System.Windows.Forms.GroupBox();
            this.listViewAllowed = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.textBoxAllowed = new System.Windows.Forms.TextBox();
            this.buttonAllowedRemove = new System.Windows.Forms.Button();
            this.buttonAllowedAdd = new System.Windows.Forms.Button();
            this.groupBoxListening = new System.Windows.Forms.GroupBox();
            this.listViewListening = new System.Windows.Forms.ListView();
            this.listeningColumnIP = new System.Windows.Forms.ColumnHeader();
            this.listeningColumnPort = new System.Windows.Forms.ColumnHeader();
            this.textBoxListeningPort = new System.Windows.Forms.TextBox();
            this.textBoxListeningIP = new System.Windows.Forms.TextBox();
            this.buttonListeningRemove = new System.Windows.Forms.Button();
            this.buttonListeningAdd = new System.Windows.Forms.Button();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripStatusLabel2 = new System.Windows.Forms.ToolStripStatusLabel();
            this.groupBoxTS = new System.Windows.Forms.GroupBox();
            this.checkBoxTS = new System.Windows.Forms.CheckBox();
            this.label1 = new System.Windows.Forms.Label();
            this.numericUpDownTimeOut = new System.Windows.Forms.NumericUpDown();
            this.groupBoxAdditional = new System.Windows.Forms.GroupBox();
            this.groupBoxExcludedUsers = new System.Windows.Forms.GroupBox();
            this.labelWildcards = new System.Windows.Forms.Label();
            this.labelExample = new System.Windows.Forms.Label();
            this.buttonExcludedUsersAdd = new System.Windows.Forms.Button();
            this.listViewExcludedUsers = new System.Windows.Forms.ListView();
            this.columnExcludedUsers = new System.Windows.Forms.ColumnHeader();
            this.textBoxExcludedUsers = new System.Windows.Forms.TextBox();
            this.buttonExcludedUsersRemove = new System.Windows.Forms.Button();
            this.tabControlSettings = new System.Windows.Forms.TabControl();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.gbGCQuery = new System.Windows.Forms.GroupBox();
            this.cbGCQueryEnabled = new System.Windows.Forms.CheckBox();
            this.tabPage4 = new System.Windows.Forms.TabPage();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.textBoxRemoteName = new System.Windows.Forms.TextBox();
            this.buttonRemoteAdd = new System.Windows.Forms.Button();
            this.buttonRemoteRemove = new System.Windows.Forms.Button();
            this.listViewRemoteMonitors = new System.Windows.Forms.ListView();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.checkBoxLocalMonitoring = new System.Windows.Forms.CheckBox();
            this.tabPage2 = new System.Windows.Forms.TabPage();
            this.tabPage3 = new System.Windows.Forms.TabPage();
            this.tabPage5 = new System.Windows.Forms.TabPage();
            this.groupBox4 = new System.Windows.Forms.GroupBox();
            this.ipfilter_grid = new System.Windows.Forms.DataGridView();
            this.Index = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.IP = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Action = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Comment = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.filter_up_button = new System.Windows.Forms.Button();
            this.filter_down_button = new System.Windows.Forms.Button();
            this.defaultaction_label = new System.Windows.Forms.Label();
            this.action_combobox = new System.Windows.Forms.ComboBox();
            this.cbxDefaultAction = new System.Windows.Forms.ComboBox();
            this.filter_label = new System.Windows.Forms.Label();
            this.txtComment = new System.Windows.Forms.TextBox();
            this.txtIpfilter = new System.Windows.Forms.TextBox();
            this.add_button = new System.Windows.Forms.Button();
            this.remove_button = new System.Windows.Forms.Button();
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.fileMenu = new System.Windows.Forms.ToolStripMenuItem();
            this.serviceToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.startToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.stopToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.restartToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.revertSubMenu = new System.Windows.Forms.ToolStripMenuItem();
            this.saveSubMenu = new System.Windows.Forms.ToolStripMenuItem();
            this.exitSubMenu = new System.Windows.Forms.ToolStripMenuItem();
            this.helpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.aboutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.groupBoxEncryption.SuspendLayout();
            this.groupBoxAllowed.SuspendLayout();
            this.groupBoxListening.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            this.groupBoxTS.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownTimeOut)).BeginInit();
            this.groupBoxAdditional.SuspendLayout();
            this.groupBoxExcludedUsers.SuspendLayout();
            this.tabControlSettings.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.gbGCQuery.SuspendLayout();
            this.tabPage4.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.tabPage2.SuspendLayout();
            this.tabPage3.SuspendLayout();
            this.tabPage5.SuspendLayout();
            this.groupBox4.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.ipfilter_grid)).BeginInit();
            this.menuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // buttonEncryption
            // 
            this.buttonEncryption.Location = new System.Drawing.Point(256, 17);
            this.buttonEncryption.Name = "buttonEncryption";
            this.buttonEncryption.Size = new System.Drawing.Size(63, 23);
            this.buttonEncryption.TabIndex = 3;
            this.buttonEncryption.Text = "Generate";
            this.buttonEncryption.UseVisualStyleBackColor = true;
            this.buttonEncryption.Click += new System.EventHandler(this.ButtonEncryption_Click);
            // 
            // groupBoxEncryption
            // 
            this.groupBoxEncryption.Controls.Add(this.textBoxEncryption);
            this.groupBoxEncryption.Controls.Add(this.buttonEncryption);
            this.groupBoxEncryption.Location = new System.Drawing.Point(6, 6);
            this.groupBoxEncryption.Name = "groupBoxEncryption";
            this.groupBoxEncryption.Size = new System.Drawing.Size(325, 68);
            this.groupBoxEncryption.TabIndex = 0;
            this.groupBoxEncryption.TabStop = false;
            this.groupBoxEncryption.Text = "Encryption key:";
            // 
            // textBoxEncryption
            // 
            this.textBoxEncryption.Location = new System.Drawing.Point(8, 19);
            this.textBoxEncryption.Multiline = true;
            this.textBoxEncryption.Name = "textBoxEncryption";
            this.textBoxEncryption.Size = new System.Drawing.Size(242, 38);
            this.textBoxEncryption.TabIndex = 2;
            this.textBoxEncryption.TextChanged += new System.EventHandler(this.BoxTextChanged);
            // 
            // groupBoxAllowed
            // 
            this.groupBoxAllowed.Controls.Add(this.listViewAllowed);
            this.groupBoxAllowed.Controls.Add(this.textBoxAllowed);
            this.groupBoxAllowed.Controls.Add(this.buttonAllowedRemove);
            this.groupBoxAllowed.Controls.Add(this.buttonAllowedAdd);
            this.groupBoxAllowed.Location = new System.Drawing.Point(6, 80);
            this.groupBoxAllowed.Name = "groupBoxAllowed";
            this.groupBoxAllowed.Size = new System.Drawing.Size(325, 133);
            this.groupBoxAllowed.TabIndex = 1;
            this.groupBoxAllowed.TabStop = false;
            this.groupBoxAllowed.Text = "Restrict source IPs/networks to:";
            // 
            // listViewAllowed
            // 
            this.listViewAllowed.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1});
            this.listViewAllowed.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            this.listViewAllowed.Location = new System.Drawing.Point(8, 19);
            this.listViewAllowed.MultiSelect = false;
            this.listViewAllowed.Name = "listViewAllowed";
            this.listViewAllowed.Size = new System.Drawing.Size(242, 76);
            this.listViewAllowed.TabIndex = 4;
            this.listViewAllowed.TabStop = false;
            this.listViewAllowed.UseCompatibleStateImageBehavior = false;
            this.listViewAllowed.View = System.Windows.Forms.View.Details;
            this.listViewAllowed.SelectedIndexChanged += new System.EventHandler(this.listViewAllowed_SelectedIndexChanged);
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "IPs/networks";
            this.columnHeader1.Width = 150;
            // 
            // textBoxAllowed
            // 
            this.textBoxAllowed.ForeColor = System.Drawing.Color.Gray;
            this.textBoxAllowed.Location = new System.Drawing.Point(9, 101);
            this.textBoxAllowed.Name = "textBoxAllowed";
            this.textBoxAllowed.Size = new System.Drawing.Size(172, 20);
            this.textBoxAllowed.TabIndex = 4;
            this.textBoxAllowed.Text = "Enter IP or network";
            // 
            // buttonAllowedRemove
            // 
            this.buttonAllowedRemove.Enabled = false;
            this.buttonAllowedRemove.Location = new System.Drawing.Point(256, 19);
            this.buttonAllowedRemove.Name = "buttonAllowedRemove";
            this.buttonAllowedRemove.Size = new System.Drawing.Size(63, 23);
            this.buttonAllowedRemove.TabIndex = 6;
            this.buttonAllowedRemove.Text = "Remove";
            this.buttonAllowedRemove.UseVisualStyleBackColor = true;
            this.buttonAllowedRemove.Click += new System.EventHandler(this.ButtonAllowedRemove_Click);
            // 
            // buttonAllowedAdd
            // 
            this.buttonAllowedAdd.Location = new System.Drawing.Point(187, 99);
            this.buttonAllowedAdd.Name = "buttonAllowedAdd";
            this.buttonAllowedAdd.Size = new System.Drawing.Size(63, 23);
            this.buttonAllowedAdd.TabIndex = 5;
            this.buttonAllowedAdd.TabStop = false;
            this.buttonAllowedAdd.Text = "Add";
            this.buttonAllowedAdd.UseVisualStyleBackColor = true;
            this.buttonAllowedAdd.Click += new System.EventHandler(this.ButtonAllowedAdd_Click);
            // 
            // groupBoxListening
            // 
            this.groupBoxListening.Controls.Add(this.listViewListening);
            this.groupBoxListening.Controls.Add(this.textBoxListeningPort);
            this.groupBoxListening.Controls.Add(this.textBoxListeningIP);
            this.groupBoxListening.Controls.Add(this.buttonListeningRemove);
            this.groupBoxListening.Controls.Add(this.buttonListeningAdd);
            this.groupBoxListening.Location = new System.Drawing.Point(6, 6);
            this.groupBoxListening.Name = "groupBoxListening";
            this.groupBoxListening.Size = new System.Drawing.Size(325, 134);
            this.groupBoxListening.TabIndex = 2;
            this.groupBoxListening.TabStop = false;
            this.groupBoxListening.Text = "Listening IP:";
            // 
            // listViewListening
            // 
            this.listViewListening.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.listeningColumnIP,
            this.listeningColumnPort});
            this.listViewListening.FullRowSelect = true;
            this.listViewListening.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            this.listViewListening.Location = new System.Drawing.Point(8, 19);
            this.listViewListening.MultiSelect = false;
            this.listViewListening.Name = "listViewListening";
            this.listViewListening.Size = new System.Drawing.Size(224, 76);
            this.listViewListening.TabIndex = 7;
            this.listViewListening.TabStop = false;
            this.listViewListening.UseCompatibleStateImageBehavior = false;
            this.listViewListening.View = System.Windows.Forms.View.Details;
            this.listViewListening.SelectedIndexChanged += new System.EventHandler(this.listViewListening_SelectedIndexChanged);
            // 
            // listeningColumnIP
            // 
            this.listeningColumnIP.Text = "IP";
            this.listeningColumnIP.Width = 125;
            // 
            // listeningColumnPort
            // 
            this.listeningColumnPort.Text = "Port";
            this.listeningColumnPort.Width = 70;
            // 
            // textBoxListeningPort
            // 
            this.textBoxListeningPort.ForeColor = System.Drawing.Color.Gray;
            this.textBoxListeningPort.Location = new System.Drawing.Point(117, 102);
            this.textBoxListeningPort.Name = "textBoxListeningPort";
            this.textBoxListeningPort.Size = new System.Drawing.Size(46, 20);
            this.textBoxListeningPort.TabIndex = 8;
            this.textBoxListeningPort.Text = "Port";
            // 
            // textBoxListeningIP
            // 
            this.textBoxListeningIP.ForeColor = System.Drawing.Color.Gray;
            this.textBoxListeningIP.Location = new System.Drawing.Point(9, 102);
            this.textBoxListeningIP.Name = "textBoxListeningIP";
            this.textBoxListeningIP.Size = new System.Drawing.Size(103, 20);
            this.textBoxListeningIP.TabIndex = 7;
            this.textBoxListeningIP.Text = "Enter IP";
            // 
            // buttonListeningRemove
            // 
            this.buttonListeningRemove.Enabled = false;
            this.buttonListeningRemove.Location = new System.Drawing.Point(238, 18);
            this.buttonListeningRemove.Name = "buttonListeningRemove";
            this.buttonListeningRemove.Size = new System.Drawing.Size(63, 23);
            this.buttonListeningRemove.TabIndex = 9;
            this.buttonListeningRemove.Text = "Remove";
            this.buttonListeningRemove.UseVisualStyleBackColor = true;
            this.buttonListeningRemove.Click += new System.EventHandler(this.ButtonListeningRemove_Click);
            // 
            // buttonListeningAdd
            // 
            this.buttonListeningAdd.Location = new System.Drawing.Point(169, 101);
            this.buttonListeningAdd.Name = "buttonListeningAdd";
            this.buttonListeningAdd.Size = new System.Drawing.Size(63, 23);
            this.buttonListeningAdd.TabIndex = 8;
            this.buttonListeningAdd.TabStop = false;
            this.buttonListeningAdd.Text = "Add";
            this.buttonListeningAdd.UseVisualStyleBackColor = true;
            this.buttonListeningAdd.Click += new System.EventHandler(this.ButtonListeningAdd_Click);
            // 
            // statusStrip1
            // 
            this.statusStrip1.BackColor = System.Drawing.SystemColors.Control;
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabel1,
            this.toolStripStatusLabel2});
            this.statusStrip1.Location = new System.Drawing.Point(0, 399);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(347, 22);
            this.statusStrip1.SizingGrip = false;
            this.statusStrip1.TabIndex = 4;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // toolStripStatusLabel1
            // 
            this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            this.toolStripStatusLabel1.Size = new System.Drawing.Size(123, 17);
            this.toolStripStatusLabel1.Text = "Agent service running";
            // 
            // toolStripStatusLabel2
            // 
            this.toolStripStatusLabel2.Name = "toolStripStatusLabel2";
            this.toolStripStatusLabel2.Size = new System.Drawing.Size(0, 17);
            // 
            // groupBoxTS
            // 
            this.groupBoxTS.Controls.Add(this.checkBoxTS);
            this.groupBoxTS.Location = new System.Drawing.Point(6, 146);
            this.groupBoxTS.Name = "groupBoxTS";
            this.groupBoxTS.Size = new System.Drawing.Size(325, 42);
            this.groupBoxTS.TabIndex = 6;
            this.groupBoxTS.TabStop = false;
            this.groupBoxTS.Text = "Terminal Services";
            // 
            // checkBoxTS
            // 
            this.checkBoxTS.AutoSize = true;
            this.checkBoxTS.Location = new System.Drawing.Point(8, 19);
            this.checkBoxTS.Name = "checkBoxTS";
            this.checkBoxTS.Size = new System.Drawing.Size(181, 17);
            this.checkBoxTS.TabIndex = 0;
            this.checkBoxTS.Text = "Remote Desktop IP Virtualization";
            this.checkBoxTS.UseVisualStyleBackColor = true;
            this.checkBoxTS.CheckedChanged += new System.EventHandler(this.checkBoxTS_CheckedChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(6, 18);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(114, 13);
            this.label1.TabIndex = 3;
            this.label1.Text = "User timeout (minutes):";
            // 
            // numericUpDownTimeOut
            // 
            this.numericUpDownTimeOut.Location = new System.Drawing.Point(246, 16);
            this.numericUpDownTimeOut.Maximum = new decimal(new int[] {
            10080,
            0,
            0,
            0});
            this.numericUpDownTimeOut.Name = "numericUpDownTimeOut";
            this.numericUpDownTimeOut.Size = new System.Drawing.Size(74, 20);
            this.numericUpDownTimeOut.TabIndex = 7;
            this.numericUpDownTimeOut.Value = new decimal(new int[] {
            600,
            0,
            0,
            0});
            this.numericUpDownTimeOut.ValueChanged += new System.EventHandler(this.numericUpDownTimeOut_ValueChanged);
            // 
            // groupBoxAdditional
            // 
            this.groupBoxAdditional.Controls.Add(this.label1);
            this.groupBoxAdditional.Controls.Add(this.numericUpDownTimeOut);
            this.groupBoxAdditional.Location = new System.Drawing.Point(5, 194);
            this.groupBoxAdditional.Name = "groupBoxAdditional";
            this.groupBoxAdditional.Size = new System.Drawing.Size(326, 43);
            this.groupBoxAdditional.TabIndex = 7;
            this.groupBoxAdditional.TabStop = false;
            this.groupBoxAdditional.Text = "Additional Settings";
            // 
            // groupBoxExcludedUsers
            // 
            this.groupBoxExcludedUsers.Controls.Add(this.labelWildcards);
            this.groupBoxExcludedUsers.Controls.Add(this.labelExample);
            this.groupBoxExcludedUsers.Controls.Add(this.buttonExcludedUsersAdd);
            this.groupBoxExcludedUsers.Controls.Add(this.listViewExcludedUsers);
            this.groupBoxExcludedUsers.Controls.Add(this.textBoxExcludedUsers);
            this.groupBoxExcludedUsers.Controls.Add(this.buttonExcludedUsersRemove);
            this.groupBoxExcludedUsers.Location = new System.Drawing.Point(6, 6);
            this.groupBoxExcludedUsers.Name = "groupBoxExcludedUsers";
            this.groupBoxExcludedUsers.Size = new System.Drawing.Size(325, 223);
            this.groupBoxExcludedUsers.TabIndex = 8;
            this.groupBoxExcludedUsers.TabStop = false;
            this.groupBoxExcludedUsers.Text = "Excluded users";
            // 
            // labelWildcards
            // 
            this.labelWildcards.AutoSize = true;
            this.labelWildcards.Location = new System.Drawing.Point(144, 175);
            this.labelWildcards.Name = "labelWildcards";
            this.labelWildcards.Size = new System.Drawing.Size(175, 39);
            this.labelWildcards.TabIndex = 10;
            this.labelWildcards.Text = "Wildcards can be used: \r\n? (any character, one and only one)\r\n* (any characters, zero or more)";
            // 
            // labelExample
            // 
            this.labelExample.AutoSize = true;
            this.labelExample.Location = new System.Drawing.Point(6, 174);
            this.labelExample.Name = "labelExample";
            this.labelExample.Size = new System.Drawing.Size(118, 13);
            this.labelExample.TabIndex = 9;
            this.labelExample.Text = "Example: user@domain";
            // 
            // buttonExcludedUsersAdd
            // 
            this.buttonExcludedUsersAdd.Location = new System.Drawing.Point(187, 149);
            this.buttonExcludedUsersAdd.Name = "buttonExcludedUsersAdd";
            this.buttonExcludedUsersAdd.Size = new System.Drawing.Size(63, 23);
            this.buttonExcludedUsersAdd.TabIndex = 5;
            this.buttonExcludedUsersAdd.TabStop = false;
            this.buttonExcludedUsersAdd.Text = "Add";
            this.buttonExcludedUsersAdd.UseVisualStyleBackColor = true;
            this.buttonExcludedUsersAdd.Click += new System.EventHandler(this.ButtonExcludedUsersAdd_Click);
            // 
            // listViewExcludedUsers
            // 
            this.listViewExcludedUsers.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnExcludedUsers});
            this.listViewExcludedUsers.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            this.listViewExcludedUsers.Location = new System.Drawing.Point(8, 19);
            this.listViewExcludedUsers.MultiSelect = false;
            this.listViewExcludedUsers.Name = "listViewExcludedUsers";
            this.listViewExcludedUsers.ShowItemToolTips = true;
            this.listViewExcludedUsers.Size = new System.Drawing.Size(242, 125);
            this.listViewExcludedUsers.TabIndex = 4;
            this.listViewExcludedUsers.TabStop = false;
            this.listViewExcludedUsers.UseCompatibleStateImageBehavior = false;
            this.listViewExcludedUsers.View = System.Windows.Forms.View.Details;
            this.listViewExcludedUsers.ItemMouseHover += new System.Windows.Forms.ListViewItemMouseHoverEventHandler(this.ListViewExcludedUsers_ItemMouseHover);
            this.listViewExcludedUsers.SelectedIndexChanged += new System.EventHandler(this.ListViewExcludedUsers_SelectedIndexChanged);
            // 
            // columnExcludedUsers
            // 
            this.columnExcludedUsers.Text = "Excluded users";
            this.columnExcludedUsers.Width = 220;
            // 
            // textBoxExcludedUsers
            // 
            this.textBoxExcludedUsers.ForeColor = System.Drawing.Color.Gray;
            this.textBoxExcludedUsers.Location = new System.Drawing.Point(9, 151);
            this.textBoxExcludedUsers.Name = "textBoxExcludedUsers";
            this.textBoxExcludedUsers.Size = new System.Drawing.Size(172, 20);
            this.textBoxExcludedUsers.TabIndex = 4;
            this.textBoxExcludedUsers.Text = "Enter user to exclude";
            // 
            // buttonExcludedUsersRemove
            // 
            this.buttonExcludedUsersRemove.Enabled = false;
            this.buttonExcludedUsersRemove.Location = new System.Drawing.Point(256, 19);
            this.buttonExcludedUsersRemove.Name = "buttonExcludedUsersRemove";
            this.buttonExcludedUsersRemove.Size = new System.Drawing.Size(63, 23);
            this.buttonExcludedUsersRemove.TabIndex = 6;
            this.buttonExcludedUsersRemove.Text = "Remove";
            this.buttonExcludedUsersRemove.UseVisualStyleBackColor = true;
            this.buttonExcludedUsersRemove.Click += new System.EventHandler(this.ButtonExcludedUsersRemove_Click);
            // 
            // tabControlSettings
            // 
            this.tabControlSettings.Controls.Add(this.tabPage1);
            this.tabControlSettings.Controls.Add(this.tabPage4);
            this.tabControlSettings.Controls.Add(this.tabPage2);
            this.tabControlSettings.Controls.Add(this.tabPage3);
            this.tabControlSettings.Controls.Add(this.tabPage5);
            this.tabControlSettings.Location = new System.Drawing.Point(0, 27);
            this.tabControlSettings.Name = "tabControlSettings";
            this.tabControlSettings.SelectedIndex = 0;
            this.tabControlSettings.Size = new System.Drawing.Size(345, 374);
            this.tabControlSettings.TabIndex = 9;
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.gbGCQuery);
            this.tabPage1.Controls.Add(this.groupBoxListening);
            this.tabPage1.Controls.Add(this.groupBoxTS);
            this.tabPage1.Controls.Add(this.groupBoxAdditional);
            this.tabPage1.Location = new System.Drawing.Point(4, 22);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage1.Size = new System.Drawing.Size(337, 348);
            this.tabPage1.TabIndex = 0;
            this.tabPage1.Text = "General";
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // gbGCQuery
            // 
            this.gbGCQuery.Controls.Add(this.cbGCQueryEnabled);
            this.gbGCQuery.Location = new System.Drawing.Point(6, 243);
            this.gbGCQuery.Name = "gbGCQuery";
            this.gbGCQuery.Size = new System.Drawing.Size(326, 43);
            this.gbGCQuery.TabIndex = 9;
            this.gbGCQuery.TabStop = false;
            this.gbGCQuery.Text = "Global Catalog Query";
            // 
            // cbGCQueryEnabled
            // 
            this.cbGCQueryEnabled.AutoSize = true;
            this.cbGCQueryEnabled.Location = new System.Drawing.Point(10, 20);
            this.cbGCQueryEnabled.Name = "cbGCQueryEnabled";
            this.cbGCQueryEnabled.Size = new System.Drawing.Size(172, 17);
            this.cbGCQueryEnabled.TabIndex = 0;
            this.cbGCQueryEnabled.Text = "Enable query of Global Catalog";
            this.cbGCQueryEnabled.UseVisualStyleBackColor = true;
            this.cbGCQueryEnabled.CheckedChanged += new System.EventHandler(this.cbGCQueryEnabled_CheckedChanged);
            // 
            // tabPage4
            // 
            this.tabPage4.Controls.Add(this.groupBox3);
            this.tabPage4.Controls.Add(this.groupBox2);
            this.tabPage4.Location = new System.Drawing.Point(4, 22);
            this.tabPage4.Name = "tabPage4";
            this.tabPage4.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage4.Size = new System.Drawing.Size(337, 348);
            this.tabPage4.TabIndex = 3;
            this.tabPage4.Text = "Event monitoring";
            this.tabPage4.UseVisualStyleBackColor = true;
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.textBoxRemoteName);
            this.groupBox3.Controls.Add(this.buttonRemoteAdd);
            this.groupBox3.Controls.Add(this.buttonRemoteRemove);
            this.groupBox3.Controls.Add(this.listViewRemoteMonitors);
            this.groupBox3.Location = new System.Drawing.Point(8, 55);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(323, 154);
            this.groupBox3.TabIndex = 1;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Remote monitoring";
            // 
            // textBoxRemoteName
            // 
            this.textBoxRemoteName.ForeColor = System.Drawing.Color.Gray;
            this.textBoxRemoteName.Location = new System.Drawing.Point(6, 123);
            this.textBoxRemoteName.Name = "textBoxRemoteName";
            this.textBoxRemoteName.Size = new System.Drawing.Size(173, 20);
            this.textBoxRemoteName.TabIndex = 3;
            this.textBoxRemoteName.Text = "Enter IP or computer name";
            this.textBoxRemoteName.Enter += new System.EventHandler(this.textBoxRemoteName_Enter);
            this.textBoxRemoteName.Leave += new System.EventHandler(this.textBoxRemoteName_Leave);
            // 
            // buttonRemoteAdd
            // 
            this.buttonRemoteAdd.Location = new System.Drawing.Point(185, 121);
            this.buttonRemoteAdd.Name = "buttonRemoteAdd";
            this.buttonRemoteAdd.Size = new System.Drawing.Size(63, 23);
            this.buttonRemoteAdd.TabIndex = 2;
            this.buttonRemoteAdd.Text = "Add";
            this.buttonRemoteAdd.UseVisualStyleBackColor = true;
            this.buttonRemoteAdd.Click += new System.EventHandler(this.buttonRemoteAdd_Click);
            // 
            // buttonRemoteRemove
            // 
            this.buttonRemoteRemove.Enabled = false;
            this.buttonRemoteRemove.Location = new System.Drawing.Point(254, 19);
            this.buttonRemoteRemove.Name = "buttonRemoteRemove";
            this.buttonRemoteRemove.Size = new System.Drawing.Size(63, 23);
            this.buttonRemoteRemove.TabIndex = 1;
            this.buttonRemoteRemove.Text = "Remove";
            this.buttonRemoteRemove.UseVisualStyleBackColor = true;
            this.buttonRemoteRemove.Click += new System.EventHandler(this.buttonRemoteRemove_Click);
            // 
            // listViewRemoteMonitors
            // 
            this.listViewRemoteMonitors.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader3});
            this.listViewRemoteMonitors.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            this.listViewRemoteMonitors.Location = new System.Drawing.Point(6, 19);
            this.listViewRemoteMonitors.MultiSelect = false;
            this.listViewRemoteMonitors.Name = "listViewRemoteMonitors";
            this.listViewRemoteMonitors.Size = new System.Drawing.Size(242, 97);
            this.listViewRemoteMonitors.TabIndex = 0;
            this.listViewRemoteMonitors.UseCompatibleStateImageBehavior = false;
            this.listViewRemoteMonitors.View = System.Windows.Forms.View.Details;
            this.listViewRemoteMonitors.SelectedIndexChanged += new System.EventHandler(this.listViewRemoteMonitors_SelectedIndexChanged);
            // 
            // columnHeader3
            // 
            this.columnHeader3.Width = 200;
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.checkBoxLocalMonitoring);
            this.groupBox2.Location = new System.Drawing.Point(8, 6);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(323, 43);
            this.groupBox2.TabIndex = 0;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Local monitoring";
            // 
            // checkBoxLocalMonitoring
            // 
            this.checkBoxLocalMonitoring.AutoSize = true;
            this.checkBoxLocalMonitoring.Location = new System.Drawing.Point(6, 19);
            this.checkBoxLocalMonitoring.Name = "checkBoxLocalMonitoring";
            this.checkBoxLocalMonitoring.Size = new System.Drawing.Size(151, 17);
            this.checkBoxLocalMonitoring.TabIndex = 0;
            this.checkBoxLocalMonitoring.Text = "Monitor the local event log";
            this.checkBoxLocalMonitoring.UseVisualStyleBackColor = true;
            this.checkBoxLocalMonitoring.CheckedChanged += new System.EventHandler(this.checkBoxLocalMonitoring_CheckedChanged);
            // 
            // tabPage2
            // 
            this.tabPage2.Controls.Add(this.groupBoxAllowed);
            this.tabPage2.Controls.Add(this.groupBoxEncryption);
            this.tabPage2.Location = new System.Drawing.Point(4, 22);
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage2.Size = new System.Drawing.Size(337, 348);
            this.tabPage2.TabIndex = 1;
            this.tabPage2.Text = "Security";
            this.tabPage2.UseVisualStyleBackColor = true;
            // 
            // tabPage3
            // 
            this.tabPage3.Controls.Add(this.groupBoxExcludedUsers);
            this.tabPage3.Location = new System.Drawing.Point(4, 22);
            this.tabPage3.Name = "tabPage3";
            this.tabPage3.Size = new System.Drawing.Size(337, 348);
            this.tabPage3.TabIndex = 2;
            this.tabPage3.Text = "Excluded users";
            this.tabPage3.UseVisualStyleBackColor = true;
            // 
            // tabPage5
            // 
            this.tabPage5.Controls.Add(this.groupBox4);
            this.tabPage5.Location = new System.Drawing.Point(4, 22);
            this.tabPage5.Name = "tabPage5";
            this.tabPage5.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage5.Size = new System.Drawing.Size(337, 348);
            this.tabPage5.TabIndex = 4;
            this.tabPage5.Text = "IP Filtering";
            this.tabPage5.UseVisualStyleBackColor = true;
            // 
            // groupBox4
            // 
            this.groupBox4.Controls.Add(this.ipfilter_grid);
            this.groupBox4.Controls.Add(this.filter_up_button);
            this.groupBox4.Controls.Add(this.filter_down_button);
            this.groupBox4.Controls.Add(this.defaultaction_label);
            this.groupBox4.Controls.Add(this.action_combobox);
            this.groupBox4.Controls.Add(this.cbxDefaultAction);
            this.groupBox4.Controls.Add(this.filter_label);
            this.groupBox4.Controls.Add(this.txtComment);
            this.groupBox4.Controls.Add(this.txtIpfilter);
            this.groupBox4.Controls.Add(this.add_button);
            this.groupBox4.Controls.Add(this.remove_button);
            this.groupBox4.Location = new System.Drawing.Point(8, 6);
            this.groupBox4.Name = "groupBox4";
            this.groupBox4.Size = new System.Drawing.Size(323, 288);
            this.groupBox4.TabIndex = 2;
            this.groupBox4.TabStop = false;
            this.groupBox4.Text = "IP Filtering";
            // 
            // ipfilter_grid
            // 
            this.ipfilter_grid.AllowUserToAddRows = false;
            this.ipfilter_grid.AllowUserToDeleteRows = false;
            this.ipfilter_grid.AllowUserToResizeColumns = false;
            this.ipfilter_grid.AllowUserToResizeRows = false;
            this.ipfilter_grid.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.ipfilter_grid.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.Index,
            this.IP,
            this.Action,
            this.Comment});
            this.ipfilter_grid.Location = new System.Drawing.Point(6, 64);
            this.ipfilter_grid.MultiSelect = false;
            this.ipfilter_grid.Name = "ipfilter_grid";
            this.ipfilter_grid.ReadOnly = true;
            this.ipfilter_grid.RowHeadersVisible = false;
            this.ipfilter_grid.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.ipfilter_grid.Size = new System.Drawing.Size(311, 107);
            this.ipfilter_grid.TabIndex = 2;
            // 
            // Index
            // 
            this.Index.HeaderText = "#";
            this.Index.Name = "Index";
            this.Index.ReadOnly = true;
            this.Index.Width = 25;
            // 
            // IP
            // 
            this.IP.HeaderText = "IP";
            this.IP.Name = "IP";
            this.IP.ReadOnly = true;
            this.IP.Width = 110;
            // 
            // Action
            // 
            this.Action.HeaderText = "Action";
            this.Action.Name = "Action";
            this.Action.ReadOnly = true;
            this.Action.Width = 45;
            // 
            // Comment
            // 
            this.Comment.HeaderText = "Comment";
            this.Comment.Name = "Comment";
            this.Comment.ReadOnly = true;
            this.Comment.Width = 105;
            // 
            // filter_up_button
            // 
            this.filter_up_button.BackgroundImage = global::IDA_Settings.Properties.Resources.Icons_16x16_ArrowUp;
            this.filter_up_button.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.filter_up_button.Location = new System.Drawing.Point(178, 177);
            this.filter_up_button.Name = "filter_up_button";
            this.filter_up_button.Size = new System.Drawing.Size(26, 23);
            this.filter_up_button.TabIndex = 3;
            this.filter_up_button.UseVisualStyleBackColor = true;
            this.filter_up_button.Click += new System.EventHandler(this.Filter_up_button_Click);
            // 
            // filter_down_button
            // 
            this.filter_down_button.BackgroundImage = global::IDA_Settings.Properties.Resources.Icons_16x16_ArrowDown;
            this.filter_down_button.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.filter_down_button.Location = new System.Drawing.Point(210, 177);
            this.filter_down_button.Name = "filter_down_button";
            this.filter_down_button.Size = new System.Drawing.Size(26, 23);
            this.filter_down_button.TabIndex = 4;
            this.filter_down_button.UseVisualStyleBackColor = true;
            this.filter_down_button.Click += new System.EventHandler(this.Filter_down_button_Click);
            // 
            // defaultaction_label
            // 
            this.defaultaction_label.AutoSize = true;
            this.defaultaction_label.Location = new System.Drawing.Point(7, 22);
            this.defaultaction_label.Name = "defaultaction_label";
            this.defaultaction_label.Size = new System.Drawing.Size(77, 13);
            this.defaultaction_label.TabIndex = 5;
            this.defaultaction_label.Text = "Default Action:";
            // 
            // action_combobox
            // 
            this.action_combobox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.action_combobox.FormattingEnabled = true;
            this.action_combobox.Items.AddRange(new object[] {
            "Allow",
            "Deny"});
            this.action_combobox.Location = new System.Drawing.Point(242, 220);
            this.action_combobox.Name = "action_combobox";
            this.action_combobox.Size = new System.Drawing.Size(75, 21);
            this.action_combobox.TabIndex = 7;
            // 
            // cbxDefaultAction
            // 
            this.cbxDefaultAction.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbxDefaultAction.FormattingEnabled = true;
            this.cbxDefaultAction.Items.AddRange(new object[] {
            "Allow",
            "Deny"});
            this.cbxDefaultAction.Location = new System.Drawing.Point(90, 19);
            this.cbxDefaultAction.Name = "cbxDefaultAction";
            this.cbxDefaultAction.Size = new System.Drawing.Size(75, 21);
            this.cbxDefaultAction.TabIndex = 1;
            this.cbxDefaultAction.SelectedIndexChanged += new System.EventHandler(this.cbxDefaultAction_SelectedIndexChanged);
            // 
            // filter_label
            // 
            this.filter_label.AutoSize = true;
            this.filter_label.Location = new System.Drawing.Point(7, 47);
            this.filter_label.Name = "filter_label";
            this.filter_label.Size = new System.Drawing.Size(34, 13);
            this.filter_label.TabIndex = 8;
            this.filter_label.Text = "Filters";
            // 
            // txtComment
            // 
            this.txtComment.ForeColor = System.Drawing.Color.Gray;
            this.txtComment.Location = new System.Drawing.Point(6, 249);
            this.txtComment.Name = "txtComment";
            this.txtComment.Size = new System.Drawing.Size(230, 20);
            this.txtComment.TabIndex = 8;
            this.txtComment.Text = "Comment";
            // 
            // txtIpfilter
            // 
            this.txtIpfilter.ForeColor = System.Drawing.Color.Gray;
            this.txtIpfilter.Location = new System.Drawing.Point(6, 220);
            this.txtIpfilter.Name = "txtIpfilter";
            this.txtIpfilter.Size = new System.Drawing.Size(230, 20);
            this.txtIpfilter.TabIndex = 6;
            this.txtIpfilter.Text = "Enter IP address, IP range or network";
            // 
            // add_button
            // 
            this.add_button.Location = new System.Drawing.Point(242, 247);
            this.add_button.Name = "add_button";
            this.add_button.Size = new System.Drawing.Size(75, 23);
            this.add_button.TabIndex = 9;
            this.add_button.Text = "Add";
            this.add_button.UseVisualStyleBackColor = true;
            this.add_button.Click += new System.EventHandler(this.add_button_Click);
            // 
            // remove_button
            // 
            this.remove_button.Location = new System.Drawing.Point(242, 177);
            this.remove_button.Name = "remove_button";
            this.remove_button.Size = new System.Drawing.Size(75, 23);
            this.remove_button.TabIndex = 5;
            this.remove_button.Text = "Remove";
            this.remove_button.UseVisualStyleBackColor = true;
            this.remove_button.Click += new System.EventHandler(this.Remove_button_Click);
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileMenu,
            this.helpToolStripMenuItem});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(347, 24);
            this.menuStrip1.TabIndex = 10;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // fileMenu
            // 
            this.fileMenu.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.serviceToolStripMenuItem,
            this.revertSubMenu,
            this.saveSubMenu,
            this.exitSubMenu});
            this.fileMenu.Name = "fileMenu";
            this.fileMenu.Size = new System.Drawing.Size(37, 20);
            this.fileMenu.Text = "File";
            // 
            // serviceToolStripMenuItem
            // 
            this.serviceToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.startToolStripMenuItem,
            this.stopToolStripMenuItem,
            this.restartToolStripMenuItem});
            this.serviceToolStripMenuItem.Name = "serviceToolStripMenuItem";
            this.serviceToolStripMenuItem.Size = new System.Drawing.Size(154, 22);
            this.serviceToolStripMenuItem.Text = "Service";
            // 
            // startToolStripMenuItem
            // 
            this.startToolStripMenuItem.Name = "startToolStripMenuItem";
            this.startToolStripMenuItem.Size = new System.Drawing.Size(110, 22);
            this.startToolStripMenuItem.Text = "Start";
            this.startToolStripMenuItem.Click += new System.EventHandler(this.startToolStripMenuItem_Click);
            // 
            // stopToolStripMenuItem
            // 
            this.stopToolStripMenuItem.Name = "stopToolStripMenuItem";
            this.stopToolStripMenuItem.Size = new System.Drawing.Size(110, 22);
            this.stopToolStripMenuItem.Text = "Stop";
            this.stopToolStripMenuItem.Click += new System.EventHandler(this.stopToolStripMenuItem_Click);
            // 
            // restartToolStripMenuItem
            // 
            this.restartToolStripMenuItem.Name = "restartToolStripMenuItem";
            this.restartToolStripMenuItem.Size = new System.Drawing.Size(110, 22);
            this.restartToolStripMenuItem.Text = "Restart";
            this.restartToolStripMenuItem.Click += new System.EventHandler(this.restartToolStripMenuItem_Click);
            // 
            // revertSubMenu
            // 
            this.revertSubMenu.Enabled = false;
            this.revertSubMenu.Name = "revertSubMenu";
            this.revertSubMenu.Size = new System.Drawing.Size(154, 22);
            this.revertSubMenu.Text = "Revert changes";
            this.revertSubMenu.Click += new System.EventHandler(this.revertSubMenu_Click);
            // 
            // saveSubMenu
            // 
            this.saveSubMenu.Enabled = false;
            this.saveSubMenu.Name = "saveSubMenu";
            this.saveSubMenu.Size = new System.Drawing.Size(154, 22);
            this.saveSubMenu.Text = "Save";
            this.saveSubMenu.Click += new System.EventHandler(this.saveSubMenu_Click);
            // 
            // exitSubMenu
            // 
            this.exitSubMenu.Name = "exitSubMenu";
            this.exitSubMenu.Size = new System.Drawing.Size(154, 22);
            this.exitSubMenu.Text = "Exit";
            this.exitSubMenu.Click += new System.EventHandler(this.exitSubMenu_Click);
            // 
            // helpToolStripMenuItem
            // 
            this.helpToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.aboutToolStripMenuItem});
            this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
            this.helpToolStripMenuItem.Size = new System.Drawing.Size(44, 20);
            this.helpToolStripMenuItem.Text = "Help";
            // 
            // aboutToolStripMenuItem
            // 
            this.aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
            this.aboutToolStripMenuItem.Size = new System.Drawing.Size(107, 22);
            this.aboutToolStripMenuItem.Text = "About";
            this.aboutToolStripMenuItem.Click += new System.EventHandler(this.aboutToolStripMenuItem_Click);
            // 
            // SettingsForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.ClientSize = new System.Drawing.Size(347, 421);
            this.Controls.Add(this.tabControlSettings);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.menuStrip1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SettingsForm";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.Text = "Albetro Identity Awareness Agent";
            this.Load += new System.EventHandler(this.SettingsForm_Load);
            this.groupBoxEncryption.ResumeLayout(false);
            this.groupBoxEncryption.PerformLayout();
            this.groupBoxAllowed.ResumeLayout(false);
            this.groupBoxAllowed.PerformLayout();
            this.groupBoxListening.ResumeLayout(false);
            this.groupBoxListening.PerformLayout();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.groupBoxTS.ResumeLayout(false);
            this.groupBoxTS.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownTimeOut)).EndInit();
            this.groupBoxAdditional.ResumeLayout(false);
            this.groupBoxAdditional.PerformLayout();
            this.groupBoxExcludedUsers.ResumeLayout(false);
            this.groupBoxExcludedUsers.PerformLayout();
            this.tabControlSettings.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.gbGCQuery.ResumeLayout(false);
            this.gbGCQuery.PerformLayout();
            this.tabPage4.ResumeLayout(false);
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.tabPage2.ResumeLayout(false);
            this.tabPage3.ResumeLayout(false);
            this.tabPage5.ResumeLayout(false);
            this.groupBox4.ResumeLayout(false);
            this.groupBox4.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.ipfilter_grid)).EndInit();
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Button buttonEncryption;
        private System.Windows.Forms.GroupBox groupBoxEncryption;
        private System.Windows.Forms.TextBox textBoxEncryption;
        private System.Windows.Forms.GroupBox groupBoxAllowed;
        private System.Windows.Forms.ListView listViewAllowed;
        private System.Windows.Forms.TextBox textBoxAllowed;
        private System.Windows.Forms.Button buttonAllowedAdd;
        private System.Windows.Forms.GroupBox groupBoxListening;
        private System.Windows.Forms.ListView listViewListening;
        private System.Windows.Forms.TextBox textBoxListeningIP;
        private System.Windows.Forms.Button buttonListeningAdd;
        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel1;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ColumnHeader listeningColumnIP;
        private System.Windows.Forms.Button buttonAllowedRemove;
        private System.Windows.Forms.Button buttonListeningRemove;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel2;
        private System.Windows.Forms.TextBox textBoxListeningPort;
        private System.Windows.Forms.ColumnHeader listeningColumnPort;
        private System.Windows.Forms.GroupBox groupBoxTS;
        private System.Windows.Forms.CheckBox checkBoxTS;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.NumericUpDown numericUpDownTimeOut;
        private System.Windows.Forms.GroupBox groupBoxAdditional;
        private System.Windows.Forms.GroupBox groupBoxExcludedUsers;
        private System.Windows.Forms.ListView listViewExcludedUsers;
        private System.Windows.Forms.ColumnHeader columnExcludedUsers;
        private System.Windows.Forms.TextBox textBoxExcludedUsers;
        private System.Windows.Forms.Button buttonExcludedUsersRemove;
        private System.Windows.Forms.Button buttonExcludedUsersAdd;
        private System.Windows.Forms.TabControl tabControlSettings;
        private System.Windows.Forms.TabPage tabPage1;
        private System.Windows.Forms.TabPage tabPage2;
        private System.Windows.Forms.TabPage tabPage3;
        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.ToolStripMenuItem fileMenu;
        private System.Windows.Forms.ToolStripMenuItem revertSubMenu;
        private System.Windows.Forms.ToolStripMenuItem saveSubMenu;
        private System.Windows.Forms.ToolStripMenuItem exitSubMenu;
        private System.Windows.Forms.Label labelExample;
        private System.Windows.Forms.ToolStripMenuItem helpToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem aboutToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem serviceToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem startToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem stopToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem restartToolStripMenuItem;
        private System.Windows.Forms.TabPage tabPage4;
        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.TextBox textBoxRemoteName;
        private System.Windows.Forms.Button buttonRemoteAdd;
        private System.Windows.Forms.Button buttonRemoteRemove;
        private System.Windows.Forms.ListView listViewRemoteMonitors;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.CheckBox checkBoxLocalMonitoring;
        private System.Windows.Forms.ColumnHeader columnHeader3;
        private System.Windows.Forms.TabPage tabPage5;
        private System.Windows.Forms.GroupBox groupBox4;
        private System.Windows.Forms.Button add_button;
        private System.Windows.Forms.Button remove_button;
        private System.Windows.Forms.TextBox txtComment;
        private System.Windows.Forms.Label filter_label;
        private System.Windows.Forms.Label defaultaction_label;
        private System.Windows.Forms.ComboBox action_combobox;
        private System.Windows.Forms.ComboBox cbxDefaultAction;
        private System.Windows.Forms.Button filter_up_button;
        private System.Windows.Forms.Button filter_down_button;
        private System.Windows.Forms.TextBox txtIpfilter;
        private System.Windows.Forms.DataGridView ipfilter_grid;
        private System.Windows.Forms.DataGridViewTextBoxColumn Index;
        private System.Windows.Forms.DataGridViewTextBoxColumn IP;
        private System.Windows.Forms.DataGridViewTextBoxColumn Action;
        private System.Windows.Forms.DataGridViewTextBoxColumn Comment;
        private System.Windows.Forms.GroupBox gbGCQuery;
        private System.Windows.Forms.CheckBox cbGCQueryEnabled;
        private System.Windows.Forms.Label labelWildcards;
    }
}
