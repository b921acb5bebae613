/*
 * Starts either the post-upgrade form, when the first argument is /upgrade in any letter case, or
 * the configuration wizard, and returns the upgrade form's result or 0 as the exit code. It also
 * holds static helpers that the wizard and upgrade code share: opening keys under
 * HKLM\SOFTWARE\BigFix, locking the product key's access list, granting one account access, and
 * reading the assembly version. restrictRegistryKey replaces the key's access list, so
 * allowRegistryKey has to be called after it, or the account's rule is dropped.
 */
using System;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Configurator
{
    static class Program
    {
        public const string APACHE_SVC = "ElteVia DSS Apache";
        public const string BF_CONF_REGKEY_NAME = "ElteVia DSS Configurator";
        public const string VERSION_KEY = "Version";
        public const int NUM_MONGREL_THREADS = 4;   // backend services listen on 6671 and down
        public const string WARN_REGISTRY_PERMS = "The permissions of the product's registry key could not be set.  " +
            "It should be readable only by administrators and the service account.";
        private const string BF_REGKEY = @"SOFTWARE\BigFix\";
        private const string REGKEY_NAME = "ElteVia DSS";

        public enum DBEXISTS { STOP, REPLACE }

        /// <summary>
        /// Runs the configuration wizard, or with /upgrade the upgrade.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Only the first argument is checked, and ToLower lets "/UPGRADE" match too; any other
            // argument starts the wizard.
            if (args.Length > 0 && args[0].ToLower() == "/upgrade")
            {
                PostUpgrade upgrade = new PostUpgrade();
                Application.Run(upgrade);
                // The form's result is read after Application.Run returns, that is, once the form
                // has closed.
                return upgrade.result;
            }

            Configurator configurator = new Configurator();
            // If the wizard form is already disposed when its constructor returns, no message loop
            // runs, and the savesettings check below still decides whether settings are saved.
            if (!configurator.IsDisposed)
                Application.Run(configurator);
            // Unless the wizard sets savesettings, changes made to the per-user settings during
            // this run are not written.
            if (configurator.savesettings)
                Properties.Settings.Default.Save();
            return 0;
        }

        public static RegistryKey getBFRegistryKey(string name)
        {
            // Opened read-only; BF_REGKEY already ends in a backslash, so name is appended
            // directly.
            return Registry.LocalMachine.OpenSubKey(BF_REGKEY + name);
        }

        /// <summary>
        /// The product's registry key, writable: "Root Directory", the version and text_subs.
        /// </summary>
        public static RegistryKey getRegistryKey()
        {
            // The true argument opens the key writable, which callers need to set values and
            // access rules.
            RegistryKey key = Registry.LocalMachine.OpenSubKey(BF_REGKEY + REGKEY_NAME, true);
            if (key == null)
                throw new Exception("Registry key HKLM\\" + BF_REGKEY + REGKEY_NAME + " not found.");
            return key;
        }

        /// <summary>
        /// Leaves the key to administrators and the system account only.
        /// </summary>
        public static void restrictRegistryKey(RegistryKey key)
        {
            RegistrySecurity rs = new RegistrySecurity();
            // Protects the key from inherited rules and keeps none of them, so after
            // SetAccessControl only the two rules below remain.
            rs.SetAccessRuleProtection(true, false);
            // ContainerInherit passes the rule on to subkeys.
            rs.AddAccessRule(new RegistryAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                RegistryRights.FullControl, InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
            rs.AddAccessRule(new RegistryAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                RegistryRights.FullControl, InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
            key.SetAccessControl(rs);
        }

        /// <summary>
        /// Lets the service account read and write the key.
        /// </summary>
        public static void allowRegistryKey(RegistryKey key, string domain, string user)
        {
            // Starts from the key's current rules, so whatever restrictRegistryKey left stays and
            // one rule is added.
            RegistrySecurity rs = key.GetAccessControl();
            rs.AddAccessRule(new RegistryAccessRule(domain + "\\" + user,
                RegistryRights.FullControl, InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
            key.SetAccessControl(rs);
        }

        public static string getMyVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }
    }
}
