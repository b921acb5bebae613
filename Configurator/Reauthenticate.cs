/*
 * Modal dialog that asks for the service account's password. On OK it keeps the text and tries to
 * impersonate the account through Util. It closes with OK on success and Retry on failure, and
 * Cancel closes it with Cancel. A caller that got OK should later call endImpersonation to drop
 * the token and context that beginImpersonation stored.
 */
using System;
using System.Security.Principal;
using System.Windows.Forms;

namespace Configurator
{
    /// <summary>
    /// Asks for the password of the services' account and signs in as it (through Util) when OK is pressed.
    /// </summary>
    public class Reauthenticate : Form
    {
        private string domain;
        private string user;
        /// <summary>
        /// Starts empty, so getAndClearPassword before OK returns "".
        /// </summary>
        private string password = "";
        private IntPtr impersonationToken;
        private WindowsImpersonationContext impersonationContext;
        private Label labelPrompt;
        private TextBox PasswordTextBox;
        private Button buttonOK;
        private Button buttonCancel;

        public Reauthenticate(string domain, string user)
        {
            this.domain = domain;
            this.user = user;
            InitializeComponent();
            labelPrompt.Text = "Enter the password of " + domain + "\\" + user + ", the account the services run as:";
        }

        /// <summary>
        /// The password entered, cleared from the dialog.
        /// </summary>
        public string getAndClearPassword()
        {
            string entered = password;
            PasswordTextBox.Text = "";
            return entered;
        }

        public bool beginImpersonation()
        {
            string err;
            // Util's error text is dropped; callers see only success or failure.
            return Util.beginImpersonation(user, domain, password, out impersonationToken, out impersonationContext, out err);
        }

        public void endImpersonation()
        {
            Util.endImpersonation(ref impersonationToken, ref impersonationContext);
            // Both fields are cleared here whatever Util does with them through ref.
            impersonationToken = IntPtr.Zero;
            impersonationContext = null;
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            password = PasswordTextBox.Text;
            // Any DialogResult other than None closes the modal dialog, so a wrong password closes
            // it with Retry for the caller to handle.
            DialogResult = beginImpersonation() ? DialogResult.OK : DialogResult.Retry;
        }

        private void InitializeComponent()
        {
            this.labelPrompt = new System.Windows.Forms.Label();
            this.PasswordTextBox = new System.Windows.Forms.TextBox();
            this.buttonOK = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // labelPrompt
            // 
            this.labelPrompt.Location = new System.Drawing.Point(12, 9);
            this.labelPrompt.Name = "labelPrompt";
            this.labelPrompt.Size = new System.Drawing.Size(320, 32);
            // 
            // PasswordTextBox
            // 
            this.PasswordTextBox.Location = new System.Drawing.Point(12, 44);
            this.PasswordTextBox.Name = "PasswordTextBox";
            this.PasswordTextBox.PasswordChar = '●';
            this.PasswordTextBox.Size = new System.Drawing.Size(320, 21);
            this.PasswordTextBox.TabIndex = 0;
            // 
            // buttonOK
            // 
            this.buttonOK.Location = new System.Drawing.Point(176, 76);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(75, 23);
            this.buttonOK.TabIndex = 1;
            this.buttonOK.Text = "OK";
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(257, 76);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 2;
            this.buttonCancel.Text = "Cancel";
            // 
            // Reauthenticate
            // 
            this.AcceptButton = this.buttonOK;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(344, 111);
            this.Controls.Add(this.labelPrompt);
            this.Controls.Add(this.PasswordTextBox);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.buttonCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Reauthenticate";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Authorization Required";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
