/*
 * Collects a SQL Server connection on one wizard page: a server name that can be typed or picked,
 * a database name, and either Windows authentication or a username and password. The properties
 * read all of these straight from the controls. The server list is filled from
 * Configurator.servernames the first time the page shows after that list exists. Ticking the
 * Windows authentication box disables the credential fields.
 */
using System;
using System.Windows.Forms;

namespace Configurator
{
    /// <summary>
    /// A wizard page for a SQL Server connection: server, database, and Windows or SQL authentication.
    /// </summary>
    public class DBConnPage : Gui.Wizard.WizardPage
    {
        public enum DBMODES { DSS, WR }

        public DBMODES testMode;
        /// <summary>
        /// Stays false until lazyInit has copied the server names, so every showing before then
        /// tries again.
        /// </summary>
        public bool lazyInitComplete;
        public ComboBox ServerComboBox;
        public TextBox DatabaseTextBox;
        public TextBox UsernameTextBox;
        public TextBox PasswordTextBox;
        public CheckBox UseNTAuth;
        private Label labelServer;
        private Label labelDatabase;
        private Label labelUsername;
        private Label labelPassword;

        public DBConnPage()
        {
            InitializeComponent();
        }

        public string server
        {
            get { return ServerComboBox.Text; }
            set { ServerComboBox.Text = value; }
        }

        public string database
        {
            get { return DatabaseTextBox.Text; }
        }

        public bool sspi
        {
            get { return UseNTAuth.Checked; }
        }

        public string username
        {
            get { return UsernameTextBox.Text; }
        }

        public string password
        {
            get { return PasswordTextBox.Text; }
        }

        /// <summary>
        /// Greys the database field out: the name is shown but not edited.
        /// </summary>
        public void ghostDBField(bool ghost)
        {
            // ReadOnly rather than Enabled, so the name stays readable and selectable.
            DatabaseTextBox.ReadOnly = ghost;
        }

        public void ListenShowFromNext()
        {
            lazyInit();
        }

        public void ListenShowFromBack()
        {
            lazyInit();
        }

        // The first showing lists the servers that Configurator's thread found, once it has.
        private void lazyInit()
        {
            // Once set, the list is never refreshed; the Contains check keeps a name that is
            // already in the box from being added twice.
            if (lazyInitComplete || Configurator.servernames == null) return;
            foreach (string name in Configurator.servernames)
                if (!ServerComboBox.Items.Contains(name)) ServerComboBox.Items.Add(name);
            lazyInitComplete = true;
        }

        private void UseNTAuth_CheckedChanged(object sender, EventArgs e)
        {
            UsernameTextBox.Enabled = !UseNTAuth.Checked;
            PasswordTextBox.Enabled = !UseNTAuth.Checked;
        }

        private void InitializeComponent()
        {
            this.ServerComboBox = new System.Windows.Forms.ComboBox();
            this.DatabaseTextBox = new System.Windows.Forms.TextBox();
            this.UsernameTextBox = new System.Windows.Forms.TextBox();
            this.PasswordTextBox = new System.Windows.Forms.TextBox();
            this.UseNTAuth = new System.Windows.Forms.CheckBox();
            this.labelServer = new System.Windows.Forms.Label();
            this.labelDatabase = new System.Windows.Forms.Label();
            this.labelUsername = new System.Windows.Forms.Label();
            this.labelPassword = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // labelServer
            // 
            this.labelServer.AutoSize = true;
            this.labelServer.Location = new System.Drawing.Point(40, 77);
            this.labelServer.Name = "labelServer";
            this.labelServer.Text = "Server";
            // 
            // ServerComboBox
            // 
            this.ServerComboBox.Location = new System.Drawing.Point(111, 74);
            this.ServerComboBox.Name = "ServerComboBox";
            this.ServerComboBox.Size = new System.Drawing.Size(200, 21);
            this.ServerComboBox.TabIndex = 0;
            // 
            // labelDatabase
            // 
            this.labelDatabase.AutoSize = true;
            this.labelDatabase.Location = new System.Drawing.Point(40, 104);
            this.labelDatabase.Name = "labelDatabase";
            this.labelDatabase.Text = "Database";
            // 
            // DatabaseTextBox
            // 
            this.DatabaseTextBox.Location = new System.Drawing.Point(111, 101);
            this.DatabaseTextBox.Name = "DatabaseTextBox";
            this.DatabaseTextBox.Size = new System.Drawing.Size(200, 21);
            this.DatabaseTextBox.TabIndex = 1;
            // 
            // UseNTAuth
            // 
            this.UseNTAuth.AutoSize = true;
            this.UseNTAuth.Location = new System.Drawing.Point(111, 128);
            this.UseNTAuth.Name = "UseNTAuth";
            this.UseNTAuth.TabIndex = 2;
            this.UseNTAuth.Text = "Use Windows authentication";
            this.UseNTAuth.CheckedChanged += new System.EventHandler(this.UseNTAuth_CheckedChanged);
            // 
            // labelUsername
            // 
            this.labelUsername.AutoSize = true;
            this.labelUsername.Location = new System.Drawing.Point(40, 156);
            this.labelUsername.Name = "labelUsername";
            this.labelUsername.Text = "Username";
            // 
            // UsernameTextBox
            // 
            this.UsernameTextBox.Location = new System.Drawing.Point(111, 153);
            this.UsernameTextBox.Name = "UsernameTextBox";
            this.UsernameTextBox.Size = new System.Drawing.Size(200, 21);
            this.UsernameTextBox.TabIndex = 3;
            // 
            // labelPassword
            // 
            this.labelPassword.AutoSize = true;
            this.labelPassword.Location = new System.Drawing.Point(40, 183);
            this.labelPassword.Name = "labelPassword";
            this.labelPassword.Text = "Password";
            // 
            // PasswordTextBox
            // 
            this.PasswordTextBox.Location = new System.Drawing.Point(111, 180);
            this.PasswordTextBox.Name = "PasswordTextBox";
            this.PasswordTextBox.PasswordChar = '●';
            this.PasswordTextBox.Size = new System.Drawing.Size(200, 21);
            this.PasswordTextBox.TabIndex = 4;
            // 
            // DBConnPage
            // 
            this.Controls.Add(this.labelServer);
            this.Controls.Add(this.ServerComboBox);
            this.Controls.Add(this.labelDatabase);
            this.Controls.Add(this.DatabaseTextBox);
            this.Controls.Add(this.UseNTAuth);
            this.Controls.Add(this.labelUsername);
            this.Controls.Add(this.UsernameTextBox);
            this.Controls.Add(this.labelPassword);
            this.Controls.Add(this.PasswordTextBox);
            this.Name = "DBConnPage";
            this.Size = new System.Drawing.Size(445, 225);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
