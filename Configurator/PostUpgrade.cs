/*
 * Runs the upgrade steps that follow installation of new files, reusing the base PreUpgrade form
 * for its buttons, progress display, logger and command runner. WorkScript does the work in a
 * fixed order: it reads the old version from the registry and the new one from a version file,
 * re-prompts for the service account password, connects to SQL Server, runs version-dependent SQL
 * and Ruby migrations, and records the new version. It then recreates the backend Windows services
 * on a descending port range, probes the web server and backends over TCP, starts report
 * regeneration and re-enables the scheduled import task. Later steps rely on state filled by
 * earlier ones (oldVersion, textSubs, NTDomain, NTUser, NTPassword, dbc), so the order cannot be
 * rearranged freely. Fatal problems go through abortScript, which sets result to 2 and leaves only
 * the No button enabled; a full run sets result to 0 and enables Yes.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.ServiceProcess;
using Microsoft.Win32;
using IBM.TCM.Utils;

namespace Configurator
{
    /// <summary>
    /// Inherits registry handles, paths, the logger, runCmd and the form controls from PreUpgrade;
    /// this class adds the upgrade sequence and the connection it holds open.
    /// </summary>
    public class PostUpgrade : PreUpgrade
    {
        #region constants

        /// <summary>
        /// abortScript shows this text, then a blank line, then the specific error message.
        /// </summary>
        private static string UPGRADE_FAILED = "The upgrade process has encountered an error and could not be completed.  " +
            "The server is currently offline.  Please fix the problem and re-run the upgrade.  The problem was:";

        /// <summary>
        /// The completion message is built as UPGRADE_SUCCESS + newVersion + UPGRADE_SUCCESS2, with
        /// connection details appended when a post-upgrade probe fails.
        /// </summary>
        private static string UPGRADE_SUCCESS =
            "Taltavel Endpoint Manager for Software Usage Analysis has been upgraded to version ";

        private static string UPGRADE_SUCCESS2 = ".  The server is online and operating normally.";

        private static string UPGRADE_SUCCESS_SERVICES = "." + Environment.NewLine + "Unfortunately, " +
            "one or more services could not be contacted.  " +
            "Please see the installation guide for help on manually enabling the services.";

        /// <summary>
        /// The file path is appended directly after this prefix; the bes_etl.bat cleanup then adds
        /// WARN_FILE_INSECURE, while the csv cleanup adds the exception text instead.
        /// </summary>
        private static string WARN_FILE_CLEANUP =
            "An error occured deleting the temporary file ";

        private static string WARN_FILE_INSECURE =
            "The upgrade will continue, but system security will be compromised until this file is deleted.  " +
            "It is strongly reccomended that you delete this file before continuing.";

        private const int SQL_QUERY_TIMEOUT = 0;   // default timeout is 30 seconds, use 0 here to not time out
        /// <summary>
        /// Milliseconds; waitForServiceDeletion polls in one-second steps, so this allows at most
        /// 30 polls per service.
        /// </summary>
        private const int SERVICE_DELETION_MAX_WAIT = 30000; // max 30 seconds per service allowed for old dss service to be removed

        #endregion constants

        #region member variables

        /// <summary>
        /// Read from the version file by getVersionTxt; written to the registry and shown in the
        /// final message, while version_history gets Program.getMyVersion() instead.
        /// </summary>
        private string newVersion;
        private string httpdExe;
        private string scExe;
        private string mongrelRails;
        /// <summary>
        /// Opened in WorkScript and left open for all SQL steps; Dispose closes it when the form is
        /// disposed.
        /// </summary>
        private SqlConnection dbc;

        #endregion member variables

        #region local delegates

        /// <summary>
        /// Built in createDelegates and passed only to the catalog import command near the end of
        /// WorkScript.
        /// </summary>
        protected PreUpgrade.RunCmdDelegate catalogInstallDelegate;

        #endregion local delegates

        #region constructor

        /// <summary>
        /// base() must run first because the paths below are built from railsroot, installPath and
        /// system32Directory supplied by the base class.
        /// </summary>
        public PostUpgrade() : base()
        {
            httpdExe = railsroot + @"\apache\bin\httpd.exe";
            // The mongrel_rails path is wrapped in literal quotes so it stays a single argument to
            // rubyExe even if installPath contains spaces.
            mongrelRails = @"""" + installPath + @"\ruby\bin\mongrel_rails""";
            scExe = system32Directory + @"\sc.exe";

            // InitializeComponent sets progressLabel to "Upgrade Canceled", so the label text must
            // be assigned after this call or it would be overwritten.
            InitializeComponent();
            progressLabel.Text = "Upgrading Taltavel Endpoint Manager for Software Usage Analysis...";
            // Both buttons stay disabled while WorkScript runs; abortScript enables No, and
            // successful completion enables Yes.
            buttonNo.Enabled  = false;
            buttonYes.Enabled = false;
        }

        protected override void createDelegates()
        {
            // The base call must come first, since the fallback below calls genericRunCmdDelegate,
            // which the base class sets up.
            base.createDelegates();
            catalogInstallDelegate = delegate(string cmd, string args, string comment, int rtn, string outstr, string errstr)
                {
                    // When the import's error output contains this phrase, the catalog is treated
                    // as already current and 0 is returned; any other output goes to the generic
                    // handler unchanged.
                    if (errstr.Contains("Use the --force option to override."))
                    {
                        logger.log(logLvls.Info, "Catalog was not updated because it is already up to date.");
                        return 0;
                    }
                    else return genericRunCmdDelegate(cmd, args, comment, rtn, outstr, errstr);
                };
        }

        #endregion constructor

        #region public methods

        /// <summary>
        /// Returns 0 after the full sequence, or the value of abortScript (2) at the first fatal
        /// step; two SQL migration blocks also rethrow their exception after calling abortScript.
        /// </summary>
        public override int WorkScript()
        {
            // The progress display starts at minimum and animates; animate is switched off around
            // each modal dialog and back on afterwards.
            minProgress();
            animate = true;

            // Every later registry read and write goes through regKey, so nothing can proceed
            // without it.
            if (regKey == null) return abortScript("Initialization of WorkScript failed: " +
                    "Service registry key was not initialized by constructor.");

            // log entries are for the installation logfile manager
            logger.log(logLvls.Info, "Examining old product version");

            #region getVersion
            // look up the old product version
            try
            {
                // RegistryKey.GetValue returns null for a missing value, so o.ToString() then
                // throws and the catch below aborts the upgrade.
                object o = regKey.GetValue(Program.VERSION_KEY);
                oldVersion = o.ToString();
            }
            catch (Exception e)
            {
                return abortScript("An error occured reading the value \"" +
                    Program.VERSION_KEY +
                    "\" from the service registry key.  Are you sure you followed the upgrade instructions?  " +
                    "The error was:"+Environment.NewLine+e.Message);
            }
            #endregion

            #region getNewVersion

            logger.log(logLvls.Info, "Examining new product version");

            string versionPath;
            // A non-zero return aborts; versionPath is filled either way, so the message can name
            // the file that was examined.
            if (getVersionTxt(out newVersion, out versionPath) != 0)
                return abortScript("Could not determine new product version from the file " + versionPath);

            #endregion

            #region getUserInfo

            try {
                // A false result, meaning the raw service owner name could not be split, is logged
                // and aborts; exceptions from the same call are reported separately in the catch.
                if (!getUserInfo())
                {
                    string errMsg = "Cannot parse domain/user of backend services. Raw service owner name is: '"
                        + NTUser + "'";
                    logger.log(logLvls.Warn, errMsg);

                    return abortScript(errMsg);
                }

            } catch  (Exception e) {
                return abortScript("Could not determine the user account being used for the service. " +
                    "The underlying exception was:" + Environment.NewLine + e.Message);
            }

            #endregion

            #region getLoginInfo

            logger.log(logLvls.Info, "Authenticating user");

            // The dialog is re-shown until it returns OK, so the only way forward is a successful
            // authentication; no cancel path leaves this loop.
            Reauthenticate reauth = new Reauthenticate(NTDomain, NTUser);
            animate = false;
            reauth.ShowDialog();
            DialogResult dr = reauth.DialogResult;
            while (DialogResult.OK != dr)
            {
                logger.log(logLvls.Warn, "Authentication failure for " + NTDomain + @"\" + NTUser);
                MessageBox.Show("You must supply the correct password to continue.", "Authorization Required");
                // The rejected password is read and discarded so the next attempt starts from an
                // empty field.
                reauth.getAndClearPassword();
                reauth.ShowDialog();
                dr = reauth.DialogResult;
            }
            animate = true;
            // The password is kept in NTPassword for the sc.exe login settings and the scheduled
            // task change later on.
            NTPassword = reauth.getAndClearPassword();

            #endregion

            #region getSQLInfo

            logger.log(logLvls.Info, "Loading database configuration data");

            try {
                // findDBSettings relies on text_subsKey being opened first; together they fill
                // textSubs with the host, credentials, database name and port settings used below.
                text_subsKey = regKey.OpenSubKey("text_subs");
                findDBSettings();

            } catch (Exception e) {
                return abortScript("Could not read the database configuration from the registry.  " +
                    "The underlying exception was:"+Environment.NewLine+e.Message);
            }

            #endregion

            #region connectToSQL

            logger.log(logLvls.Info, "Connecting to database");

            dbc = null;
            try
            {
                // Either Windows authentication or SQL credentials are used, depending on
                // textSubs.UseNTAuth.
                dbc = Util.openSqlConnection(textSubs.DBHost, textSubs.UseNTAuth, textSubs.DBUsername,
                    textSubs.DBPassword, textSubs.DBName);
            }
            catch (Exception e)
            {
                return abortScript("An error occured connecting to the database " + textSubs.DBName + " on " + textSubs.DBHost+
                    Environment.NewLine + e.Message);
            }

            #endregion

            #region ensureRegPerms

            logger.log(logLvls.Info, "Setting permissions on product's registry key");

            try
            {
                // A failure to restrict the registry key only produces a warning and the upgrade
                // continues.
                Program.restrictRegistryKey(regKey);
            }
            catch (Exception)
            {
                animate = false;
                MessageBox.Show(Program.WARN_REGISTRY_PERMS, "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                animate = true;
            }

            #endregion

            // A leftover copy of the old configurator is removed if present; failing to delete it
            // is only a warning.
            if (File.Exists(railsroot + @"\bin\" + backupConfigurator110))
            {
                logger.log(logLvls.Info, "Cleaning up upgrade files");
                try { File.Delete(railsroot + @"\bin\" + backupConfigurator110); }
                catch (Exception)
                {
                    animate = false;
                    MessageBox.Show("There was an error deleting the file "+railsroot+@"\bin\"+backupConfigurator110+
                        ".  This file is not necessary.  Please delete it after the upgrade completes.",
                        "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    animate = true;
                }
            }

            #region doUpgrade

            logger.log(logLvls.Info,"Selecting database "+textSubs.DBName);
            // All later SQL runs against the configured database on this single connection.
            dbc.ChangeDatabase(textSubs.DBName);

            // Placeholder-to-value map handed to every Util.runSQLFile call so the SQL scripts get
            // install-specific values for the database name and paths.
            Hashtable h = new Hashtable();
            h.Add("<database_name>",textSubs.DBName);
            h.Add("license_mgmt",textSubs.DBName);
            h.Add("<install_path>", installPath);
            h.Add("<rails_root>", railsroot);

            byte[] data=null;
            // The DLL bytes are base64-encoded into the map under "<base64>"; if the file cannot
            // be read, the upgrade aborts before any SQL is run.
            string path = railsroot + @"\bin\LicenseCubeRollup.DLL";
            try {
               data = File.ReadAllBytes(path);
            } catch (Exception e) {
                 return abortScript("An error occured reading data from the file "+path+Environment.NewLine+e.Message);
            }

            h.Add("<base64>", Convert.ToBase64String(data));
            
            // Set once the 1.0 branch has re-run uninitdb.sql and initdb.sql, so the 1.1-to-1.2
            // block below does not run them a second time.
            bool dbChangedFrom10 = false;
            // For a 1.0 install, this branch and the "1.0"/"1.1" branch below both run, so the
            // 1.0-to-1.1 and 1.1-to-1.2 migrations happen one after another.
            if (oldVersion.StartsWith("1.0"))
            {
                string bes_etl_batFilePath = railsroot + @"\tmp\bes_etl.bat";
                if (File.Exists(bes_etl_batFilePath)) {
                    logger.log(logLvls.Info, "Cleaning up temporary files");

                    // The delete is bracketed by endImpersonation and beginImpersonation;
                    // impersonation resumes even when the delete fails, because the catch only
                    // shows a warning.
                    reauth.endImpersonation();
                    try { File.Delete(bes_etl_batFilePath); }
                    catch (Exception)
                    {
                        animate = false;
                        MessageBox.Show(WARN_FILE_CLEANUP + bes_etl_batFilePath + WARN_FILE_INSECURE,
                            "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        animate = true;
                    }
                    reauth.beginImpersonation();
                }

                // Order matters: uninitdb.sql, then initdb.sql, then the schema migration;
                // dbChangedFrom10 is set only after initdb.sql has succeeded.
                try {
                    logger.log(logLvls.Info, "Preparing Software Usage Analysis DB");
                    Util.runSQLFile(railsroot + @"\db\uninitdb.sql", h, dbc);

                    logger.log(logLvls.Info, "Upgrading procedures in Software Usage Analysis DB");
                    Util.runSQLFile(railsroot + @"\db\initdb.sql", h, dbc);
                    dbChangedFrom10 = true;

                    logger.log(logLvls.Info, "Migrating schema of Software Usage Analysis DB");
                    Util.runSQLFile(railsroot + @"\db\upgrade_db_1.0_to_1.1.sql", h, dbc);
                } catch (Exception ex) {
                    logger.log(logLvls.Error, "SQL command failed.");
                    logger.log(logLvls.Error, ex.Message);
                    logger.log(logLvls.Error, ex.StackTrace);
                    animate = false;
                    // The user sees the failure dialog and result becomes 2, then the exception is
                    // rethrown and leaves WorkScript without any of the remaining steps running.
                    abortScript(ex.Message);
                    throw ex;
                }

                logger.log(logLvls.Info, @"Backfilling 1.0 version history of Software Usage Analysis DB schema");

                // The old version is passed as a SQL parameter, so the version read from the
                // registry is sent as data rather than spliced into the statement text.
                runParameterizedSQL("INSERT INTO version_history (name, version) " +
                "VALUES ('DSS', @version)", "@version", oldVersion, dbc);

                string backfilledcatalogdetail = "---\n  catalog_revision: 0\n  import_app_version: " +
                    oldVersion + "\n  export_app_version: 1.0.0.0\n";
                logger.log(logLvls.Info, "Backfilling 1.0 version history of software catalog");
                runParameterizedSQL("INSERT INTO version_history (name, version, details) VALUES " +
                    "('Software Catalog', '0', @details)", "@details", backfilledcatalogdetail, dbc);

                string stderr;
                string stdout;
                runCmd("Migrating contracts and catalog customizations", rubyExe,
                    scriptRunner + " \"" + railsroot + @"\lib\upgrade\upgrade_1.0_to_1.1.rb" + "\"", true,
                    out stdout, out stderr);
            }

            // Matches only old versions beginning with 1.1.0, 1.1.1 or 1.1.2; a 1.0 install does
            // not enter this block.
            if (oldVersion.StartsWith("1.1.0") || oldVersion.StartsWith("1.1.1") ||
                oldVersion.StartsWith("1.1.2"))
            {
                string stderr;
                string stdout;
                runCmd("Migrating saved report definitions", rubyExe, 
                    scriptRunner + " \"" + railsroot + @"\lib\upgrade\upgrade_1.1_to_1.1.3.rb" + "\"", true,
                    out stdout, out stderr);
            }

            // Both 1.0 and 1.1 installs run the 1.1-to-1.2 SQL migration, the cache table drop,
            // the Ruby migration and the csv cleanup below.
            if (oldVersion.StartsWith("1.0") || oldVersion.StartsWith("1.1")) {
                try {
                    // The procedures are rebuilt here only when mustUpgradeAssembly() is true and
                    // the 1.0 branch has not already rebuilt them.
                    if (mustUpgradeAssembly() && !dbChangedFrom10) {
                        logger.log(logLvls.Info, "Preparing Software Usage Analysis DB");
                        Util.runSQLFile(railsroot + @"\db\uninitdb.sql", h, dbc);

                        logger.log(logLvls.Info, "Upgrading procedures in Software Usage Analysis DB");
                        Util.runSQLFile(railsroot + @"\db\initdb.sql", h, dbc);
                    }

                    logger.log(logLvls.Info, "Migrating schema of Software Usage Analysis DB");
                    Util.runSQLFile(railsroot + @"\db\upgrade_db_1.1_to_1.2.sql", h, dbc);
                } catch (Exception ex) {
                    logger.log(logLvls.Error, "SQL command failed.");
                    logger.log(logLvls.Error, ex.Message);
                    logger.log(logLvls.Error, ex.StackTrace);
                    animate = false;
                    abortScript(ex.Message);
                    throw ex;
                }

                // delete the cache table
                try
                {
                    logger.log(logLvls.Info, "Dropping temporary table");
                    string cachename = "tmp_computers_software_templates";
                    // sysobjects type 'U' limits the check to user tables, so the DROP runs only
                    // when that table exists; a failure here is logged but does not stop the
                    // upgrade.
                    string dropcache = "if exists (select 1 from  sysobjects where  id = object_id('" + cachename + "') and   type = 'U')";
                    dropcache += " drop table " + cachename;
                    Util.runSQL(dropcache, dbc);
                }
                catch (Exception ex)
                {
                    logger.log(logLvls.Error, "SQL command failed.");
                    logger.log(logLvls.Error, ex.Message);
                    logger.log(logLvls.Error, ex.StackTrace);
                }

                string stderr;
                string stdout;
                runCmd( "Migrating saved report definitions", rubyExe,
                    scriptRunner + " \"" + railsroot + @"\lib\upgrade\upgrade_1.1_to_1.2.rb" + "\"", true,
                    out stdout, out stderr);

                // Impersonation is suspended for the whole csv cleanup and resumed after it,
                // whether or not either delete succeeds.
                reauth.endImpersonation();

                string convertOutput = railsroot + @"\tmp\computers_ambiguous_exes.csv";
                string convertOutput2 = railsroot + @"\tmp\popular_ambiguous_exes.csv";
                string fileToDelete = null;
                if (File.Exists(convertOutput) || File.Exists(convertOutput2))
                {
                    logger.log(logLvls.Info, "Cleaning up temporary files");
                    // fileToDelete is assigned before each delete so the warning names the file
                    // that failed; each file has its own try, so a failure on the first still lets
                    // the second be attempted.
                    try { fileToDelete = convertOutput; if (File.Exists(convertOutput)) File.Delete(convertOutput); }
                    catch (Exception e)
                    {
                        animate = false;
                        MessageBox.Show(WARN_FILE_CLEANUP + fileToDelete+Environment.NewLine+
                            "The error was:"+Environment.NewLine+e.Message,
                            "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        animate = true;
                    }
                    try { fileToDelete = convertOutput2; if (File.Exists(convertOutput2)) File.Delete(convertOutput2); }
                    catch (Exception e) {
                        animate = false;
                        MessageBox.Show(WARN_FILE_CLEANUP + fileToDelete+Environment.NewLine+
                            "The error was:"+Environment.NewLine+e.Message,
                            "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        animate = true;
                    }
                }
                reauth.beginImpersonation();
            }

            logger.log(logLvls.Info, "Recording version of new Software Usage Analysis DB schema");

            // The schema version recorded here comes from Program.getMyVersion(), not from
            // newVersion, which goes to the registry.
            Util.runSQL("INSERT INTO version_history (name, version) " +
            "VALUES ('DSS', '" + Program.getMyVersion() + "')", dbc);

            {
                string stderr;
                string stdout;
                // catalogInstallDelegate makes an "already up to date" result from the import
                // script count as success.
                runCmd("Installing Catalog", rubyExe, scriptRunner + " \"" + railsroot + @"\lib\catalog\import.rb" + "\"", true,
                    out stdout, out stderr, catalogInstallDelegate);
            }

            #endregion doUpgrade

            #region regkey

            logger.log(logLvls.Info, "Recording new  version in registry");
            // The registry is updated only after every database step above has completed without
            // aborting.
            regKey.SetValue(Program.VERSION_KEY,newVersion);

            #endregion

            #region recreate services

            logger.log(logLvls.Info, "Removing backend services");
            // recreate the backend services

            string hostname = "127.0.0.1";
            // Reused for the free-port check here and for the probes after the services restart.
            bool portInUse = false;

            // Service i listens on port 6671 - i; for example, with three threads the ports are
            // 6671, 6670 and 6669 for backends 0, 1 and 2.
            for (int i = 0; i < Program.NUM_MONGREL_THREADS; i++)
            {
                string svcName = "ElteVia DSS Backend " + i.ToString();
                string port = (6671 - i).ToString();

                // first remove the existing services
                if (Util.doesServiceExist(scExe, railsroot, svcName)) 
                {
                    string stderr;
                    string stdout;
                    runCmd("Removing existing " + svcName, scExe, "delete \"" + svcName + "\"", true, out stdout, out stderr);

                    logger.log(logLvls.Info, "Waiting for deletion of "+svcName);
                    // Waits up to SERVICE_DELETION_MAX_WAIT for the service to disappear; if it is
                    // still registered, the upgrade aborts before the port check.
                    if (waitForServiceDeletion(svcName, SERVICE_DELETION_MAX_WAIT) != 0)
                        return abortScript("Could not delete the service "+svcName);
                }

                logger.log(logLvls.Info, "Verifying port "+port+" is free.");
                // A successful connect means something is still listening, so the upgrade aborts;
                // a refused connection throws SocketException and leaves Connected false, which
                // counts as free.
                Socket server = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    server.Connect(hostname, 6671 - i);
                    portInUse = server.Connected;
                    server.Disconnect(true);
                }
                catch (SocketException)
                {
                    // Connection refused is the error code we are looking for.
                    portInUse = server.Connected;
                }
                catch (Exception e)
                {
                    return abortScript("Unexpected error examining port " +
                        port + ".  The underlying exception was:" + Environment.NewLine + e.Message);

                }
                finally
                {
                    // The probe socket is closed in finally on every path, including the abort
                    // path in the general catch.
                    server.Close();
                }

                if (portInUse) return abortScript("Unable to free up port " +
                    port + " for service \"ElteVia DSS Backend " + i + "\".  " +
                    "Please ensure this port is available for ElteVia DSS backend services.");
            }

            // pull the latest config values into yml
            string stdout2;
            string stderr2;
            // The config files are regenerated before the services are installed, so the new
            // services start with the current settings.
            runCmd("Updating config files", rubyExe, @"""" + railsroot + @"\lib\text_sub.rb" + @"""");

            logger.log(logLvls.Info, "Recreating backend services");

            // now recreate/configure the backend services
            for (int i = 0; i < Program.NUM_MONGREL_THREADS; i++)
            {
                string svcName = "ElteVia DSS Backend " + i.ToString();
                string port = (6671 - i).ToString();
                
                // Each instance gets its own port and a pid file named after its index, so the
                // instances do not collide with one another.
                string stderr;
                string stdout;
                // about mongrel_rails service install
                //
                // -N, --name NAME       Windows: the name to call the service.  This is
                //                       shown to the user in services.msc.
                // -D, --display DISPLAY Windows: the display name of the service.  This is
                //                       the name under the name column in services.msc.
                runCmd("Installing " + svcName,
                    rubyExe,
                    mongrelRails + " service::install -c \"" + railsroot + "\" -l \"" + railsroot + "\\log\\mongrel.log\" " +
                    "-a " + hostname + " -p " + port + " -P log\\mongrel_" + i.ToString() + ".pid -N \"" + svcName +
                    "\" -D \"" + svcName + "\" -e production", true, out stdout, out stderr);

                // sc.exe needs the space after "start=" and "obj=", which is why the option and
                // its value are written as separate tokens.
                runCmd("Setting automatic startup for "+svcName, system32Directory + @"\sc.exe",
                    "config \"" + svcName + "\" start= auto", true, out stdout, out stderr);

                // The service runs as the account authenticated earlier; the password is passed
                // through Configurator.quoteArg before it goes on the sc.exe command line.
                runCmd("Setting login for "+svcName, system32Directory + @"\sc.exe",
                    "config \"" + svcName + "\" obj= \"" + NTDomain + @"\" + NTUser + "\" password= " + Configurator.quoteArg(NTPassword),
                    true, out stdout, out stderr);

                // finally start it up
                runCmd("Starting " + svcName, scExe, "start \"ElteVia DSS Backend " + i + "\"", true, out stdout, out stderr);
            }

            #region check apache & backend serice status

            // Picks the HTTPS or HTTP port according to UseSSL; the configured string has to parse
            // as an integer here.
            int port_apache = int.Parse(textSubs.UseSSL ? textSubs.HTTPSPort : textSubs.HTTPPort);
            string port_backend;

            Socket apache = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            // syntax: httpd -k start -n <servicename>
            runCmd("Starting Apache service", httpdExe, "-k start -n \"" + APACHE_SVC + "\"");

            // Failure accumulators: any non-empty value, or any entry in messages, switches the
            // final dialog to the warning form with details.
            string e_backends = "";
            string e_backend_ports = "";
            string e_apache_port = "";
            List<string> messages = new List<string>();

            // test for apache
            try
            {
                logger.log(logLvls.Info, "Connecting to Apache");
                // Only a TCP connect is attempted; a failure is recorded and shown at the end, and
                // does not abort.
                apache.Connect(hostname, port_apache);
                portInUse = apache.Connected;
                apache.Disconnect(true);
            }
            catch (Exception e)
            {
                logger.log(logLvls.Warn, "Connecting to Apache failed!"+Environment.NewLine);
                e_apache_port += port_apache;
                messages.Add(e.Message);
            }
            finally
            {
                apache.Close();
            }

            // Probes the same 6671 - i ports as the services just installed; a backend that is
            // slow to start is reported as unreachable.
            for (int i = 0; i < Program.NUM_MONGREL_THREADS; i++)
            {
                string svcName = "ElteVia DSS Backend " + i.ToString();
                port_backend = (6671 - i).ToString();

                Socket server = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    logger.log(logLvls.Info, "Connecting to " + svcName);
                    server.Connect(hostname, 6671 - i);
                    portInUse = server.Connected;
                    server.Disconnect(true);
                }
                catch (Exception e)
                {
                    logger.log(logLvls.Warn, "Unable to connect to port " + port_backend + " for " + svcName + ".\nThe error was:\n" + e.Message);
                    // Builds comma-separated lists; for example, failures on backends 1 and 2 give
                    // e_backends "1, 2" and e_backend_ports "6670, 6669".
                    if (e_backend_ports.Length > 0) e_backend_ports += ", ";
                    e_backend_ports+=port_backend; 
                    if (e_backends.Length > 0) e_backends += ", ";
                    e_backends+=i;
                    messages.Add(e.Message);
                }
                finally
                {
                    server.Close();
                }
            }

            #endregion

            logger.log(logLvls.Info, "Finished verifying services");

            #region reload viewstates

            // start the import... this can take some time, so just tell them we're starting it and be done with it
            ProcessStartInfo pi = new ProcessStartInfo();
            // The regeneration script is started hidden in the rails root; WorkScript does not
            // wait for it to exit and only pauses five seconds after starting it.
            pi.FileName = rubyExe;
            pi.Arguments = scriptRunner + " \"" + railsroot + @"\lib\post_upgrade.rb" + "\" ";
            pi.WorkingDirectory = railsroot;
            pi.WindowStyle = ProcessWindowStyle.Hidden;
            pi.ErrorDialog = false;
            logger.log(logLvls.Info, "Regenerating report data");
            try
            {
                Process.Start(pi);
                logger.log(logLvls.Info, "Regeneration of report data is in process...");
                Thread.Sleep(5000);
            }
            catch (Exception ex)
            {
                logger.log(logLvls.Warn, "An error occured starting data import: "+ex.Message);
            }

            #endregion

            #region check and enable cron

            // when upgrading from 1.0/1.1 to 1.2 then the cron job needs to be recreated to use the new config management system.
            // 2.0 xp and Win 2k3 need a different manner of creating the cron job than Vista7 and Win 2k8.  The approach we use
            // is to setup (nearly) the desired end state then we can simply enable/disable it later
            bool cronErroredAlter;
            // On XP-class systems no task definition change is attempted and the task is simply
            // enabled; other systems check the task and may redefine it first.
            bool isWinXP = Util.isWinXP();

            // common case first
            if (!isWinXP)
            {
                cronErroredAlter = false;
                string cmd = system32Directory + @"\schtasks.exe";
                string args = ""; // no args => dump config (completely generic, works for all op. systems)
                // With no arguments, schtasks lists the existing tasks, and that output is
                // searched for CRON_TASK to confirm the task still exists.
                int rtn = runCmd(null, cmd, args, true, out stdout2, out stderr2);
                if (rtn == 0 && stdout2 != null)
                {
                    if (stdout2.Contains(CRON_TASK))
                    {
                        // The task definition is changed only for 1.0 and 1.1 sources; a failed
                        // change is carried into enableCron so its message can mention it.
                        if (oldVersion.StartsWith("1.0") || oldVersion.StartsWith("1.1"))
                            cronErroredAlter = alterCron12(cmd, out stdout2, out stderr2);
                        enableCron(cronErroredAlter);
                    }
                    else
                    {
                        // no scheduled task definition found...
                        logger.log(logLvls.Error, "Database import scheduled task appears to have been removed by the user.");
                        animate = false;
                        MessageBox.Show("The database import scheduled task appears to have been previously removed by "+
                            "the user.  The upgrade can continue but scheduled data imports will not work unless you "+
                            "create a scheduled task for it.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        animate = true;
                    }
                }
                else
                {
                    string displaymsg = "There was an error examining the database import scheduled task.  "+
                        "Regularly scheduled data imports will not occur if the scheduled task is not enabled.";
                    logger.log(logLvls.Error, displaymsg);
                    logger.log(logLvls.Error, "Error examining database import scheduled task");
                    animate = false;
                    MessageBox.Show(displaymsg, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    animate = true;
                }
            }
            else
            {
                // no op cron fixup for win2k3+xp and enable cron
                cronErroredAlter = false;
                enableCron(cronErroredAlter);
            }

            #endregion

            #region Finish Upgrade

            // Progress goes to maximum on both the warning and the clean completion path.
            maxProgress();

            // For example, if Apache fails on port 443 and backend 1 fails, details lists the
            // Apache port, then "ports 6670 for backend services 1", then every collected
            // exception message.
            if (messages.Count != 0 || e_apache_port.Length != 0 || e_backends.Length != 0)
            {
                string details= Environment.NewLine;

                if (e_apache_port.Length != 0) details += "Unable to connect to port " + e_apache_port + " for Apache." + Environment.NewLine;
                if (e_backends.Length != 0) details += "Unable to connect to ports " +
                    e_backend_ports + " for backend services " + e_backends + "." + Environment.NewLine;
                details += "The error was:" + Environment.NewLine;
                foreach (string m in messages) details += m + Environment.NewLine;


                // some messages had problems
                logger.log(logLvls.Warn, UPGRADE_SUCCESS+newVersion+UPGRADE_SUCCESS2+details);
                logger.log(logLvls.Warn, @"Upgrade Complete, system offline");
                MessageBox.Show(UPGRADE_SUCCESS + newVersion + UPGRADE_SUCCESS2 + details, "Upgrade Complete",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else
            {
                // it all worked out!
                logger.log(logLvls.Info, UPGRADE_SUCCESS+newVersion+UPGRADE_SUCCESS2);
                logger.log(logLvls.Info, @"Upgrade Complete");
                MessageBox.Show(UPGRADE_SUCCESS + newVersion + UPGRADE_SUCCESS2, "Upgrade Complete",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            // Only reached when nothing has aborted: Yes is enabled and focused, and result is set
            // to 0.
            setButtonEnabled(buttonYes, true);
            selectButton(buttonYes);
            result = 0;

            return 0;
            #endregion
            #endregion
        }

        /// <summary>
        /// Runs a single statement with one named parameter and no timeout; a null value is sent as
        /// DBNull, and the command is disposed even if execution throws.
        /// </summary>
        private static void runParameterizedSQL(string sql, string paramName, string paramValue, SqlConnection dbc)
        {
            using (SqlCommand cmd = new SqlCommand(sql, dbc))
            {
                cmd.CommandTimeout = SQL_QUERY_TIMEOUT;
                cmd.Parameters.AddWithValue(paramName, (object)paramValue ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns true when the task change fails and false when it succeeds; after a successful
        /// change the old cron.bat is deleted, and any failure to delete it is ignored.
        /// </summary>
        private bool alterCron12(string cmd, out string outstr, out string errstr)
        {
            string cronScript = Util.buildCronScriptRunner(rubyExe, railsroot, @"lib\cron_dynamic.rb");
            // /change keeps the task named CRON_TASK but points /tr at the new runner script and
            // sets /RU and /RP to the service account and its quoted password.
            string cronAlterArgs = "/change /tn \"" + CRON_TASK + "\" /tr "+cronScript+" /RU \"" + NTDomain + "\\" + NTUser + "\" /RP " + Configurator.quoteArg(NTPassword);
            int rtn = runCmd("Silencing database import scheduled task", cmd, cronAlterArgs, out outstr, out errstr);
            if (rtn == 0)
            { // success, so rm old cron script
                try
                {
                    string oldscript = railsroot + @"\lib\cron.bat";
                    if (File.Exists(oldscript)) File.Delete(oldscript);
                }
                catch (Exception) { }
            }
            else return true;
            return false; // no error
        }

        /// <summary>
        /// err_alter only extends the error text; enabling is attempted whether or not the earlier
        /// definition change failed.
        /// </summary>
        private void enableCron(bool err_alter)
        {
            bool success;
            if (setCronEnabled(true, out success) != 0)
            {
                string displaymsg = "There was an error enabling the database import scheduled task.  " +
                    "Regularly scheduled data imports will not occur until the scheduled task is manually created.";
                if (err_alter) displaymsg += Environment.NewLine+"There was an additional error when attempting to change the task definition.";
                displaymsg += Environment.NewLine+"Details of the failed command will be in the file PostUpgrade.log";
                logger.log(logLvls.Error, displaymsg);
                logger.log(logLvls.Error, "Error re-enabling database import scheduled task");
                animate = false;
                MessageBox.Show(displaymsg, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                animate = true;
            }
        }

        /// <summary>
        /// Returns 2 and leaves only the No button enabled; a null message is replaced by "Unknown
        /// error", so the dialog always has text to show.
        /// </summary>
        private int abortScript(string message)
        {
            if (message == null) message="Unknown error";

            maxProgress();

            logger.log(logLvls.Error, message);
            logger.log(logLvls.Error, @"Upgrade failed.");

            MessageBox.Show(UPGRADE_FAILED + Environment.NewLine+Environment.NewLine + message, "Upgrade Failed!",
                MessageBoxButtons.OK, MessageBoxIcon.Error);

            setButtonEnabled(buttonNo, true);
            setButtonEnabled(buttonYes, false);
            selectButton(buttonNo);
            result = 2;
            return result;
        }

        /// <summary>
        /// Polls in steps of min(maxWait, 1000) ms: with 30000 that is up to 30 checks, one second
        /// apart. It returns 0 when the service is gone or was never present, and 1 when it still
        /// exists after the wait; with maxWait 0 it returns 1 at once for an existing service.
        /// </summary>
        private int waitForServiceDeletion(string procname, int maxWait)
        {
            bool bExists = Util.doesServiceExist(scExe, railsroot, procname);

            int step = Math.Min(maxWait, 1000);
            int waitTotal=0;
            if (bExists)
            {
                while (bExists && waitTotal<maxWait)
                {
                    Thread.Sleep(step);
                    waitTotal += step;
                    bExists = Util.doesServiceExist(scExe, railsroot, procname);
                }
                if (bExists) return 1;
                else return 0;
            }
            // well, we can't really do anything, so just play along
            return 0;
        }

        #endregion public methods

        #region local events

        /// <summary>
        /// Defers entirely to the base class's Shown handler.
        /// </summary>
        protected override void Upgrade_Show(object sender, EventArgs e)
        {
            base.Upgrade_Show(sender, e);
            return;
        }

        #endregion local events

        #region Windows Form Designer generated code

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // The database connection opened by WorkScript is closed here, whether disposing is
            // true or false.
            if (dbc != null) dbc.Close();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: it leaves progressLabel reading "Upgrade Canceled", which the
        /// constructor then replaces, and wires Shown to Upgrade_Show.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = 
                new System.ComponentModel.ComponentResourceManager(typeof(PostUpgrade));
            this.SuspendLayout();
            // 
            // progressBar
            // 
            this.progressBar.Value = 100;
            // 
            // messageLog
            // 
            this.messageLog.Text = resources.GetString("messageLog.Text");
            // 
            // progressLabel
            // 
            this.progressLabel.Text = "Upgrade Canceled";
            // 
            // PostUpgrade
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.ClientSize = new System.Drawing.Size(632, 453);
            this.Name = "PostUpgrade";
            this.Shown += new System.EventHandler(this.Upgrade_Show);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
