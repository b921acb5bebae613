/*
 * Provides the shared machinery of an upgrade form: derived forms override WorkScript, and
 * Upgrade_Show runs it on a background thread. The constructor derives the rails folder, ruby path
 * and log file from the registry's install directory. Helpers read database settings and the
 * backend service account. runCmd runs external commands and passes every exit code to a handler
 * that logs it and reports it. Worker code changes the form only through onForm, which marshals
 * onto the UI thread.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using IBM.TCM.Utils;

namespace Configurator
{
    /// <summary>
    /// The upgrade form's base: its progress bar, message log and buttons, what it reads from the registry
    /// and the services, and the commands it runs. WorkScript, run off the UI thread once the form shows,
    /// does the upgrade.
    /// </summary>
    public class PreUpgrade : Form
    {
        protected const string BACKEND_SVC = "ElteVia DSS Backend 0";
        protected const string CRON_TASK = "ElteVia DSS Cron";

        /// <summary>
        /// Receives a finished command's exit code and output; its return value is what runCmd
        /// hands back to the caller.
        /// </summary>
        public delegate int RunCmdDelegate(string cmd, string args, string comment, int rtn, string outstr, string errstr);

        // the database settings as Configurator.writeSubs stores them in text_subs
        protected struct TextSubs
        {
            public string DBHost;
            public string DBName;
            public string DBUsername;
            public string DBPassword;
            public bool UseNTAuth;
            public bool UseSSL;
            public string HTTPPort;
            public string HTTPSPort;
        }

        protected RegistryKey regKey;
        protected RegistryKey text_subsKey;
        protected TextSubs textSubs;
        protected string installPath;
        protected string railsroot;
        protected string system32Directory;
        protected string rubyExe;
        protected string scriptRunner;
        protected string APACHE_SVC = Program.APACHE_SVC;
        protected string backupConfigurator110 = "Configurator110.exe";
        protected string oldVersion;
        protected string NTDomain;
        protected string NTUser;
        protected string NTPassword;
        protected BaseLogger logger;
        /// <summary>
        /// Read by the UI timer and written from other threads, hence volatile; the bar cycles only
        /// while it is true.
        /// </summary>
        protected volatile bool animate;
        /// <summary>
        /// Stays 1 until WorkScript returns; set to 2 when WorkScript throws.
        /// </summary>
        public int result = 1;
        protected RunCmdDelegate genericRunCmdDelegate;

        protected ProgressBar progressBar;
        protected TextBox messageLog;
        protected Label progressLabel;
        protected Button buttonYes;
        protected Button buttonNo;
        private System.Windows.Forms.Timer animationTimer;

        public PreUpgrade()
        {
            InitializeComponent();
            // createDelegates is virtual, so a derived override runs here, before the derived
            // constructor's body.
            createDelegates();
            system32Directory = Environment.GetFolderPath(Environment.SpecialFolder.System);
            try
            {
                regKey = Program.getRegistryKey();
                // A missing value makes ToString throw, which lands in the catch like any other
                // registry failure.
                installPath = regKey.GetValue("Root Directory").ToString();
            }
            catch (Exception e)
            {
                regKey = null;
                installPath = "";
                MessageBox.Show("Failed to identify product installation directory." + Environment.NewLine + e.Message,
                    "Installation Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            railsroot = installPath + @"\rails";
            rubyExe = installPath + @"\ruby\bin\ruby.exe";
            // Quoted so that a rails path with spaces stays one argument.
            scriptRunner = "\"" + railsroot + @"\script\runner" + "\"";
            // At Info level, Debug lines are dropped; lines go to PostUpgrade.log in the rails log
            // folder, which is created if missing.
            logger = new BaseLogger(logLvls.Info, railsroot + @"\log", "PostUpgrade");
        }

        protected virtual void createDelegates()
        {
            genericRunCmdDelegate = delegate(string cmd, string args, string comment, int rtn, string outstr, string errstr)
            {
                // Example: comment "Disabling database import scheduled task" with code 1 logs an
                // Error line and shows "Disabling database import scheduled task...failed!"; a
                // null comment is only logged.
                logger.log(rtn == 0 ? logLvls.Info : logLvls.Error, "Return code " + rtn + " from: " + cmd + " " + args +
                    Environment.NewLine + outstr + Environment.NewLine + errstr);
                if (comment != null)
                    appendMessage(comment + "..." + (rtn == 0 ? "done" : "failed!") + Environment.NewLine);
                return rtn;
            };
        }

        public virtual int WorkScript()
        {
            return 0;
        }

        protected virtual void Upgrade_Show(object sender, EventArgs e)
        {
            Thread worker = new Thread(delegate()
            {
                try
                {
                    // Runs off the UI thread so the form stays responsive and the animation timer
                    // keeps ticking.
                    result = WorkScript();
                }
                catch (Exception ex)
                {
                    logger.log(logLvls.Error, ex.ToString());
                    appendMessage("The upgrade stopped: " + ex.Message + Environment.NewLine);
                    // Also stops the animation, so the full bar is not cycled back.
                    maxProgress();
                    setButtonEnabled(buttonNo, true);
                    selectButton(buttonNo);
                    result = 2;
                }
            });
            // A background thread does not keep the process alive once the form closes.
            worker.IsBackground = true;
            worker.Start();
        }

        #region registry and services

        /// <summary>
        /// text_subsKey must already be open, and missing values read as empty strings. The flags
        /// are true only for exact lowercase text, so "True" reads as false.
        /// </summary>
        protected void findDBSettings()
        {
            textSubs.DBHost = subsValue("DBHost");
            textSubs.DBName = subsValue("DBName");
            textSubs.DBUsername = subsValue("DBUsername");
            textSubs.DBPassword = subsValue("DBPassword");
            textSubs.UseNTAuth = subsValue("UseNTAuth") == "true";
            textSubs.UseSSL = subsValue("UseSSL") == "true";
            textSubs.HTTPPort = subsValue("HTTPPort");
            textSubs.HTTPSPort = subsValue("HTTPSPort");
        }

        private string subsValue(string name)
        {
            object o = text_subsKey.GetValue(name);
            return o == null ? "" : o.ToString();
        }

        /// <summary>
        /// Reads the backend service's account into NTDomain and NTUser; false when it is not domain\user.
        /// </summary>
        protected bool getUserInfo()
        {
            // Examples: ".\svc" gives the machine name and "svc"; "LocalSystem" has no backslash,
            // and "\svc" and "DOM\" have nothing on one side, so all three return false. NTUser is
            // overwritten even then.
            NTUser = Util.getServiceStartName(BACKEND_SVC);
            int slash = NTUser.IndexOf('\\');
            if (slash <= 0) return false;
            NTDomain = NTUser.Substring(0, slash);
            if (NTDomain == ".") NTDomain = Environment.MachineName;
            NTUser = NTUser.Substring(slash + 1);
            return NTUser.Length > 0;
        }

        protected int getVersionTxt(out string version, out string path)
        {
            path = railsroot + @"\version.txt";
            version = null;
            try
            {
                using (StreamReader versionFile = new StreamReader(path))
                    version = versionFile.ReadLine();
            }
            catch (Exception e)
            {
                logger.log(logLvls.Error, "Error reading version from file " + path + ": " + e.Message);
                return 1;
            }
            // Only the first line is read. An unreadable or empty file returns 1, a version line
            // returns 0, and path is set either way.
            return version == null ? 1 : 0;
        }

        /// <summary>
        /// True when the LicenseCubeRollup assembly shipped is newer than the old product version.
        /// </summary>
        protected bool mustUpgradeAssembly()
        {
            Version shipped = AssemblyName.GetAssemblyName(railsroot + @"\bin\LicenseCubeRollup.DLL").Version;
            return new Version(oldVersion) < shipped;
        }

        protected int setCronEnabled(bool enable, out bool success)
        {
            string stdout, stderr;
            // The output is only logged by the handler; success mirrors a zero exit code.
            int rtn = runCmd((enable ? "Enabling" : "Disabling") + " database import scheduled task", system32Directory + @"\schtasks.exe",
                "/change /tn \"" + CRON_TASK + "\" " + (enable ? "/ENABLE" : "/DISABLE"), out stdout, out stderr);
            success = rtn == 0;
            return rtn;
        }

        #endregion

        #region commands

        protected int runCmd(string comment, string cmd, string args)
        {
            string stdout, stderr;
            // The shorter overloads redirect output and use the default handler.
            return runCmd(comment, cmd, args, true, out stdout, out stderr);
        }

        protected int runCmd(string comment, string cmd, string args, out string stdout, out string stderr)
        {
            return runCmd(comment, cmd, args, true, out stdout, out stderr);
        }

        protected int runCmd(string comment, string cmd, string args, bool redir, out string stdout, out string stderr)
        {
            return runCmd(comment, cmd, args, redir, out stdout, out stderr, genericRunCmdDelegate);
        }

        protected int runCmd(string comment, string cmd, string args, bool redir, out string stdout, out string stderr, RunCmdDelegate handler)
        {
            stdout = "";
            stderr = "";
            int rtn;
            try
            {
                rtn = redir ? Util.execCmd(cmd, args, out stderr, out stdout, railsroot) : Util.execCmdNoRedir(cmd, args, railsroot);
            }
            catch (Exception e)
            {
                stderr = e.Message;
                // A launch failure becomes code -1 with the exception message as stderr, so it
                // still passes through the handler and is reported as failed.
                rtn = -1;
            }
            return handler(cmd, args, comment, rtn, stdout, stderr);
        }

        #endregion

        #region form updates from the worker thread

        private void onForm(MethodInvoker action)
        {
            // Invoke blocks the worker until the UI thread has applied the change; on the UI
            // thread the action runs directly.
            if (InvokeRequired) Invoke(action);
            else action();
        }

        protected void appendMessage(string text)
        {
            onForm(delegate { messageLog.AppendText(text); });
        }

        protected void minProgress()
        {
            onForm(delegate { progressBar.Value = progressBar.Minimum; });
        }

        protected void maxProgress()
        {
            // Cleared first so a timer tick cannot replace the full bar.
            animate = false;
            onForm(delegate { progressBar.Value = progressBar.Maximum; });
        }

        protected void setButtonEnabled(Button button, bool enabled)
        {
            onForm(delegate { button.Enabled = enabled; });
        }

        protected void selectButton(Button button)
        {
            onForm(delegate { button.Select(); });
        }

        private void animationTimer_Tick(object sender, EventArgs e)
        {
            // Every 200 ms the bar grows by 5 and wraps once it reaches the maximum; with the
            // default 0 to 100 range, 100 is followed by 0.
            if (animate)
                progressBar.Value = progressBar.Value >= progressBar.Maximum ? progressBar.Minimum : progressBar.Value + 5;
        }

        private void button_Click(object sender, EventArgs e)
        {
            // Both OK and Close end up here, and neither changes result.
            Close();
        }

        #endregion

        protected override void Dispose(bool disposing)
        {
            // The timer was created without a components container, so it is released here.
            if (disposing) animationTimer.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.messageLog = new System.Windows.Forms.TextBox();
            this.progressLabel = new System.Windows.Forms.Label();
            this.buttonYes = new System.Windows.Forms.Button();
            this.buttonNo = new System.Windows.Forms.Button();
            this.animationTimer = new System.Windows.Forms.Timer();
            this.SuspendLayout();
            // 
            // progressLabel
            // 
            this.progressLabel.Location = new System.Drawing.Point(12, 12);
            this.progressLabel.Name = "progressLabel";
            this.progressLabel.Size = new System.Drawing.Size(608, 20);
            // 
            // progressBar
            // 
            this.progressBar.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
            this.progressBar.Location = new System.Drawing.Point(12, 36);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(608, 23);
            // 
            // messageLog
            // 
            this.messageLog.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
            this.messageLog.Location = new System.Drawing.Point(12, 70);
            this.messageLog.Multiline = true;
            this.messageLog.Name = "messageLog";
            this.messageLog.ReadOnly = true;
            this.messageLog.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.messageLog.Size = new System.Drawing.Size(608, 336);
            this.messageLog.TabIndex = 2;
            // 
            // buttonYes
            // 
            this.buttonYes.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
            this.buttonYes.Location = new System.Drawing.Point(464, 418);
            this.buttonYes.Name = "buttonYes";
            this.buttonYes.Size = new System.Drawing.Size(75, 23);
            this.buttonYes.TabIndex = 0;
            this.buttonYes.Text = "OK";
            this.buttonYes.Click += new System.EventHandler(this.button_Click);
            // 
            // buttonNo
            // 
            this.buttonNo.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
            this.buttonNo.Location = new System.Drawing.Point(545, 418);
            this.buttonNo.Name = "buttonNo";
            this.buttonNo.Size = new System.Drawing.Size(75, 23);
            this.buttonNo.TabIndex = 1;
            this.buttonNo.Text = "Close";
            this.buttonNo.Click += new System.EventHandler(this.button_Click);
            // 
            // animationTimer
            // 
            this.animationTimer.Enabled = true;
            this.animationTimer.Interval = 200;
            this.animationTimer.Tick += new System.EventHandler(this.animationTimer_Tick);
            // 
            // PreUpgrade
            // 
            this.ClientSize = new System.Drawing.Size(632, 453);
            this.Controls.Add(this.progressLabel);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.messageLog);
            this.Controls.Add(this.buttonYes);
            this.Controls.Add(this.buttonNo);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "PreUpgrade";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Software Usage Analysis Server Upgrade";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
