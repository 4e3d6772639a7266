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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(IDA_Settings.SettingsForm));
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
            this.labelTS = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.numericUpDownTimeOut = new System.Windows.Forms.NumericUpDown();
            this.groupBoxAdditional = new System.Windows.Forms.GroupBox();
            this.groupBoxIgnored = new System.Windows.Forms.GroupBox();
            this.listViewIgnored = new System.Windows.Forms.ListView();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.textBoxIgnored = new System.Windows.Forms.TextBox();
            this.buttonIgnoredRemove = new System.Windows.Forms.Button();
            this.buttonIgnoredAdd = new System.Windows.Forms.Button();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.tabPage2 = new System.Windows.Forms.TabPage();
            this.tabPage3 = new System.Windows.Forms.TabPage();
            this.label2 = new System.Windows.Forms.Label();
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.fileMenu = new System.Windows.Forms.ToolStripMenuItem();
            this.revertSubMenu = new System.Windows.Forms.ToolStripMenuItem();
            this.saveAndExitSubMenu = new System.Windows.Forms.ToolStripMenuItem();
            this.exitSubMenu = new System.Windows.Forms.ToolStripMenuItem();
            this.groupBoxEncryption.SuspendLayout();
            this.groupBoxAllowed.SuspendLayout();
            this.groupBoxListening.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            this.groupBoxTS.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownTimeOut)).BeginInit();
            this.groupBoxAdditional.SuspendLayout();
            this.groupBoxIgnored.SuspendLayout();
            this.tabControl1.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.tabPage2.SuspendLayout();
            this.tabPage3.SuspendLayout();
            this.menuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // buttonEncryption
            // 
            this.buttonEncryption.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonEncryption.Location = new System.Drawing.Point(167, 61);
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
            this.groupBoxEncryption.Location = new System.Drawing.Point(5, 6);
            this.groupBoxEncryption.Name = "groupBoxEncryption";
            this.groupBoxEncryption.Size = new System.Drawing.Size(236, 90);
            this.groupBoxEncryption.TabIndex = 0;
            this.groupBoxEncryption.TabStop = false;
            this.groupBoxEncryption.Text = "Encryption key:";
            // 
            // textBoxEncryption
            // 
            this.textBoxEncryption.Location = new System.Drawing.Point(6, 19);
            this.textBoxEncryption.Multiline = true;
            this.textBoxEncryption.Name = "textBoxEncryption";
            this.textBoxEncryption.Size = new System.Drawing.Size(223, 34);
            this.textBoxEncryption.TabIndex = 2;
            this.textBoxEncryption.TextChanged += new System.EventHandler(this.BoxTextChanged);
            // 
            // groupBoxAllowed
            // 
            this.groupBoxAllowed.Controls.Add(this.listViewAllowed);
            this.groupBoxAllowed.Controls.Add(this.textBoxAllowed);
            this.groupBoxAllowed.Controls.Add(this.buttonAllowedRemove);
            this.groupBoxAllowed.Controls.Add(this.buttonAllowedAdd);
            this.groupBoxAllowed.Location = new System.Drawing.Point(3, 102);
            this.groupBoxAllowed.Name = "groupBoxAllowed";
            this.groupBoxAllowed.Size = new System.Drawing.Size(239, 104);
            this.groupBoxAllowed.TabIndex = 1;
            this.groupBoxAllowed.TabStop = false;
            this.groupBoxAllowed.Text = "Allowed source IPs/networks";
            // 
            // listViewAllowed
            // 
            this.listViewAllowed.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1});
            this.listViewAllowed.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            this.listViewAllowed.Location = new System.Drawing.Point(6, 20);
            this.listViewAllowed.MultiSelect = false;
            this.listViewAllowed.Name = "listViewAllowed";
            this.listViewAllowed.Size = new System.Drawing.Size(158, 51);
            this.listViewAllowed.TabIndex = 4;
            this.listViewAllowed.TabStop = false;
            this.listViewAllowed.UseCompatibleStateImageBehavior = false;
            this.listViewAllowed.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "IPs/networks";
            this.columnHeader1.Width = 150;
            // 
            // textBoxAllowed
            // 
            this.textBoxAllowed.ForeColor = System.Drawing.Color.Gray;
            this.textBoxAllowed.Location = new System.Drawing.Point(6, 77);
            this.textBoxAllowed.Name = "textBoxAllowed";
            this.textBoxAllowed.Size = new System.Drawing.Size(158, 20);
            this.textBoxAllowed.TabIndex = 4;
            this.textBoxAllowed.Text = "Enter IP or network";
            // 
            // buttonAllowedRemove
            // 
            this.buttonAllowedRemove.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonAllowedRemove.Location = new System.Drawing.Point(170, 48);
            this.buttonAllowedRemove.Name = "buttonAllowedRemove";
            this.buttonAllowedRemove.Size = new System.Drawing.Size(63, 23);
            this.buttonAllowedRemove.TabIndex = 6;
            this.buttonAllowedRemove.Text = "Remove";
            this.buttonAllowedRemove.UseVisualStyleBackColor = true;
            this.buttonAllowedRemove.Click += new System.EventHandler(this.ButtonAllowedRemove_Click);
            // 
            // buttonAllowedAdd
            // 
            this.buttonAllowedAdd.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonAllowedAdd.Location = new System.Drawing.Point(170, 19);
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
            this.groupBoxListening.Size = new System.Drawing.Size(236, 109);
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
            this.listViewListening.Location = new System.Drawing.Point(6, 20);
            this.listViewListening.MultiSelect = false;
            this.listViewListening.Name = "listViewListening";
            this.listViewListening.Size = new System.Drawing.Size(155, 52);
            this.listViewListening.TabIndex = 7;
            this.listViewListening.TabStop = false;
            this.listViewListening.UseCompatibleStateImageBehavior = false;
            this.listViewListening.View = System.Windows.Forms.View.Details;
            // 
            // listeningColumnIP
            // 
            this.listeningColumnIP.Text = "IP";
            // 
            // listeningColumnPort
            // 
            this.listeningColumnPort.Text = "Port";
            this.listeningColumnPort.Width = 50;
            // 
            // textBoxListeningPort
            // 
            this.textBoxListeningPort.ForeColor = System.Drawing.Color.Gray;
            this.textBoxListeningPort.Location = new System.Drawing.Point(115, 77);
            this.textBoxListeningPort.Name = "textBoxListeningPort";
            this.textBoxListeningPort.Size = new System.Drawing.Size(46, 20);
            this.textBoxListeningPort.TabIndex = 8;
            this.textBoxListeningPort.Text = "Port";
            // 
            // textBoxListeningIP
            // 
            this.textBoxListeningIP.ForeColor = System.Drawing.Color.Gray;
            this.textBoxListeningIP.Location = new System.Drawing.Point(6, 77);
            this.textBoxListeningIP.Name = "textBoxListeningIP";
            this.textBoxListeningIP.Size = new System.Drawing.Size(103, 20);
            this.textBoxListeningIP.TabIndex = 7;
            this.textBoxListeningIP.Text = "Enter IP";
            // 
            // buttonListeningRemove
            // 
            this.buttonListeningRemove.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonListeningRemove.Location = new System.Drawing.Point(167, 48);
            this.buttonListeningRemove.Name = "buttonListeningRemove";
            this.buttonListeningRemove.Size = new System.Drawing.Size(63, 23);
            this.buttonListeningRemove.TabIndex = 9;
            this.buttonListeningRemove.Text = "Remove";
            this.buttonListeningRemove.UseVisualStyleBackColor = true;
            this.buttonListeningRemove.Click += new System.EventHandler(this.ButtonListeningRemove_Click);
            // 
            // buttonListeningAdd
            // 
            this.buttonListeningAdd.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonListeningAdd.Location = new System.Drawing.Point(167, 19);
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
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabel1,
            this.toolStripStatusLabel2});
            this.statusStrip1.Location = new System.Drawing.Point(0, 357);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(252, 22);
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
            this.groupBoxTS.Controls.Add(this.labelTS);
            this.groupBoxTS.Location = new System.Drawing.Point(6, 136);
            this.groupBoxTS.Name = "groupBoxTS";
            this.groupBoxTS.Size = new System.Drawing.Size(236, 63);
            this.groupBoxTS.TabIndex = 6;
            this.groupBoxTS.TabStop = false;
            this.groupBoxTS.Text = "Terminal Services";
            // 
            // checkBoxTS
            // 
            this.checkBoxTS.AutoSize = true;
            this.checkBoxTS.Location = new System.Drawing.Point(6, 19);
            this.checkBoxTS.Name = "checkBoxTS";
            this.checkBoxTS.Size = new System.Drawing.Size(181, 17);
            this.checkBoxTS.TabIndex = 0;
            this.checkBoxTS.Text = "Remote Desktop IP Virtualization";
            this.checkBoxTS.UseVisualStyleBackColor = true;
            this.checkBoxTS.CheckedChanged += new System.EventHandler(this.checkBoxTS_CheckedChanged);
            // 
            // labelTS
            // 
            this.labelTS.AutoSize = true;
            this.labelTS.Location = new System.Drawing.Point(3, 39);
            this.labelTS.Name = "labelTS";
            this.labelTS.Size = new System.Drawing.Size(197, 13);
            this.labelTS.TabIndex = 1;
            this.labelTS.Text = "Note: Only on Windows Server 2008 R2";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(6, 19);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(114, 13);
            this.label1.TabIndex = 3;
            this.label1.Text = "User timeout (minutes):";
            // 
            // numericUpDownTimeOut
            // 
            this.numericUpDownTimeOut.Location = new System.Drawing.Point(126, 17);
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
            // 
            // groupBoxAdditional
            // 
            this.groupBoxAdditional.Controls.Add(this.label1);
            this.groupBoxAdditional.Controls.Add(this.numericUpDownTimeOut);
            this.groupBoxAdditional.Location = new System.Drawing.Point(5, 205);
            this.groupBoxAdditional.Name = "groupBoxAdditional";
            this.groupBoxAdditional.Size = new System.Drawing.Size(236, 52);
            this.groupBoxAdditional.TabIndex = 7;
            this.groupBoxAdditional.TabStop = false;
            this.groupBoxAdditional.Text = "Additional Settings";
            // 
            // groupBoxIgnored
            // 
            this.groupBoxIgnored.Controls.Add(this.listViewIgnored);
            this.groupBoxIgnored.Controls.Add(this.textBoxIgnored);
            this.groupBoxIgnored.Controls.Add(this.buttonIgnoredRemove);
            this.groupBoxIgnored.Controls.Add(this.buttonIgnoredAdd);
            this.groupBoxIgnored.Location = new System.Drawing.Point(3, 6);
            this.groupBoxIgnored.Name = "groupBoxIgnored";
            this.groupBoxIgnored.Size = new System.Drawing.Size(239, 104);
            this.groupBoxIgnored.TabIndex = 8;
            this.groupBoxIgnored.TabStop = false;
            this.groupBoxIgnored.Text = "Excluded users";
            // 
            // listViewIgnored
            // 
            this.listViewIgnored.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader2});
            this.listViewIgnored.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            this.listViewIgnored.Location = new System.Drawing.Point(6, 20);
            this.listViewIgnored.MultiSelect = false;
            this.listViewIgnored.Name = "listViewIgnored";
            this.listViewIgnored.Size = new System.Drawing.Size(158, 51);
            this.listViewIgnored.TabIndex = 4;
            this.listViewIgnored.TabStop = false;
            this.listViewIgnored.UseCompatibleStateImageBehavior = false;
            this.listViewIgnored.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "IPs/networks";
            this.columnHeader2.Width = 150;
            // 
            // textBoxIgnored
            // 
            this.textBoxIgnored.ForeColor = System.Drawing.Color.Gray;
            this.textBoxIgnored.Location = new System.Drawing.Point(6, 77);
            this.textBoxIgnored.Name = "textBoxIgnored";
            this.textBoxIgnored.Size = new System.Drawing.Size(158, 20);
            this.textBoxIgnored.TabIndex = 4;
            this.textBoxIgnored.Text = "Enter user to exclude";
            // 
            // buttonIgnoredRemove
            // 
            this.buttonIgnoredRemove.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonIgnoredRemove.Location = new System.Drawing.Point(170, 48);
            this.buttonIgnoredRemove.Name = "buttonIgnoredRemove";
            this.buttonIgnoredRemove.Size = new System.Drawing.Size(63, 23);
            this.buttonIgnoredRemove.TabIndex = 6;
            this.buttonIgnoredRemove.Text = "Remove";
            this.buttonIgnoredRemove.UseVisualStyleBackColor = true;
            this.buttonIgnoredRemove.Click += new System.EventHandler(this.buttonIgnoredRemove_Click);
            // 
            // buttonIgnoredAdd
            // 
            this.buttonIgnoredAdd.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonIgnoredAdd.Location = new System.Drawing.Point(170, 19);
            this.buttonIgnoredAdd.Name = "buttonIgnoredAdd";
            this.buttonIgnoredAdd.Size = new System.Drawing.Size(63, 23);
            this.buttonIgnoredAdd.TabIndex = 5;
            this.buttonIgnoredAdd.TabStop = false;
            this.buttonIgnoredAdd.Text = "Add";
            this.buttonIgnoredAdd.UseVisualStyleBackColor = true;
            this.buttonIgnoredAdd.Click += new System.EventHandler(this.buttonIgnoredAdd_Click);
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabPage1);
            this.tabControl1.Controls.Add(this.tabPage2);
            this.tabControl1.Controls.Add(this.tabPage3);
            this.tabControl1.Location = new System.Drawing.Point(0, 27);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(252, 285);
            this.tabControl1.TabIndex = 9;
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.groupBoxListening);
            this.tabPage1.Controls.Add(this.groupBoxTS);
            this.tabPage1.Controls.Add(this.groupBoxAdditional);
            this.tabPage1.Location = new System.Drawing.Point(4, 22);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage1.Size = new System.Drawing.Size(244, 259);
            this.tabPage1.TabIndex = 0;
            this.tabPage1.Text = "General";
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // tabPage2
            // 
            this.tabPage2.Controls.Add(this.groupBoxAllowed);
            this.tabPage2.Controls.Add(this.groupBoxEncryption);
            this.tabPage2.Location = new System.Drawing.Point(4, 22);
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage2.Size = new System.Drawing.Size(244, 259);
            this.tabPage2.TabIndex = 1;
            this.tabPage2.Text = "Security";
            this.tabPage2.UseVisualStyleBackColor = true;
            // 
            // tabPage3
            // 
            this.tabPage3.Controls.Add(this.label2);
            this.tabPage3.Controls.Add(this.groupBoxIgnored);
            this.tabPage3.Location = new System.Drawing.Point(4, 22);
            this.tabPage3.Name = "tabPage3";
            this.tabPage3.Size = new System.Drawing.Size(244, 259);
            this.tabPage3.TabIndex = 2;
            this.tabPage3.Text = "Excluded users";
            this.tabPage3.UseVisualStyleBackColor = true;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(8, 113);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(118, 13);
            this.label2.TabIndex = 9;
            this.label2.Text = "Example: user@domain";
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileMenu});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(252, 24);
            this.menuStrip1.TabIndex = 10;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // fileMenu
            // 
            this.fileMenu.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.revertSubMenu,
            this.saveAndExitSubMenu,
            this.exitSubMenu});
            this.fileMenu.Name = "fileMenu";
            this.fileMenu.Size = new System.Drawing.Size(37, 20);
            this.fileMenu.Text = "File";
            // 
            // revertSubMenu
            // 
            this.revertSubMenu.Name = "revertSubMenu";
            this.revertSubMenu.Size = new System.Drawing.Size(154, 22);
            this.revertSubMenu.Text = "Revert changes";
            this.revertSubMenu.Click += new System.EventHandler(this.revertSubMenu_Click);
            // 
            // saveAndExitSubMenu
            // 
            this.saveAndExitSubMenu.Name = "saveAndExitSubMenu";
            this.saveAndExitSubMenu.Size = new System.Drawing.Size(154, 22);
            this.saveAndExitSubMenu.Text = "Save";
            this.saveAndExitSubMenu.Click += new System.EventHandler(this.saveAndExitSubMenu_Click);
            // 
            // exitSubMenu
            // 
            this.exitSubMenu.Name = "exitSubMenu";
            this.exitSubMenu.Size = new System.Drawing.Size(154, 22);
            this.exitSubMenu.Text = "Exit";
            this.exitSubMenu.Click += new System.EventHandler(this.exitSubMenu_Click);
            // 
            // SettingsForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.WhiteSmoke;
            this.ClientSize = new System.Drawing.Size(252, 379);
            this.Controls.Add(this.tabControl1);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.menuStrip1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(268, 700);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(268, 417);
            this.Name = "SettingsForm";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.Text = "Albetro Identity Awareness Agent";
            this.Load += new System.EventHandler(this.Form1_Load);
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
            this.groupBoxIgnored.ResumeLayout(false);
            this.groupBoxIgnored.PerformLayout();
            this.tabControl1.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.tabPage2.ResumeLayout(false);
            this.tabPage3.ResumeLayout(false);
            this.tabPage3.PerformLayout();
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
        private System.Windows.Forms.Label labelTS;
        private System.Windows.Forms.CheckBox checkBoxTS;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.NumericUpDown numericUpDownTimeOut;
        private System.Windows.Forms.GroupBox groupBoxAdditional;
        private System.Windows.Forms.GroupBox groupBoxIgnored;
        private System.Windows.Forms.ListView listViewIgnored;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.TextBox textBoxIgnored;
        private System.Windows.Forms.Button buttonIgnoredRemove;
        private System.Windows.Forms.Button buttonIgnoredAdd;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage tabPage1;
        private System.Windows.Forms.TabPage tabPage2;
        private System.Windows.Forms.TabPage tabPage3;
        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.ToolStripMenuItem fileMenu;
        private System.Windows.Forms.ToolStripMenuItem revertSubMenu;
        private System.Windows.Forms.ToolStripMenuItem saveAndExitSubMenu;
        private System.Windows.Forms.ToolStripMenuItem exitSubMenu;
        private System.Windows.Forms.Label label2;
    }
}
