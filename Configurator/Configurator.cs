/*
 * Runs a Windows Forms wizard that configures an already installed server. The constructor reads
 * the install root from the registry. The wizard pages then collect a Windows run-as account, the
 * database connection settings and the HTTP or HTTPS settings, and each page's CloseFromNext
 * handler keeps the user on the page by setting e.Page back to it when a check fails. When the
 * progress page appears, it creates and fills the SQL Server database, writes substitution values
 * under the registry key, runs Ruby setup scripts and schedules a task. It then installs the
 * backend and Apache services and checks each one answers on its loopback port. The handlers share
 * regKey, installPath, railsroot, sqlConn and the impersonation handles; impersonation begins when
 * RunAsUser closes and ends on the progress page, on Back, or in Dispose.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Security.Principal;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using System.Text;
using Microsoft.Win32;
using System.Data.SqlClient;
using System.Configuration;
using System.Data.Sql;
using System.Net.Sockets;
using IBM.TCM.Utils;

namespace Configurator
{
    public class Configurator : System.Windows.Forms.Form
    {
        /// <summary>
        /// Copied from Program when the form is built. It is used as the service name both for
        /// sc.exe and for the httpd -k install/start -n argument.
        /// </summary>
        private string APACHE_SVC = Program.APACHE_SVC;
        private static string INSTALL_SUCCESS = "Taltavel Endpoint Manager for Software Usage Analysis has been installed successfully.  You are using version ";
        private const int SQL_QUERY_TIMEOUT = 0;
        /// <summary>
        /// In milliseconds. waitForServiceDeletion polls in 1000 ms steps, so 30000 allows at most
        /// 30 polls before it gives up.
        /// </summary>
        private const int SERVICE_DELETION_MAX_WAIT = 30000;
        //registry key for the service
        //we'll bail if we can't even get here
        private RegistryKey regKey;
        //the service root path
        private string installPath;
        /// <summary>
        /// Always installPath + "\\rails". It is the working directory passed to every external
        /// command, the parent of the log folder, and the base for the SQL scripts.
        /// </summary>
        private string railsroot;

        //db connection
        private SqlConnection sqlConn;
        /// <summary>
        /// Built in the constructor only after InitializeComponent, because its sanitize step reads
        /// the password fields of the wizard pages; it is null if the constructor returned early.
        /// </summary>
        private Logger logger;
        /// <summary>
        /// Filled by Util.beginImpersonation in RunAsUser_CloseFromNext and released by
        /// Util.endImpersonation in RunAsUser_ShowFromBack, ServiceProgressPage_show or Dispose.
        /// </summary>
        private IntPtr impersonationToken;
        private WindowsImpersonationContext impersonationContext;
        private string system32Directory;
        private string scExe;
        private string winUser = System.Environment.UserName;
        private string winDomain = System.Environment.UserDomainName;
        /// <summary>
        /// True only while impersonating an account other than the one running this process; when
        /// the typed account is the current user, the impersonation is ended at once and this stays
        /// false.
        /// </summary>
        private bool useImpersonation;
        private Splash sp;
        /// <summary>
        /// Set in the constructor when the configuration registry value "SaveSettings" reads "true"
        /// after trimming and lowercasing; here it only changes which message Configurator_Shown
        /// shows.
        /// </summary>
        public bool savesettings;

        //field tracking
        private bool setDefaultUser;
        /// <summary>
        /// Set on the UI thread when the progress page starts its work, and polled by the automate
        /// thread to learn that the long-running step has begun.
        /// </summary>
        private bool startedWork;
        //server database instances
        public static List<string> servernames = null;

        /// <summary>
        /// Opening line of the failure dialog built after service verification; the specific port
        /// and error lines are appended after it.
        /// </summary>
        private static string MSG_FIX_SERVICES = "Taltavel Endpoint Manager for Software Usage Analysis is installed, but one or more of its services could not be contacted.  Please refer to the installation guide for help repairing the installation." + Environment.NewLine;
        private static string MSG_PORT_OCCUPIED = "This port is required by the backend services but it appears another process is using it." + Environment.NewLine;

        /// <summary>
        /// Logger that passes every message through sanitize before the base logger writes it, so
        /// typed passwords never reach the log file.
        /// </summary>
        private class Logger : BaseLogger
        {
            private Configurator con;

            public Logger(logLvls lev, string path, string name, Configurator con)
                : base(lev, path, name)
            {
                this.con = con;
            }

            public override void log(logLvls levels, string message)
            {
                base.log(levels, sanitize(message));
            }

            /// <summary>
            /// Replaces each non-empty password (the two database pages and the Windows account)
            /// with "MASKED". Empty ones are skipped because String.Replace throws when the text to
            /// find is empty. Example: password "abc" turns "pw=abc;" into "pw=MASKED;".
            /// </summary>
            protected override string sanitize(string msg)
            {
                string ret = msg;
                if (!con.SAMDBSettings.password.Equals(""))
                {
                    ret = ret.Replace(con.SAMDBSettings.password, "MASKED");
                }
                if (!con.WebReportsSettings.password.Equals(""))
                {
                    ret = ret.Replace(con.WebReportsSettings.password, "MASKED");
                }
                if (!con.NTPassword.Text.Equals(""))
                {
                    ret = ret.Replace(con.NTPassword.Text, "MASKED");
                }
                return ret;
            }
        }


        /// <summary>
        /// The order matters: settings reload, the splash and server enumeration threads start, the
        /// install path is read, then the controls are built, then the logger is built, since the
        /// logger reads control fields.
        /// </summary>
        public Configurator()
        {
            //save settings if desired
            Properties.Settings.Default.Reload();

            // A missing configuration key or any read error leaves savesettings false; the
            // exception is swallowed on purpose.
            try
            {
                RegistryKey confKey = Program.getBFRegistryKey(Program.BF_CONF_REGKEY_NAME);
                if (confKey != null && confKey.GetValue("SaveSettings", "false").ToString().Trim().ToLower() == "true")
                {
                    savesettings = true;
                }
            }
            catch (Exception)
            {
                //no config regkey
                //ignore
            }

            // The splash runs as a modal dialog on its own thread, so it stays responsive while
            // this constructor blocks; it is later closed with sp.Invoke so the close runs on the
            // splash's own thread.
            sp = new Splash();
            Thread t = new Thread(new ThreadStart(DoSplash));
            t.Start();

            // Enumerating SQL Server instances can take long, so it runs on a background thread;
            // servernames stays null until the thread finishes.
            Thread serverEnum = new Thread(new ThreadStart(findDatabases));
            serverEnum.Start();

            //read the BF_REGKEY for "Root Directory"
            try
            {
                // regKey is later written to (text_subs, version value), so it must open here. A
                // missing key or a missing "Root Directory" value (null, so ToString throws) both
                // land in the catch below.
                regKey = Program.getRegistryKey();
                possiblyRestrictRegistryKey(regKey);
                Object ro = regKey.GetValue("Root Directory");
                installPath = ro.ToString();
            }
            catch (Exception)
            {
                //if we get here we didn't read the key properly
                System.Windows.Forms.MessageBox.Show(
                  "Failed to identify product installation directory." + Environment.NewLine +
                  "You must install the application before it can be configured.", "Installation Error", MessageBoxButtons.OK, MessageBoxIcon.Error
                );
                // On failure the splash is closed and the form closed, and the method returns
                // before InitializeComponent and before the logger exists.
                sp.Invoke(sp.CloseDelegate);
                this.Close();
                return;
            }

            // scExe is a full path into the system folder, so the service-control calls do not
            // depend on PATH.
            system32Directory = Environment.GetFolderPath(Environment.SpecialFolder.System);
            scExe = system32Directory + "\\sc.exe";

            //now that we've got the basics set up we can let Windows do the initialization
            InitializeComponent();

            SAMDBSettings.ghostDBField(true);

            railsroot = installPath + "\\rails";

            // Logs at Info level to railsroot\log under the name "configurator"; this path only
            // exists once installPath has been read.
            logger = new Logger(logLvls.Info, railsroot + "\\log", "configurator", this);

            //Set the right behavior for the DSS database, then initialized it
            SAMDBSettings.testMode = DBConnPage.DBMODES.DSS;

            //Set the right behavior for the WR database, then initialized it
            WebReportsSettings.testMode = DBConnPage.DBMODES.WR;

            sp.Invoke(sp.CloseDelegate);

            // In automated mode a separate thread drives the wizard with simulated key presses;
            // see automate.
            if (Properties.Settings.Default.Automate)
            {
                Thread continueThread = new Thread(new ThreadStart(automate));
                continueThread.Start();
            }
        }

        //Get a list of all the database servers e.g. "SQLEXPRESS", "BIGFIXSQLSERVER."
        //takes a long time, should only run in separate thread
        private void findDatabases()
        {
            // Each row becomes "Server\Instance", or just "Server" for a default instance with an
            // empty InstanceName. Example: ServerName "DB01" and InstanceName "SQLEXPRESS" give
            // "DB01\SQLEXPRESS".
            List<string> serverList = new List<string>();

            foreach (DataRow row in SqlDataSourceEnumerator.Instance.GetDataSources().Rows)
            {
                string instanceName = row["InstanceName"].ToString();
                string instanceSuffix = (instanceName.Length > 0) ? "\\" + instanceName : "";

                serverList.Add(row["ServerName"].ToString() + instanceSuffix);
            }

            serverList.Sort();

            // The list is fully built and sorted before this single reference assignment, so a
            // reader sees either null or the complete list.
            servernames = serverList;
        }

        //For miscellaneous automation
        private void automate()
        {
            // First phase: press Enter once a second, up to 30 times, until the wizard reaches
            // ProgressPage; each Enter advances a page using the saved settings.
            int tries = 0;
            while (wizard1.Page != ProgressPage && tries < 30)
            {
                Thread.Sleep(1000);
                tries++;
                SendKeys.SendWait("{ENTER}");
            }
            // If the progress page was never reached within the 30 tries, Escape is sent and
            // automation stops.
            if (wizard1.Page != ProgressPage)
            {
                SendKeys.SendWait("{ESC}");
                return;
            }

            //wait 10 seconds for the thread doing all the work from the mother page to start
            long i = 0;
            // Waits up to 10 seconds, in 100 ms steps, for ServiceProgressPage_show to set
            // startedWork.
            while (startedWork == false && i < 10000)
            {
                Thread.Sleep(100);
                i += 100;
            }

            //now wait for it to finish
            i = 0;
            // While both Next and Back are disabled the progress work is still running or has
            // stopped early. Enter is pressed once a second, for up to 1,800,000 ms (30 minutes),
            // to dismiss any message boxes it shows.
            while (!wizard1.NextEnabled && !wizard1.BackEnabled && i < 1800000) //30 minutes
            {
                //manufacturey enter presses from a Janky non-interactive automatic process...
                //bc microsoft is too lazy to offer any other way to automatically press the next button
                //i don't even want to imagine how many non-interactive processes will wait for a human event to complete before moving forwards....
                //if nextEnabled and backEnabled are both false at once the controller thread has likely hit an exception
                SendKeys.SendWait("{ENTER}");
                Thread.Sleep(1000);
                i += 1000;
            }

            //bling out
            SendKeys.SendWait("{ENTER}");
            // ServiceProgressPage_show enables Next only when every step and service check passed,
            // so a disabled Next means failure, and Escape closes the wizard.
            if (!wizard1.NextEnabled)
            {
                //failed to install, so quit
                SendKeys.SendWait("{ESC}");
                return;
            }
            //install succeeded, so close
            SendKeys.SendWait("{ENTER}");
        }

        //mmmmm, Windows Vista permissions
        //no amount of inheritance fun made these guys show up on all the events
        //even though everything else worked on the registry.  It mostly matters
        //so that should permissions errors ever happen, it's possible to supply
        //a helpful error dialog (instead of an unhelpful backtrace).

        //only done the first time
        //so that it can be re-run again and again w/o problems
        private void possiblyRestrictRegistryKey(RegistryKey regKey)
        {
            //make sure permissions are right
            Object o = regKey.GetValue("Database Config");
            // The absence of the "Database Config" value marks a first run, so the key's
            // permissions are restricted only once and later runs do not repeat it.
            if (o == null)
            {
                try
                {
                    Program.restrictRegistryKey(regKey);
                }
                catch (Exception err)
                {
                    // A failure here is only a warning; construction continues with the key as it
                    // is.
                    MessageBox.Show(Program.WARN_REGISTRY_PERMS + Environment.NewLine + err.Message, "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Runs on the splash thread and blocks it until the splash is closed through
        /// CloseDelegate.
        /// </summary>
        private void DoSplash()
        {
            // Display the form as a modal dialog box.
            sp.ShowDialog();
        }
        //=========================
        //UI EVENT HANDLERS
        //=========================

        //=========================
        //SERVICE SETTING METHODS
        //=========================
        private void UseHTTPS_CheckedChanged(object sender, System.EventArgs e)
        {
            // The certificate path, its Browse button and the HTTPS port are only usable while the
            // HTTPS radio button is selected.
            SSLCertBrowseBtn.Enabled = this.UseHTTPS.Checked;
            SSLCertPath.Enabled = this.UseHTTPS.Checked;
            HTTPSPort.Enabled = this.UseHTTPS.Checked;
        }

        private void UseHTTP_CheckedChanged(object sender, System.EventArgs e)
        {
            HTTPPort.Enabled = this.UseHTTP.Checked;
        }

        private void SSLCertButton_clicked(object sender, System.EventArgs e)
        {
            // The dialog's FileOk event (SSLCertFileBrowse_selection) copies the chosen file into
            // SSLCertPath; a cancelled dialog changes nothing.
            this.openFileDialog1.InitialDirectory = "c:\\";
            this.openFileDialog1.ShowDialog();
        }

        private void SSLCertFileBrowse_selection(object sender, System.EventArgs e)
        {
            SSLCertPath.Text = this.openFileDialog1.FileName;
        }

        /// <summary>
        /// Runs when leaving the credentials page forward. It first grants the account rights on
        /// the registry key and stays on the page if that fails. It then grants logon rights, where
        /// a failure only warns. Finally it logs on as the account to prove the password, and stays
        /// on the page if that fails.
        /// </summary>
        private void RunAsUser_CloseFromNext(object sender, Gui.Wizard.PageEventArgs e)
        {
            if (!grantRegKey())
            {
                e.Page = RunAsUser;
                return;
            }

            // A non-zero value is the Windows error code, shown to the user; the wizard still
            // moves on.
            long ret = Util.grantRights(NTUsername.Text, NTDomain.Text);
            if (0 != ret)
            {
                System.Windows.Forms.MessageBox.Show("Failed to grant Log On As Batch User and Log On As Service rights.  Please grant these rights in the Windows Local Security Settings before continuing.  The Windows error code was " + ret);
            }


            string err;

            if (!Util.beginImpersonation(NTUsername.Text, NTDomain.Text, NTPassword.Text, out impersonationToken, out impersonationContext, out err))
            {
                System.Windows.Forms.MessageBox.Show("Authentication failed with supplied credentials." +
                                                      Environment.NewLine + "The error was:" + Environment.NewLine + err);
                System.Windows.Forms.MessageBox.Show("Authentication failed with supplied credentials.");
                e.Page = RunAsUser;
                return;
            }

            //if the windows credentials are not the same as from this user,
            //stop imitating the new user.
            //necessary so files created don't
            //end up with permissions the orig user can't access
            if (NTDomain.Text == winDomain && NTUsername.Text == winUser)
            {
                Util.endImpersonation(ref impersonationToken,
                                      ref impersonationContext);
                return;
            }

            // Impersonation stays active through the following pages and is ended on the progress
            // page or when the user steps back to this page.
            useImpersonation = true;
        }

        /// <summary>
        /// Stepping back to the credentials page undoes the earlier logon, so new credentials start
        /// from the process's own identity.
        /// </summary>
        private void RunAsUser_ShowFromBack(object sender, System.EventArgs e)
        {
            if (useImpersonation)
            {
                Util.endImpersonation(ref impersonationToken, ref impersonationContext);

                useImpersonation = false;
            }
        }

        private void RunAsUser_ShowFromNext(object sender, System.EventArgs e)
        {
            //better leave it run-once, otherwise 
            //possible a user demands a pointless repopulation of their fields
            if (!setDefaultUser)
            {
                if (Properties.Settings.Default.NTDomain.Length <= 0)
                {
                    this.NTDomain.Text = this.winDomain;
                }
                if (Properties.Settings.Default.NTUsername.Length <= 0)
                {
                    this.NTUsername.Text = this.winUser;
                }
                setDefaultUser = true;
            }
        }

        /// <summary>
        /// Chooses the next page: the WebReportsSettings page when the box is checked, otherwise
        /// SAMDBSettings directly.
        /// </summary>
        private void HasWebReports_CloseFromNext(object sender, Gui.Wizard.PageEventArgs e)
        {
            if (this.UseWebReports.Checked)
            {
                e.Page = WebReportsSettings;
                return;
            }
            e.Page = SAMDBSettings;
        }


        /// <summary>
        /// Mirrors the forward skip: Back from SAMDBSettings returns to the WebReportsSettings page
        /// only when it was used, else to HasWebReports.
        /// </summary>
        private void SAMDBSettings_CloseFromBack(object sender, Gui.Wizard.PageEventArgs e)
        {
            if (this.UseWebReports.Checked)
            {
                e.Page = WebReportsSettings;
                return;
            }
            e.Page = HasWebReports;
        }

        private void SAMDBSettings_ShowFromBack(object sender, System.EventArgs e)
        {
            SAMDBSettings.ListenShowFromBack();
        }

        private void SAMDBSettings_ShowFromNext(object sender, System.EventArgs e)
        {
            // lazyInitComplete is read before ListenShowFromNext runs, so the saved DBHost is
            // applied only on the page's first initialization. It is added to the combo box when
            // the enumeration did not list it, so it can still be selected.
            bool lazyInitStatus = SAMDBSettings.lazyInitComplete;
            SAMDBSettings.ListenShowFromNext();
            string serv = Properties.Settings.Default.DBHost;
            if (!lazyInitStatus && serv.Length > 0)
            {
                //if the setting from the previous run is still a valid option
                if (!SAMDBSettings.ServerComboBox.Items.Contains(serv))
                {
                    SAMDBSettings.ServerComboBox.Items.Add(serv);
                }
                SAMDBSettings.ServerComboBox.SelectedItem = serv;
            }
        }

        private void WebReportsSettings_ShowFromBack(object sender, System.EventArgs e)
        {
            WebReportsSettings.ListenShowFromBack();
        }

        private void WebReportsSettings_ShowFromNext(object sender, System.EventArgs e)
        {
            // Same first-show logic as SAMDBSettings_ShowFromNext, using the saved WRDBHost value.
            bool lazyInitStatus = WebReportsSettings.lazyInitComplete;
            WebReportsSettings.ListenShowFromNext();
            string serv = Properties.Settings.Default.WRDBHost;
            if (!lazyInitStatus && serv.Length > 0)
            {
                //if the setting from the previous run is still a valid option
                if (!WebReportsSettings.ServerComboBox.Items.Contains(serv))
                {
                    WebReportsSettings.ServerComboBox.Items.Add(serv);
                }
                WebReportsSettings.ServerComboBox.SelectedItem = serv;
            }
        }
        private void infoPage2_show(object sender, System.EventArgs e)
        {
            // On the success page Back is turned off, since the services and database are already
            // created.
            wizard1.BackEnabled = false;
        }

        private void Configurator_Load(object sender, EventArgs e)
        {
            Activate();
        }

        /**
         * Things we only have to do once.
         */
        private void Configurator_Shown(object sender, EventArgs e)
        {
            // The settings file is the per-user roaming-and-local config. If it exists the user is
            // told settings are loaded from it; otherwise its path is shown only when savesettings
            // is set.
            Configuration configurator = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
            if (File.Exists(configurator.FilePath))
            {
                System.Windows.Forms.MessageBox.Show("Loading settings from: " + configurator.FilePath);
            }
            else if (savesettings)
            {
                System.Windows.Forms.MessageBox.Show("Settings will be saved to: " + configurator.FilePath);
            }

            Util.warnIfUnsupportedOS();
        }

        //=========================
        //SERVICES FUNCTIONS
        //=========================

        //runs cmd with Util.execCmd() and logs everything appropriately
        private int runCmd(string comment, string cmd, string args)
        {
            return runCmd(comment, cmd, args, true);
        }

        private int runCmdNoRedir(string comment, string cmd, string args)
        {
            return runCmd(comment, cmd, args, false);
        }

        /// <summary>
        /// Runs an external command with railsroot as working directory and returns its exit code.
        /// With redir, stdout and stderr are captured and logged between banner lines; without it
        /// only the command line is logged. A null comment writes nothing to the progress box. Any
        /// exception is logged and -1 returned, and then the progress line gets no done or failed.
        /// </summary>
        private int runCmd(string comment, string cmd, string args, bool redir)
        {
            string stdOut = "";
            string stdErr = "";

            if (comment != null)
                ServicesProgress.AppendText(comment + "...");

            logger.log(logLvls.Info, cmd + " " + args);

            int ret;
            try
            {
                if (redir)
                {
                    ret = Util.execCmd(cmd, args, out stdOut, out stdErr, railsroot);

                    logger.log(logLvls.Info, "************************  " + comment + "  ************************");
                    logger.log(logLvls.Info, "Return code: " + ret.ToString());
                    logger.log(logLvls.Info, stdOut + Environment.NewLine);
                    logger.log(logLvls.Info, stdErr);
                    logger.log(logLvls.Info, "********************************************************************" + Environment.NewLine + Environment.NewLine);
                }
                else
                {
                    ret = Util.execCmdNoRedir(cmd, args, railsroot);
                }
                if (comment != null)
                {
                    if (ret == 0)
                        ServicesProgress.AppendText("done" + Environment.NewLine);
                    else
                        ServicesProgress.AppendText("failed!" + Environment.NewLine);
                }
            }
            catch (Exception e)
            {
                logger.log(logLvls.Error, "Tried to run a command, but failed." + Environment.NewLine + e.ToString());
                return -1;
            }

            return ret;
        }

        private bool portAvailable(int port)
        {
            Socket test = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            bool serverRunnin = false;
            try
            {
                test.Connect("127.0.0.1", port);
                serverRunnin = test.Connected;
                test.Disconnect(true);
            }
            catch (SocketException)
            {
                serverRunnin = test.Connected;
            }
            catch (Exception e)
            {
                // Any other error is reported to the user, and the result then follows whatever
                // serverRunnin held when it occurred.
                stageFailure(e.Message);
                return !serverRunnin;
            }
            finally
            {
                test.Close();
            }
            return !serverRunnin;
        }

        private bool validateCert(string path)
        {
            return true;
        }

        private bool validateWRDB(SqlConnection conn, string dbname)
        {
            return true;
        }

        /// <summary>
        /// Polls sc.exe for the service every min(maxWait, 1000) ms, adding a dot per poll.
        /// Example: maxWait 30000 gives up to 30 one-second polls. It prints "done" only if it
        /// waited at least once, and "giving up!" if the service still exists; neither case stops
        /// the caller.
        /// </summary>
        private void waitForServiceDeletion(string procname, int maxWait)
        {
            bool exist = Util.doesServiceExist(scExe, railsroot, procname);
            int sleepPer = Math.Min(maxWait, 1000);
            int acc = 0;
            if (exist)
            {
                ServicesProgress.AppendText("Waiting for " + procname + " to be deleted:");
            }
            while (exist && acc < maxWait)
            {
                Thread.Sleep(sleepPer);
                acc += sleepPer;
                ServicesProgress.AppendText(".");
                exist = Util.doesServiceExist(scExe, railsroot, procname);
            }
            if (exist)
            {
                ServicesProgress.AppendText("giving up!" + Environment.NewLine);
                //failure modes continue on, result in annoying popup later
            }
            else if (acc > 0)
            {
              ServicesProgress.AppendText("done" + Environment.NewLine);
            }

            return;
        }

        /// <summary>
        /// Writes the message to the error log and shows it in a modal box titled "Installation
        /// Error".
        /// </summary>
        private void stageFailure(String message)
        {
            logger.log(logLvls.Error, message);
            System.Windows.Forms.MessageBox.Show(message, "Installation Error");
        }

        //quotes a name for use as a SQL Server identifier
        private static string quoteName(string name)
        {
            // Wraps a SQL Server identifier in brackets and doubles any closing bracket inside it.
            // Example: "a]b" becomes "[a]]b]"; null becomes "[]".
            return "[" + (name ?? "").Replace("]", "]]") + "]";
        }

        //quotes a value as a single command line argument
        internal static string quoteArg(string arg)
        {
            // Quotes one argument under the Windows command-line rules. Backslashes stay literal
            // unless followed by a quote, a quote inside the text gets 2n+1 backslashes before it,
            // and trailing backslashes are doubled before the closing quote. Example: C:\dir\
            // becomes "C:\dir\\"; a\"b becomes "a\\\"b".
            StringBuilder sb = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in arg ?? "")
            {
                if (c == '\\')
                {
                    slashes++;
                    continue;
                }
                // Pending backslashes are written only once the next non-backslash character is
                // known, because their count depends on whether it is a quote.
                sb.Append('\\', c == '"' ? slashes * 2 + 1 : slashes);
                slashes = 0;
                sb.Append(c);
            }
            sb.Append('\\', slashes * 2);
            return sb.Append('"').ToString();
        }

        /// <summary>
        /// Does the whole install when the progress page opens, in this order: database, registry
        /// substitutions, Ruby scripts, scheduled task, certificate, backend services, Apache, then
        /// the connection checks. Most failures show a message and return with Next and Back still
        /// disabled.
        /// </summary>
        private void ServiceProgressPage_show(object sender, System.EventArgs e)
        {
            //Afterwards: Set up the database

            string databaseLocal = SAMDBSettings.database;

            // This connection uses the SAMDBSettings server and credentials and starts on the
            // server's default database; the new database is only selected after it has been
            // created.
            sqlConn = Util.openSqlConnection(SAMDBSettings.server, SAMDBSettings.sspi, SAMDBSettings.username, SAMDBSettings.password);
            wizard1.NextEnabled = false;
            wizard1.BackEnabled = false;
            startedWork = true;

            //service locations
            string APACHE_PATH = installPath + "\\rails\\apache\\bin\\httpd.exe";
            string RUBY_PATH = installPath + "\\ruby\\bin\\ruby.exe";
            string MONGREL_RAILS_PATH = "\"" + installPath + "\\ruby\\bin\\mongrel_rails\"";
            string RAILS_RUNNER = "\"" + installPath + "\\rails\\script\\runner\"";
            string TEXTSUB_SCRIPT = "\"" + installPath + "\\rails\\lib\\text_sub.rb\"";
            string POSTSETUP_SCRIPT = "\"" + installPath + "\\rails\\lib\\post_install.rb\"";

            // When the target database already exists, Util.getDBBehavior decides between
            // replacing it and stopping.
            if (Util.dbExists(sqlConn, databaseLocal)) //database of desired name already exists
            {
                logger.log(logLvls.Info, "Encountered existing database " + databaseLocal);

                switch (Util.getDBBehavior())
                {
                    case Program.DBEXISTS.REPLACE:
                        // Before the drop, backend services numbered 0 through 8 are stopped and
                        // deleted with sc.exe, and every error is ignored, so a name that does not
                        // exist is harmless.
                        for (int i = 0; i < 9; i++)
                        {
                            try
                            {
                                string sn = "ElteVia DSS Backend " + i.ToString();
                                Util.execCmd(system32Directory + "\\sc.exe", "stop \"" + sn + "\"");
                                Util.execCmd(system32Directory + "\\sc.exe", "delete \"" + sn + "\"");
                            }
                            catch { }
                        }


                        logger.log(logLvls.Info, "Dropping existing database " + databaseLocal);
                        // SINGLE_USER WITH NO_WAIT puts the database into single-user mode at once
                        // or fails, instead of waiting for other sessions; the DROP that follows
                        // cannot succeed while other sessions use the database.
                        Util.runSQL("ALTER DATABASE " + quoteName(databaseLocal) + " SET SINGLE_USER WITH NO_WAIT", sqlConn);
                        Util.runSQL("DROP DATABASE " + quoteName(databaseLocal), sqlConn);
                        break;
                    case Program.DBEXISTS.STOP:
                    default:
                        System.Windows.Forms.MessageBox.Show("Database " + databaseLocal + " already eists!", "Installation Error");
                        // Only this branch re-enables Back, so the user can go back and choose
                        // another database name.
                        wizard1.BackEnabled = true;
                        return;

                }
            }

            // freshDB turns true right after CREATE DATABASE succeeds; later failure messages then
            // ask the user to delete that database before retrying.
            bool freshDB = false;


            string freshDBerr;
            string grantUserMsg;
            string createUserErrMsg;

            try
            {
                freshDBerr = "Creating database " + databaseLocal;
                logger.log(logLvls.Info, freshDBerr);
                ServicesProgress.AppendText(freshDBerr + "...");
                Util.runSQL("create database " + quoteName(databaseLocal), sqlConn);
                ServicesProgress.AppendText("done" + Environment.NewLine);

                freshDB = true;
            }
            catch (Exception se)
            {

                ServicesProgress.AppendText("failed" + Environment.NewLine);
                freshDBerr = "An error occured creating the " + databaseLocal + " database "
                                + databaseLocal + ".  Please ensure you have the correct permissions. The error was:" + Environment.NewLine + se.Message;
                logger.log(logLvls.Error, freshDBerr);
                System.Windows.Forms.MessageBox.Show(freshDBerr, "Installation Error");

                return;
            }

            try
            {
                ServicesProgress.AppendText("Setting database to use simple recovery model...");
                // Sets the new database to the SIMPLE recovery model; a failure here stops the
                // install with the database already created.
                Util.runSQL("ALTER DATABASE " + quoteName(databaseLocal) + " SET RECOVERY SIMPLE", sqlConn);
                ServicesProgress.AppendText("done" + Environment.NewLine);

            }
            catch (Exception se)
            {
                ServicesProgress.AppendText("failed" + Environment.NewLine);
                string freshDblogErr = "An error occured configuring logging of the " + databaseLocal + " database "
                                                 + databaseLocal + ".  Please ensure you have the correct permissions. The error was:" + Environment.NewLine + se.Message;
                logger.log(logLvls.Error, freshDblogErr);
                System.Windows.Forms.MessageBox.Show(freshDblogErr, "Installation Error");
                return;
            }

            // Only with SQL authentication is VIEW SERVER STATE granted; inside this block sspi is
            // false, so every ternary below picks SAMDBSettings.username.
            if (!SAMDBSettings.sspi)
            {
                try
                {
                    grantUserMsg = "Granting SQL permissions to user " + (SAMDBSettings.sspi ? NTDomain.Text + "\\" + NTUsername.Text : SAMDBSettings.username);
                    ServicesProgress.AppendText(grantUserMsg + "...");

                    Util.runSQL("GRANT VIEW SERVER STATE TO " + quoteName(SAMDBSettings.sspi?(NTDomain.Text + "\\" + NTUsername.Text):SAMDBSettings.username), sqlConn);

                    ServicesProgress.AppendText("done" + Environment.NewLine);

                }
                catch (Exception se)
                {
                    ServicesProgress.AppendText("failed" + Environment.NewLine);
                    createUserErrMsg = "An error occured granting user " + (SAMDBSettings.sspi ? NTDomain.Text + "\\" + NTUsername.Text : SAMDBSettings.username) + " the permission 'VIEW SERVER STATE'.  The error was: " + Environment.NewLine + se.Message;

                    if (freshDB)
                    {
                        createUserErrMsg = createUserErrMsg + Environment.NewLine +
                                  "After you have corrected the problem, please delete the database " + databaseLocal + " before trying again.";
                    }

                    logger.log(logLvls.Error, createUserErrMsg);
                    System.Windows.Forms.MessageBox.Show(createUserErrMsg, "Installation Error");
                    return;
                }
            }

            try
            {
                // The connection switches to the new database first, so the scripts and the
                // version insert create their objects there.
                sqlConn.ChangeDatabase(databaseLocal);

                // Placeholder-to-value pairs handed to Util.runSQLFile with each script;
                // "<base64>" carries the bytes of bin\LicenseCubeRollup.DLL encoded as Base64
                // text.
                Hashtable map = new Hashtable();
                map.Add("<database_name>", SAMDBSettings.database);
                map.Add("license_mgmt", SAMDBSettings.database);
                map.Add("<install_path>", this.installPath);
                map.Add("<rails_root>", this.railsroot);
                map.Add("<base64>", Convert.ToBase64String(File.ReadAllBytes(this.railsroot + "\\bin\\LicenseCubeRollup.DLL")));

                ServicesProgress.AppendText("Initializing " + databaseLocal + " DB...");
                // initdb.sql runs before install.sql, and both run before the version_history row
                // is written, since the schema comes from these scripts.
                Util.runSQLFile(railsroot + "\\db\\initdb.sql", map, sqlConn);

                ServicesProgress.AppendText("done" + Environment.NewLine);

                ServicesProgress.AppendText("Installing Schema...");
                Util.runSQLFile(railsroot + "\\db\\install.sql", map, sqlConn);
                ServicesProgress.AppendText("done" + Environment.NewLine);

                ServicesProgress.AppendText("Registering schema version...");
                // Records a 'DSS' row with the configurator's own version from
                // Program.getMyVersion.
                Util.runSQL("INSERT INTO version_history (name, version) VALUES ('DSS', " +
                  "'" + Program.getMyVersion() + "')", sqlConn);
                ServicesProgress.AppendText("done" + Environment.NewLine);
            }
            catch (Exception se)
            {
                ServicesProgress.AppendText("failed" + Environment.NewLine);
                createUserErrMsg = "An error occured creating the database schema.  The error was:" + Environment.NewLine + se.Message;

                if (freshDB)
                {
                    createUserErrMsg = createUserErrMsg + Environment.NewLine +
                          "After you have corrected the problem, please delete the database " + databaseLocal + " before trying again.";
                }

                logger.log(logLvls.Error, createUserErrMsg);
                System.Windows.Forms.MessageBox.Show(createUserErrMsg, "Installation Error");
                return;
            }

            ServicesProgress.AppendText("*** Finished Database Config ***" + Environment.NewLine);

            // writeSubs runs first, so the registry values are in place before the Ruby setup
            // scripts run; it throws if text_subs cannot be opened or created.
            writeSubs();

            // These steps report done or failed in the progress box, and the method goes on in
            // either case. The catalog import runs without output redirection.
            runCmd("Writing config files", RUBY_PATH, TEXTSUB_SCRIPT);
            runCmd("Configuring Rails", RUBY_PATH, POSTSETUP_SCRIPT);
            runCmdNoRedir("Installing Catalog", RUBY_PATH, RAILS_RUNNER +
                    " \"" + installPath + "\\rails\\lib\\catalog\\import.rb\"");

            //get rid of windows auth
            if (useImpersonation)
            {
                // Impersonation ends here, so the registry write, schtasks and sc.exe calls below
                // run as the process's own account.
                Util.endImpersonation(ref impersonationToken,
                                         ref impersonationContext);
            }
            logger.log(logLvls.Info, "Recording version in registry");

            ServicesProgress.AppendText("Recording version in registry" + Environment.NewLine);

            string v = "";

            // v becomes the first line of rails\version.txt, "1.0" when the file is absent, or
            // "0.0" after a read error.
            getVersionTxt(out v);
            regKey.SetValue(Program.VERSION_KEY, v);

            //setup schtasks
            string schAuth = " /ru " + quoteArg(NTDomain.Text + "\\" + NTUsername.Text) + " /rp " + quoteArg(NTPassword.Text) + " ";

            // Any earlier task of the same name is force-deleted first, so /create below can run
            // again on a rerun; the null comment keeps this step out of the progress box.
            runCmd(null, system32Directory + "\\schtasks.exe", @"/delete /tn ""ElteVia DSS Cron"" /f");

            string rl = "";
            // Major version 6 and above (Vista onward) gets /rl HIGHEST; older schtasks versions
            // are passed no run-level switch.
            if (Environment.OSVersion.Version.Major > 5)
            {
                rl = " /rl HIGHEST";
            }


            String scTask = Util.buildCronScriptRunner(RUBY_PATH, railsroot, "lib\\cron_dynamic.rb");
            // Runs the cron_dynamic.rb runner every 5 minutes under the chosen account, whose name
            // and password are quoted with quoteArg.
            runCmd("Creating database import scheduled task", (system32Directory + "\\schtasks.exe"), "/create /tn \"ElteVia DSS Cron\"" + rl +
                                    " /tr " + scTask + " /sc MINUTE /mo 5" + schAuth);


            // The chosen certificate is copied over rails\apache\conf\cert.pem, replacing any
            // earlier copy.
            if (UseHTTPS.Checked)
            {
                try
                {
                    ServicesProgress.AppendText("Installing SSL certificate...");
                    File.Copy(
                        SSLCertPath.Text,
                        railsroot + "\\apache\\conf\\cert.pem",
                        true
                    );
                    ServicesProgress.AppendText("done" + Environment.NewLine);
                }
                catch (Exception fe)
                {
                    ServicesProgress.AppendText("failed" + Environment.NewLine);

                    createUserErrMsg = "An error occured copying the SSL certificate.  The error was:" + Environment.NewLine + fe.Message;
                    if (freshDB)
                    {
                        createUserErrMsg = createUserErrMsg + Environment.NewLine +
                            "After you have corrected the problem, please delete the database " + databaseLocal + " before trying again.";
                    }
                    logger.log(logLvls.Error, createUserErrMsg);
                    System.Windows.Forms.MessageBox.Show(createUserErrMsg, "Installation Error");
                    return;
                }
            }

            //Afterwards: Create the services


            //Create the backend services
            string ipv4 = "127.0.0.1";

            // Shared across the port probes below; each probe overwrites it before it is read.
            bool serverRunnin = false;
            // For each backend i, any existing service of that name is stopped, deleted and waited
            // on, and its port 6671 - i is probed. The service is then installed, set to start
            // automatically, given the run-as login, and started. Example: three backends use
            // ports 6671, 6670 and 6669.
            for (int i = 0; i < Program.NUM_MONGREL_THREADS; i++)
            {
                string serviceName = "ElteVia DSS Backend " + i;
                if (Util.doesServiceExist(scExe, railsroot, serviceName))
                {
                    runCmd("Stopping existing " + serviceName, scExe, "stop \"" + serviceName + "\"");
                    runCmd("Uninstalling existing " + serviceName, scExe, "delete \"" + serviceName + "\"");
                    waitForServiceDeletion(serviceName, SERVICE_DELETION_MAX_WAIT);
                }

                /*
                 *  Jump to 6671 and work down for these services, to minimize collision chance
                 *  Reason being that the FEM might compete for port 3000
                 */
                String backendPort = (6671-i).ToString();

                //Test if the backend is using the port we intended
                Socket test = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    test.Connect(ipv4, 6671-i); //ipv4 hardcode
                    serverRunnin = test.Connected;
                    test.Disconnect(true);
                }
                catch (SocketException)
                {
                    serverRunnin = test.Connected;
                }
                catch (Exception ex)
                {
                    stageFailure(ex.Message);

                    return;
                }
                finally
                {
                    test.Close();
                }
                // A port still in use after the old service was removed means another process
                // holds it, so the install stops here.
                if (serverRunnin)
                {
                    stageFailure("Unable to free up port " + backendPort + " for " + serviceName + "." + Environment.NewLine + MSG_PORT_OCCUPIED);
                    return;
                }

                runCmd("Installing " + serviceName, RUBY_PATH,
                  MONGREL_RAILS_PATH + " service::install -c \"" + installPath +
                  "\\rails\" -l \"" + installPath + "\\rails\\log\\mongrel.log\" -a " + ipv4 + " -p " + backendPort +
                  " -P log\\mongrel_" + i.ToString() + ".pid -N \"" + serviceName + "\" -D \"" + serviceName + "\" -e production");
                runCmd("Setting automatic startup for " + serviceName, scExe, "config \"" + serviceName + "\" start= auto");
                runCmd("Setting login for " + serviceName, scExe,
                  "config \"" + serviceName + "\" obj= " + quoteArg(NTDomain.Text + "\\" +
                  NTUsername.Text) + " password= " + quoteArg(NTPassword.Text));
                runCmd("Starting " + serviceName, scExe, "start \"ElteVia DSS Backend " + i.ToString() + "\"");
            }

            // Takes the HTTP port when UseHTTP is selected, otherwise the HTTPS port;
            // SrvSettings_CloseFromNext already checked that the selected field parses as a
            // number.
            int apachePort = UseHTTP.Checked ? int.Parse(HTTPPort.Text) : int.Parse(HTTPSPort.Text);

            //Create the Apache service

            if (Util.doesServiceExist(scExe, railsroot, APACHE_SVC))
            {
                runCmd("Stopping existing " + APACHE_SVC, scExe, "stop \"" + APACHE_SVC + "\"");
                runCmd("Uninstalling existing " + APACHE_SVC, scExe, "delete \"" + APACHE_SVC + "\"");
                waitForServiceDeletion(APACHE_SVC, SERVICE_DELETION_MAX_WAIT);
            }

            /*
            * Asserts that webUI is port is free.  For apache, it would fail later but murkily
            */
            serverRunnin = false;
            Socket apacheTest = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                apacheTest.Connect(ipv4, apachePort);
                serverRunnin = apacheTest.Connected;
                apacheTest.Disconnect(true);
            }
            catch (SocketException)
            {
                serverRunnin = apacheTest.Connected;
            }
            catch (Exception ex)
            {
                apacheTest.Close();
                stageFailure(ex.Message);
                return;
            }
            // An occupied web port stops the install here, with a clear message, instead of
            // letting the Apache start fail later.
            if (serverRunnin)
            {
                apacheTest.Close();
                stageFailure("Unable to free up port " + apachePort + " for Apache." + Environment.NewLine + MSG_PORT_OCCUPIED);
                return;
            }

            // httpd itself registers and starts the service under APACHE_SVC; sc.exe only sets the
            // run-as login in between.
            runCmdNoRedir("Installing Apache service", APACHE_PATH, "-k install -n \"" + APACHE_SVC + "\"");
            runCmd("Setting login for " + APACHE_SVC, scExe,
              "config \"" + APACHE_SVC + "\" obj= " + quoteArg(NTDomain.Text + "\\" +
              NTUsername.Text) + " password= " + quoteArg(NTPassword.Text));

            //Start Apache
            runCmdNoRedir("Starting Apache service", APACHE_PATH, "-k start -n \"" + APACHE_SVC + "\"");

            ServicesProgress.AppendText("*** Finished Services Config ***" + Environment.NewLine);


            //Validate connections to backend services

            logger.log(logLvls.Debug, "Verifying backend services can be contacted" + Environment.NewLine);
            ServicesProgress.AppendText("Verifying backend services can be contacted" + Environment.NewLine);

            // Failure details collected below: portApache holds the web port, portBEs and failBEs
            // hold comma-separated backend ports and indices, and failErrs holds every exception
            // message in order.
            string failBEs = "";
            string portBEs = "";
            string portApache = "";
            List<String> failErrs = new List<String>();

            //check to make sure apache is up and running properly
            try
            {
                logger.log(logLvls.Debug, "Connecting to Apache");
                ServicesProgress.AppendText("Connecting to Apache...");
                apacheTest.Connect(ipv4, apachePort);
                serverRunnin = apacheTest.Connected;
                apacheTest.Disconnect(true);
                ServicesProgress.AppendText("done" + Environment.NewLine);
            }
            catch (Exception ex)
            {
                ServicesProgress.AppendText("failed!" + Environment.NewLine);
                portApache = apachePort.ToString();
                failErrs.Add(ex.Message);
            }
            finally
            {
                apacheTest.Close();
            }

            //check to make sure the backend services are up and running properly
            for (int i = 0; i < Program.NUM_MONGREL_THREADS; i++)
            {
                string name = "ElteVia DSS Backend " + i;
                String backendPort = (6671-i).ToString();

                Socket backendTest = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    logger.log(logLvls.Debug, "Connecting to " + name);
                    ServicesProgress.AppendText("Connecting to " + name + "...");
                    backendTest.Connect(ipv4, 6671-i);
                    serverRunnin = backendTest.Connected;
                    backendTest.Disconnect(true);
                    ServicesProgress.AppendText("done" + Environment.NewLine);
                }
                catch (Exception ex)
                {
                    ServicesProgress.AppendText("failed!" + Environment.NewLine);

                    if (portBEs.Length > 0) { portBEs += ", "; }
                    portBEs += backendPort;

                    if (failBEs.Length > 0) { failBEs += ", "; }
                    failBEs += i;

                    failErrs.Add(ex.Message);
                }
                finally
                {
                    backendTest.Close();
                }
            }
            ServicesProgress.AppendText("*** Finished Verifying Services***" + Environment.NewLine);


            //init errmsg
            if ((failErrs.Count > 0) || (portApache.Length > 0) || (failBEs.Length > 0))
            {
                string message = MSG_FIX_SERVICES + Environment.NewLine;
                if (portApache.Length > 0)
                {
                    message += "Unable to connect to port " + portApache + " for Apache." + Environment.NewLine;
                }
                if (failBEs.Length > 0)
                {
                    message += "Unable to connect to ports " + portBEs + " for backends services "
                             + failBEs + "." + Environment.NewLine;
                }
                message += "The error was:" + Environment.NewLine;
                foreach (string em in failErrs)
                {
                    message += em + Environment.NewLine;
                }

                stageFailure(message);
                logger.log(logLvls.Warn, message);
            }
            else
            {
                //let the user move forward since everything came out okay
                wizard1.NextEnabled = true;
                // Back stays off after success, since going back would rerun the progress page
                // over services that now exist.
                wizard1.BackEnabled = false; //after this it would just break the back button
                ServicesProgress.AppendText("Installation Complete" + Environment.NewLine);
                logger.log(logLvls.Info, "Installation Complete");

                System.Windows.Forms.MessageBox.Show(INSTALL_SUCCESS + Program.getMyVersion(),
                                      "Installation Complete",
                                      MessageBoxButtons.OK, MessageBoxIcon.Information);

                return;
            }
        }

        /// <summary>
        /// Puts the first line of rails\version.txt in version and returns 0. A missing file gives
        /// "1.0" and 0; a read error shows a message and gives "0.0" and 1.
        /// </summary>
        private int getVersionTxt(out string version)
        {
            string path = installPath + "\\rails\\version.txt";
            if (File.Exists(path))
            {
                try
                {
                    using (StreamReader versionFile = new StreamReader(path))
                        version = versionFile.ReadLine();
                }
                catch (Exception)
                {
                    logger.log(logLvls.Error, "Error reading version from file " + path);
                    ServicesProgress.AppendText("Error reading version from file " + path);
                    MessageBox.Show("Could not determine the version product version" +
                                    " from the file " + path + ".  Ensure you have permission " +
                                    "to read the file and that it contains valid version data.",
                                    "Unknown Version", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    version = "0.0";
                    return 1;
                }
            }
            else
            {
                version = "1.0"; //assume version 1.0
            }
            return 0;
        }

        //Writes the properties needed by RAILS to the registry at Software\KEY\text_subs
        private void writeSubs()
        {
            logger.log(logLvls.Info, "Opening text_subs");
            RegistryKey subs = regKey.OpenSubKey("text_subs", true);

            if (subs == null)
            {
                try
                {
                    logger.log(logLvls.Info, "Couldn't open text_subs.  Creating...");
                    subs = regKey.CreateSubKey("text_subs");
                }
                catch (Exception errDbg)
                {
                    logger.log(logLvls.Error, errDbg.ToString());
                }
                // If text_subs can neither be opened nor created, the exception escapes to
                // ServiceProgressPage_show.
                if (subs == null)
                {
                    throw new Exception();
                }
            }

            //we can assume that regKey is open for writing (done at the beginning)
            //subs only won't be null if this is an upgrade of some sort
            subs.SetValue("UseNTAuth", (SAMDBSettings.sspi ? "true" : "false"));
            subs.SetValue("DBUsername", (SAMDBSettings.sspi ? "" : SAMDBSettings.username));
            subs.SetValue("DBPassword", (SAMDBSettings.sspi ? "" : SAMDBSettings.password));
            subs.SetValue("DBName", SAMDBSettings.database);
            subs.SetValue("DBHost", SAMDBSettings.server);

            if (UseWebReports.Checked)
            {
                subs.SetValue("WRUseNTAuth", (WebReportsSettings.sspi ? "true" : "false"));
                subs.SetValue("WRDBUsername", (WebReportsSettings.sspi ? "" : WebReportsSettings.username));
                subs.SetValue("WRDBPassword", (WebReportsSettings.sspi ? "" : WebReportsSettings.password));
                subs.SetValue("WRDBName", WebReportsSettings.database);
                subs.SetValue("WRDBHost", WebReportsSettings.server);
            }
            else
            {
                // With no WebReportsSettings in use, any WR values left from an earlier run are
                // removed; passing false makes a missing value not an error.
                subs.DeleteValue("WRUseNTAuth", false);
                subs.DeleteValue("WRDBUsername", false);
                subs.DeleteValue("WRDBPassword", false);
                subs.DeleteValue("WRDBName", false);
                subs.DeleteValue("WRDBHost", false);
            }

            subs.SetValue("UseSSL", (UseHTTPS.Checked ? "true" : "false"));
            subs.SetValue("HTTPPort", HTTPPort.Text);
            subs.SetValue("HTTPSPort", HTTPSPort.Text);
            subs.SetValue("InstallDir", installPath);
            //railsroot is not written subs because it is redundant

            subs.Close();
        }


        /// <summary>
        /// Validates the ServiceSettings page. The selected ports must be numeric. With
        /// StopIfPortUsed set, nothing may already listen on them locally. With HTTPS, the
        /// certificate file must exist and pass validateCert. Each failure keeps the user on the
        /// page.
        /// </summary>
        private void SrvSettings_CloseFromNext(object sender, Gui.Wizard.PageEventArgs e)
        {
            int port;
            if (UseHTTP.Checked)
            {
                if (!int.TryParse(HTTPPort.Text, out port))
                {
                    System.Windows.Forms.MessageBox.Show("Port " + HTTPPort.Text + " is not a number!");
                    e.Page = ServiceSettings;
                    return;
                }
                if (Properties.Settings.Default.StopIfPortUsed && !portAvailable(port))
                {
                    System.Windows.Forms.MessageBox.Show("Port " + HTTPPort.Text + " is in use!");
                    e.Page = ServiceSettings;
                    return;
                }
            }
            if (UseHTTPS.Checked)
            {
                if (!File.Exists(SSLCertPath.Text))
                {
                    System.Windows.Forms.MessageBox.Show("File \"" + SSLCertPath.Text + "\" does not exist.");
                    e.Page = ServiceSettings;
                    return;
                }
                if (!int.TryParse(HTTPSPort.Text, out port))
                {
                    System.Windows.Forms.MessageBox.Show("Port " + HTTPSPort.Text + " is not a number!");
                    e.Page = ServiceSettings;
                    return;
                }
                if (Properties.Settings.Default.StopIfPortUsed && !portAvailable(port))
                {
                    System.Windows.Forms.MessageBox.Show("Port " + HTTPSPort.Text + " is in use!");
                    e.Page = ServiceSettings;
                    return;
                }
                if (!validateCert(SSLCertPath.Text))
                {
                    System.Windows.Forms.MessageBox.Show("The certificate specified is invalid!");
                    e.Page = ServiceSettings;
                    return;
                }
            }
        }
        private void WebReportsSettings_CloseFromNext(object sender, Gui.Wizard.PageEventArgs e)
        {
            // The host is saved into settings before the test, so it is kept even if the
            // connection test fails.
            Properties.Settings.Default.WRDBHost = WebReportsSettings.server;
            string err = null;
            // Util.testWRDB returns false to keep the user on the page; a null err gets a generic
            // message.
            if (!Util.testWRDB(WebReportsSettings, out err))
            {
                e.Page = WebReportsSettings;
                if (err != null)
                {
                    System.Windows.Forms.MessageBox.Show("Error accessing WebReports database:" + Environment.NewLine + err);
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show("Unknown Error accessing WebReports database");
                }
            }
        }
        private void SAMDBSettings_CloseFromNext(object sender, Gui.Wizard.PageEventArgs e)
        {
            Properties.Settings.Default.DBHost = SAMDBSettings.server;
            string err = null;
            bool exists;
            // Util.testDSSDB is given the current existing-database behavior; on failure the user
            // stays on the page and sees err, or a generic message when err is null.
            if (!Util.testDSSDB(SAMDBSettings, out err, out exists, Util.getDBBehavior()))
            {
                e.Page = SAMDBSettings;
                if (err != null)
                {
                    System.Windows.Forms.MessageBox.Show("Configuration error with database:" + Environment.NewLine + err);
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show("Unknown Error accessing database!");
                }
            }
        }

        /// <summary>
        /// Grants the typed account rights on the service registry key; on error the message is
        /// logged and shown and false is returned so the caller keeps the user on the page.
        /// </summary>
        private bool grantRegKey()
        {
            try
            {
                Program.allowRegistryKey(regKey, NTDomain.Text, NTUsername.Text);
            }
            catch (Exception e)
            {
                string grantErr = "An error occured granting user " + NTDomain.Text + "\\" + NTUsername.Text + " permissions on the service registry key.  The error was: " + Environment.NewLine + e.Message;
                logger.log(logLvls.Error, grantErr);
                System.Windows.Forms.MessageBox.Show(grantErr, "Installation Error");
                return false;
            }
            return true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // All cleanup steps share one try, so the first exception (for example a null logger
            // when the constructor stopped early) skips the rest and is swallowed.
            try
            {
                if (sqlConn != null) sqlConn.Close();
                regKey.Close();
                logger.Dispose();
                Util.endImpersonation(ref impersonationToken, ref impersonationContext);
            }
            catch
            {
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Configurator));
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.wizard1 = new Gui.Wizard.Wizard();
            this.HasWebReports = new Gui.Wizard.WizardPage();
            this.header6 = new Gui.Wizard.Header();
            this.UseWebReports = new System.Windows.Forms.CheckBox();
            this.RunAsUser = new Gui.Wizard.WizardPage();
            this.NTDomain = new System.Windows.Forms.TextBox();
            this.label10 = new System.Windows.Forms.Label();
            this.NTPassword = new System.Windows.Forms.MaskedTextBox();
            this.label8 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.NTUsername = new System.Windows.Forms.TextBox();
            this.header3 = new Gui.Wizard.Header();
            this.Begin = new Gui.Wizard.WizardPage();
            this.BeginInfoPage = new Gui.Wizard.InfoPage();
            this.FailedFinish = new Gui.Wizard.WizardPage();
            this.Finish = new Gui.Wizard.WizardPage();
            this.infoPage2 = new Gui.Wizard.InfoPage();
            this.ProgressPage = new Gui.Wizard.WizardPage();
            this.ServicesProgress = new System.Windows.Forms.TextBox();
            this.ServiceSettings = new Gui.Wizard.WizardPage();
            this.UseHTTPS = new System.Windows.Forms.RadioButton();
            this.UseHTTP = new System.Windows.Forms.RadioButton();
            this.label9 = new System.Windows.Forms.Label();
            this.HTTPSPort = new System.Windows.Forms.TextBox();
            this.header2 = new Gui.Wizard.Header();
            this.SSLCertBrowseBtn = new System.Windows.Forms.Button();
            this.label7 = new System.Windows.Forms.Label();
            this.SSLCertPath = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.HTTPPort = new System.Windows.Forms.TextBox();
            this.SAMDBSettings = new DBConnPage();
            this.header5 = new Gui.Wizard.Header();
            this.WebReportsSettings = new DBConnPage();
            this.header4 = new Gui.Wizard.Header();
            this.wizard1.SuspendLayout();
            this.HasWebReports.SuspendLayout();
            this.RunAsUser.SuspendLayout();
            this.Begin.SuspendLayout();
            this.Finish.SuspendLayout();
            this.ProgressPage.SuspendLayout();
            this.ServiceSettings.SuspendLayout();
            this.SAMDBSettings.SuspendLayout();
            this.WebReportsSettings.SuspendLayout();
            this.SuspendLayout();
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.Filter = "Cert Files (.pem)|*.pem|All Files (*.*)|*.*";
            this.openFileDialog1.FileOk += new System.ComponentModel.CancelEventHandler(this.SSLCertFileBrowse_selection);
            // 
            // wizard1
            // 
            this.wizard1.Controls.Add(this.WebReportsSettings);
            this.wizard1.Controls.Add(this.HasWebReports);
            this.wizard1.Controls.Add(this.RunAsUser);
            this.wizard1.Controls.Add(this.Begin);
            this.wizard1.Controls.Add(this.FailedFinish);
            this.wizard1.Controls.Add(this.Finish);
            this.wizard1.Controls.Add(this.ProgressPage);
            this.wizard1.Controls.Add(this.ServiceSettings);
            this.wizard1.Controls.Add(this.SAMDBSettings);
            this.wizard1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.wizard1.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.wizard1.Location = new System.Drawing.Point(0, 0);
            this.wizard1.Name = "wizard1";
            this.wizard1.Pages.AddRange(new Gui.Wizard.WizardPage[] {
            this.Begin,
            this.RunAsUser,
            this.HasWebReports,
            this.WebReportsSettings,
            this.SAMDBSettings,
            this.ServiceSettings,
            this.ProgressPage,
            this.Finish,
            this.FailedFinish});
            this.wizard1.Size = new System.Drawing.Size(445, 273);
            this.wizard1.TabIndex = 0;
            // 
            // HasWebReports
            // 
            this.HasWebReports.Controls.Add(this.header6);
            this.HasWebReports.Controls.Add(this.UseWebReports);
            this.HasWebReports.Dock = System.Windows.Forms.DockStyle.Fill;
            this.HasWebReports.IsFinishPage = false;
            this.HasWebReports.Location = new System.Drawing.Point(0, 0);
            this.HasWebReports.Name = "HasWebReports";
            this.HasWebReports.Size = new System.Drawing.Size(445, 225);
            this.HasWebReports.TabIndex = 24;
            this.HasWebReports.CloseFromNext += new Gui.Wizard.PageEventHandler(this.HasWebReports_CloseFromNext);
            // 
            // header6
            // 
            this.header6.BackColor = System.Drawing.SystemColors.Control;
            this.header6.CausesValidation = false;
            this.header6.Description = "If you have an existing Web Reports deployment, check the box below.  The service " +
                "will use your Web Reports users for authentication.";
            this.header6.Image = ((System.Drawing.Image)(resources.GetObject("header6.Image")));
            this.header6.Location = new System.Drawing.Point(0, 0);
            this.header6.Name = "header6";
            this.header6.Size = new System.Drawing.Size(445, 61);
            this.header6.TabIndex = 1;
            this.header6.Title = "Existing Web Reports Deployment?";
            // 
            // UseWebReports
            // 
            this.UseWebReports.AutoSize = true;
            this.UseWebReports.DataBindings.Add(new System.Windows.Forms.Binding("Checked", global::Configurator.Properties.Settings.Default, "UseWebReports", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.UseWebReports.Location = new System.Drawing.Point(101, 127);
            this.UseWebReports.Name = "UseWebReports";
            this.UseWebReports.Size = new System.Drawing.Size(123, 17);
            this.UseWebReports.TabIndex = 0;
            this.UseWebReports.Text = "I have Web Reports";
            this.UseWebReports.UseVisualStyleBackColor = true;
            // 
            // RunAsUser
            // 
            this.RunAsUser.Controls.Add(this.NTDomain);
            this.RunAsUser.Controls.Add(this.label10);
            this.RunAsUser.Controls.Add(this.NTPassword);
            this.RunAsUser.Controls.Add(this.label8);
            this.RunAsUser.Controls.Add(this.label6);
            this.RunAsUser.Controls.Add(this.NTUsername);
            this.RunAsUser.Controls.Add(this.header3);
            this.RunAsUser.Dock = System.Windows.Forms.DockStyle.Fill;
            this.RunAsUser.IsFinishPage = false;
            this.RunAsUser.Location = new System.Drawing.Point(0, 0);
            this.RunAsUser.Name = "RunAsUser";
            this.RunAsUser.Size = new System.Drawing.Size(445, 225);
            this.RunAsUser.TabIndex = 21;
            this.RunAsUser.CloseFromNext += new Gui.Wizard.PageEventHandler(this.RunAsUser_CloseFromNext);
            this.RunAsUser.ShowFromBack += new System.EventHandler(this.RunAsUser_ShowFromBack);
            this.RunAsUser.ShowFromNext += new System.EventHandler(this.RunAsUser_ShowFromNext);
            // 
            // NTDomain
            // 
            this.NTDomain.DataBindings.Add(new System.Windows.Forms.Binding("Text", global::Configurator.Properties.Settings.Default, "NTDomain", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.NTDomain.Location = new System.Drawing.Point(84, 106);
            this.NTDomain.Name = "NTDomain";
            this.NTDomain.Size = new System.Drawing.Size(158, 21);
            this.NTDomain.TabIndex = 1;
            this.NTDomain.Text = global::Configurator.Properties.Settings.Default.NTDomain;
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point(36, 109);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(42, 13);
            this.label10.TabIndex = 7;
            this.label10.Text = "Domain";
            // 
            // NTPassword
            // 
            this.NTPassword.DataBindings.Add(new System.Windows.Forms.Binding("Text", global::Configurator.Properties.Settings.Default, "NTPassword", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.NTPassword.Location = new System.Drawing.Point(84, 160);
            this.NTPassword.Name = "NTPassword";
            this.NTPassword.PasswordChar = '●';
            this.NTPassword.Size = new System.Drawing.Size(158, 21);
            this.NTPassword.TabIndex = 3;
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(25, 163);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(53, 13);
            this.label8.TabIndex = 5;
            this.label8.Text = "Password";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(23, 136);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(55, 13);
            this.label6.TabIndex = 5;
            this.label6.Text = "Username";
            // 
            // NTUsername
            // 
            this.NTUsername.DataBindings.Add(new System.Windows.Forms.Binding("Text", global::Configurator.Properties.Settings.Default, "NTUsername", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.NTUsername.Location = new System.Drawing.Point(84, 133);
            this.NTUsername.Name = "NTUsername";
            this.NTUsername.Size = new System.Drawing.Size(158, 21);
            this.NTUsername.TabIndex = 2;
            // 
            // header3
            // 
            this.header3.BackColor = System.Drawing.SystemColors.Control;
            this.header3.CausesValidation = false;
            this.header3.Description = resources.GetString("header3.Description");
            this.header3.Image = ((System.Drawing.Image)(resources.GetObject("header3.Image")));
            this.header3.Location = new System.Drawing.Point(0, 0);
            this.header3.Name = "header3";
            this.header3.Size = new System.Drawing.Size(445, 89);
            this.header3.TabIndex = 0;
            this.header3.Title = "Authentication Credentials";
            // 
            // Begin
            // 
            this.Begin.Controls.Add(this.BeginInfoPage);
            this.Begin.Dock = System.Windows.Forms.DockStyle.Fill;
            this.Begin.IsFinishPage = false;
            this.Begin.Location = new System.Drawing.Point(0, 0);
            this.Begin.Name = "Begin";
            this.Begin.Size = new System.Drawing.Size(445, 225);
            this.Begin.TabIndex = 1;
            // 
            // BeginInfoPage
            // 
            this.BeginInfoPage.BackColor = System.Drawing.Color.White;
            this.BeginInfoPage.Image = ((System.Drawing.Image)(resources.GetObject("BeginInfoPage.Image")));
            this.BeginInfoPage.Location = new System.Drawing.Point(0, 3);
            this.BeginInfoPage.Name = "BeginInfoPage";
            this.BeginInfoPage.PageText = "This tool sets/updates the Software Usage Analysis server configuration " +
                "parameters.";
            this.BeginInfoPage.PageTitle = "Welcome to the Configuration Wizard for Taltavel Endpoint Manager for Software Usage" +
                " Analysis";
            this.BeginInfoPage.Size = new System.Drawing.Size(442, 219);
            this.BeginInfoPage.TabIndex = 0;
            // 
            // FailedFinish
            // 
            this.FailedFinish.Dock = System.Windows.Forms.DockStyle.Fill;
            this.FailedFinish.IsFinishPage = true;
            this.FailedFinish.Location = new System.Drawing.Point(0, 0);
            this.FailedFinish.Name = "FailedFinish";
            this.FailedFinish.Size = new System.Drawing.Size(445, 225);
            this.FailedFinish.TabIndex = 7;
            // 
            // Finish
            // 
            this.Finish.Controls.Add(this.infoPage2);
            this.Finish.Dock = System.Windows.Forms.DockStyle.Fill;
            this.Finish.IsFinishPage = true;
            this.Finish.Location = new System.Drawing.Point(0, 0);
            this.Finish.Name = "Finish";
            this.Finish.Size = new System.Drawing.Size(445, 225);
            this.Finish.TabIndex = 4;
            this.Finish.ShowFromNext += new System.EventHandler(this.infoPage2_show);
            // 
            // infoPage2
            // 
            this.infoPage2.BackColor = System.Drawing.Color.White;
            this.infoPage2.Image = ((System.Drawing.Image)(resources.GetObject("infoPage2.Image")));
            this.infoPage2.Location = new System.Drawing.Point(0, 0);
            this.infoPage2.Name = "infoPage2";
            this.infoPage2.PageText = "Configuration completed successfully.";
            this.infoPage2.PageTitle = "";
            this.infoPage2.Size = new System.Drawing.Size(445, 225);
            this.infoPage2.TabIndex = 0;
            // 
            // ProgressPage
            // 
            this.ProgressPage.Controls.Add(this.ServicesProgress);
            this.ProgressPage.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ProgressPage.IsFinishPage = false;
            this.ProgressPage.Location = new System.Drawing.Point(0, 0);
            this.ProgressPage.Name = "ProgressPage";
            this.ProgressPage.Size = new System.Drawing.Size(445, 225);
            this.ProgressPage.TabIndex = 6;
            this.ProgressPage.ShowFromNext += new System.EventHandler(this.ServiceProgressPage_show);
            // 
            // ServicesProgress
            // 
            this.ServicesProgress.Anchor = (System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right);
            this.ServicesProgress.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.ServicesProgress.Location = new System.Drawing.Point(12, 12);
            this.ServicesProgress.Multiline = true;
            this.ServicesProgress.Name = "ServicesProgress";
            this.ServicesProgress.ReadOnly = true;
            this.ServicesProgress.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.ServicesProgress.Size = new System.Drawing.Size(421, 201);
            this.ServicesProgress.TabIndex = 0;
            // 
            // ServiceSettings
            // 
            this.ServiceSettings.Controls.Add(this.UseHTTPS);
            this.ServiceSettings.Controls.Add(this.UseHTTP);
            this.ServiceSettings.Controls.Add(this.label9);
            this.ServiceSettings.Controls.Add(this.HTTPSPort);
            this.ServiceSettings.Controls.Add(this.header2);
            this.ServiceSettings.Controls.Add(this.SSLCertBrowseBtn);
            this.ServiceSettings.Controls.Add(this.label7);
            this.ServiceSettings.Controls.Add(this.SSLCertPath);
            this.ServiceSettings.Controls.Add(this.label5);
            this.ServiceSettings.Controls.Add(this.HTTPPort);
            this.ServiceSettings.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ServiceSettings.IsFinishPage = false;
            this.ServiceSettings.Location = new System.Drawing.Point(0, 0);
            this.ServiceSettings.Name = "ServiceSettings";
            this.ServiceSettings.Size = new System.Drawing.Size(445, 225);
            this.ServiceSettings.TabIndex = 3;
            this.ServiceSettings.CloseFromNext += new Gui.Wizard.PageEventHandler(this.SrvSettings_CloseFromNext);
            // 
            // UseHTTPS
            // 
            this.UseHTTPS.DataBindings.Add(new System.Windows.Forms.Binding("Checked", global::Configurator.Properties.Settings.Default, "UseSSL", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.UseHTTPS.AutoSize = true;
            this.UseHTTPS.Location = new System.Drawing.Point(20, 128);
            this.UseHTTPS.Name = "UseHTTPS";
            this.UseHTTPS.Size = new System.Drawing.Size(77, 17);
            this.UseHTTPS.TabIndex = 2;
            this.UseHTTPS.Text = "Use HTTPS";
            this.UseHTTPS.UseVisualStyleBackColor = true;
            this.UseHTTPS.CheckedChanged += new System.EventHandler(this.UseHTTPS_CheckedChanged);
            // 
            // UseHTTP
            // 
            this.UseHTTP.AutoSize = true;
            this.UseHTTP.Checked = true;
            this.UseHTTP.Location = new System.Drawing.Point(20, 78);
            this.UseHTTP.Name = "UseHTTP";
            this.UseHTTP.Size = new System.Drawing.Size(71, 17);
            this.UseHTTP.TabIndex = 0;
            this.UseHTTP.TabStop = true;
            this.UseHTTP.Text = "Use HTTP";
            this.UseHTTP.UseVisualStyleBackColor = true;
            this.UseHTTP.CheckedChanged += new System.EventHandler(this.UseHTTP_CheckedChanged);
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(44, 175);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(61, 13);
            this.label9.TabIndex = 11;
            this.label9.Text = "HTTPS Port";
            // 
            // HTTPSPort
            // 
            this.HTTPSPort.DataBindings.Add(new System.Windows.Forms.Binding("Text", global::Configurator.Properties.Settings.Default, "HTTPSPort", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.HTTPSPort.Enabled = false;
            this.HTTPSPort.Location = new System.Drawing.Point(111, 172);
            this.HTTPSPort.Name = "HTTPSPort";
            this.HTTPSPort.Size = new System.Drawing.Size(44, 21);
            this.HTTPSPort.TabIndex = 5;
            // 
            // header2
            // 
            this.header2.BackColor = System.Drawing.SystemColors.Control;
            this.header2.CausesValidation = false;
            this.header2.Description = "These settings determine how the Software Usage Analysis server is to be accesse" +
                "d.";
            this.header2.Image = ((System.Drawing.Image)(resources.GetObject("header2.Image")));
            this.header2.Location = new System.Drawing.Point(0, 0);
            this.header2.Name = "header2";
            this.header2.Size = new System.Drawing.Size(445, 61);
            this.header2.TabIndex = 9;
            this.header2.Title = "Server Settings";
            // 
            // SSLCertBrowseBtn
            // 
            this.SSLCertBrowseBtn.Enabled = false;
            this.SSLCertBrowseBtn.Location = new System.Drawing.Point(245, 145);
            this.SSLCertBrowseBtn.Name = "SSLCertBrowseBtn";
            this.SSLCertBrowseBtn.Size = new System.Drawing.Size(75, 23);
            this.SSLCertBrowseBtn.TabIndex = 4;
            this.SSLCertBrowseBtn.Text = "Browse";
            this.SSLCertBrowseBtn.UseVisualStyleBackColor = true;
            this.SSLCertBrowseBtn.Click += new System.EventHandler(this.SSLCertButton_clicked);
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(57, 148);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(48, 13);
            this.label7.TabIndex = 5;
            this.label7.Text = "SSL Cert";
            // 
            // SSLCertPath
            // 
            this.SSLCertPath.DataBindings.Add(new System.Windows.Forms.Binding("Text", global::Configurator.Properties.Settings.Default, "SSLCertPath", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.SSLCertPath.Enabled = false;
            this.SSLCertPath.Location = new System.Drawing.Point(111, 145);
            this.SSLCertPath.Name = "SSLCertPath";
            this.SSLCertPath.Size = new System.Drawing.Size(128, 21);
            this.SSLCertPath.TabIndex = 3;
            this.SSLCertPath.Text = global::Configurator.Properties.Settings.Default.SSLCertPath;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(50, 98);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(55, 13);
            this.label5.TabIndex = 1;
            this.label5.Text = "HTTP Port";
            // 
            // HTTPPort
            // 
            this.HTTPPort.DataBindings.Add(new System.Windows.Forms.Binding("Text", global::Configurator.Properties.Settings.Default, "HTTPPort", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.HTTPPort.Location = new System.Drawing.Point(111, 95);
            this.HTTPPort.Name = "HTTPPort";
            this.HTTPPort.Size = new System.Drawing.Size(44, 21);
            this.HTTPPort.TabIndex = 1;
            // 
            // SAMDBSettings
            // 
            this.SAMDBSettings.DatabaseTextBox.DataBindings.Add(new System.Windows.Forms.Binding("Text", global::Configurator.Properties.Settings.Default, "DBName", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.SAMDBSettings.UsernameTextBox.DataBindings.Add(new System.Windows.Forms.Binding("Text", global::Configurator.Properties.Settings.Default, "DBUser", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.SAMDBSettings.PasswordTextBox.DataBindings.Add(new System.Windows.Forms.Binding("Text", global::Configurator.Properties.Settings.Default, "DBPassword", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.SAMDBSettings.UseNTAuth.DataBindings.Add(new System.Windows.Forms.Binding("Checked", global::Configurator.Properties.Settings.Default, "UseNTAuth", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.SAMDBSettings.Controls.Add(this.header5);
            this.SAMDBSettings.Dock = System.Windows.Forms.DockStyle.Fill;
            this.SAMDBSettings.IsFinishPage = false;
            this.SAMDBSettings.Location = new System.Drawing.Point(0, 0);
            this.SAMDBSettings.Name = "SAMDBSettings";
            this.SAMDBSettings.Size = new System.Drawing.Size(445, 225);
            this.SAMDBSettings.TabIndex = 0;
            this.SAMDBSettings.CloseFromNext += new Gui.Wizard.PageEventHandler(this.SAMDBSettings_CloseFromNext);
            this.SAMDBSettings.CloseFromBack += new Gui.Wizard.PageEventHandler(this.SAMDBSettings_CloseFromBack);
            this.SAMDBSettings.ShowFromBack += new System.EventHandler(this.SAMDBSettings_ShowFromBack);
            this.SAMDBSettings.ShowFromNext += new System.EventHandler(this.SAMDBSettings_ShowFromNext);
            // 
            // header5
            // 
            this.header5.BackColor = System.Drawing.SystemColors.Control;
            this.header5.CausesValidation = false;
            this.header5.Description = "These settings will be used now to create the Software Usage Analysis database an" +
                "d later by the backend services to connect to SQL Server.";
            this.header5.Image = ((System.Drawing.Image)(resources.GetObject("header5.Image")));
            this.header5.Location = new System.Drawing.Point(0, 0);
            this.header5.Name = "header5";
            this.header5.Size = new System.Drawing.Size(445, 61);
            this.header5.TabIndex = 13;
            this.header5.Title = "Database Settings - Software Usage Analysis";
            // 
            // WebReportsSettings
            // 
            this.WebReportsSettings.DatabaseTextBox.DataBindings.Add(new System.Windows.Forms.Binding("Text", global::Configurator.Properties.Settings.Default, "WRDBName", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.WebReportsSettings.UsernameTextBox.DataBindings.Add(new System.Windows.Forms.Binding("Text", global::Configurator.Properties.Settings.Default, "WRDBUser", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.WebReportsSettings.PasswordTextBox.DataBindings.Add(new System.Windows.Forms.Binding("Text", global::Configurator.Properties.Settings.Default, "WRDBPassword", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.WebReportsSettings.UseNTAuth.DataBindings.Add(new System.Windows.Forms.Binding("Checked", global::Configurator.Properties.Settings.Default, "WRUseNTAuth", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.WebReportsSettings.Controls.Add(this.header4);
            this.WebReportsSettings.Dock = System.Windows.Forms.DockStyle.Fill;
            this.WebReportsSettings.IsFinishPage = false;
            this.WebReportsSettings.Location = new System.Drawing.Point(0, 0);
            this.WebReportsSettings.Name = "WebReportsSettings";
            this.WebReportsSettings.Size = new System.Drawing.Size(445, 225);
            this.WebReportsSettings.TabIndex = 22;
            this.WebReportsSettings.CloseFromNext += new Gui.Wizard.PageEventHandler(this.WebReportsSettings_CloseFromNext);
            this.WebReportsSettings.ShowFromBack += new System.EventHandler(this.WebReportsSettings_ShowFromBack);
            this.WebReportsSettings.ShowFromNext += new System.EventHandler(this.WebReportsSettings_ShowFromNext);
            // 
            // header4
            // 
            this.header4.BackColor = System.Drawing.SystemColors.Control;
            this.header4.CausesValidation = false;
            this.header4.Description = "The connection parameters specified here are used to connect to your Web Reports" +
                " database.";
            this.header4.Image = ((System.Drawing.Image)(resources.GetObject("header4.Image")));
            this.header4.Location = new System.Drawing.Point(0, 0);
            this.header4.Name = "header4";
            this.header4.Size = new System.Drawing.Size(445, 61);
            this.header4.TabIndex = 13;
            this.header4.Title = "Database Settings - Web Reports";
            // 
            // Configurator
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(445, 273);
            this.Controls.Add(this.wizard1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Configurator";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Software Usage Analysis Server Configuration Wizard";
            this.Load += new System.EventHandler(this.Configurator_Load);
            this.Shown += new System.EventHandler(this.Configurator_Shown);
            this.wizard1.ResumeLayout(false);
            this.HasWebReports.ResumeLayout(false);
            this.HasWebReports.PerformLayout();
            this.RunAsUser.ResumeLayout(false);
            this.RunAsUser.PerformLayout();
            this.Begin.ResumeLayout(false);
            this.Finish.ResumeLayout(false);
            this.ProgressPage.ResumeLayout(false);
            this.ProgressPage.PerformLayout();
            this.ServiceSettings.ResumeLayout(false);
            this.ServiceSettings.PerformLayout();
            this.SAMDBSettings.ResumeLayout(false);
            this.SAMDBSettings.PerformLayout();
            this.WebReportsSettings.ResumeLayout(false);
            this.WebReportsSettings.PerformLayout();
            this.ResumeLayout(false);

        }
        #endregion

        # region INITIALIZED UI ELEMENTS
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Page order set in InitializeComponent is Begin, RunAsUser, HasWebReports,
        /// WebReportsSettings, SAMDBSettings, ServiceSettings, ProgressPage, Finish, FailedFinish;
        /// the CloseFromNext handlers override this order when needed.
        /// </summary>
        private Gui.Wizard.Wizard wizard1;
        private Gui.Wizard.WizardPage Finish;
        private Gui.Wizard.WizardPage ServiceSettings;
        private Gui.Wizard.WizardPage Begin;
        private Gui.Wizard.InfoPage infoPage2;
        private Gui.Wizard.InfoPage BeginInfoPage;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.TextBox HTTPPort;
        private Gui.Wizard.Header header2;
        private System.Windows.Forms.Button SSLCertBrowseBtn;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.TextBox SSLCertPath;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        private Gui.Wizard.WizardPage ProgressPage;
        /// <summary>
        /// Read-only multiline box that receives every progress line written by
        /// ServiceProgressPage_show, runCmd and waitForServiceDeletion.
        /// </summary>
        private System.Windows.Forms.TextBox ServicesProgress;
        private Gui.Wizard.WizardPage FailedFinish;
        private Gui.Wizard.WizardPage RunAsUser;
        private Gui.Wizard.Header header3;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.TextBox NTUsername;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.TextBox HTTPSPort;
        private System.Windows.Forms.TextBox NTDomain;
        private System.Windows.Forms.Label label10;
        /// <summary>
        /// Bound two-way to the NTPassword setting; its text is also used by Logger.sanitize and
        /// passed through quoteArg to schtasks and sc.exe.
        /// </summary>
        private System.Windows.Forms.MaskedTextBox NTPassword;
        private DBConnPage WebReportsSettings;
        /// <summary>
        /// Both database pages bind their database, user, password and integrated-security fields
        /// to separate settings keys (DB… and WRDB…), so each remembers its own values.
        /// </summary>
        private DBConnPage SAMDBSettings;
        private Gui.Wizard.Header header4;
        private Gui.Wizard.Header header5;
        private Gui.Wizard.Header header6;
        private System.Windows.Forms.CheckBox UseWebReports;
        private Gui.Wizard.WizardPage HasWebReports;
        /// <summary>
        /// UseHTTPS is bound to the UseSSL setting, and UseHTTP starts checked. The two handlers
        /// enable the HTTP port field or the HTTPS fields to match whichever button is selected.
        /// </summary>
        private System.Windows.Forms.RadioButton UseHTTPS;
        private System.Windows.Forms.RadioButton UseHTTP;
        # endregion
    }
}
