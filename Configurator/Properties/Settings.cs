/*
 * Per-user settings of the wizard, kept in one shared synchronized instance. Each property reads
 * and writes the base class's value store under its own name. The DefaultSettingValue applies
 * until a value is set. Values reach disk only when Save is called, which Program.Main does when
 * the wizard sets savesettings. Two database connections are described: the product's (DB*) and a
 * second one (WR*, default name BESReporting). There is also the NT account and the web server's
 * ports and certificate.
 */
using System.Configuration;

namespace Configurator.Properties
{
    /// <summary>
    /// The wizard's settings, per user; their defaults are also in the app config.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized makes access to the one instance that Default returns thread-safe.
        /// </summary>
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// The tests show getDBBehavior turning "stop" in any letter case into DBEXISTS.STOP and
        /// every other value into REPLACE.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("stop")]
        public string OnExistingDB
        {
            get { return (string)this["OnExistingDB"]; }
            set { this["OnExistingDB"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool Automate
        {
            get { return (bool)this["Automate"]; }
            set { this["Automate"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool StopIfPortUsed
        {
            get { return (bool)this["StopIfPortUsed"]; }
            set { this["StopIfPortUsed"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string NTDomain
        {
            get { return (string)this["NTDomain"]; }
            set { this["NTDomain"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string NTUsername
        {
            get { return (string)this["NTUsername"]; }
            set { this["NTUsername"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string NTPassword
        {
            get { return (string)this["NTPassword"]; }
            set { this["NTPassword"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool UseWebReports
        {
            get { return (bool)this["UseWebReports"]; }
            set { this["UseWebReports"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string DBHost
        {
            get { return (string)this["DBHost"]; }
            set { this["DBHost"] = value; }
        }

        /// <summary>
        /// Default database name for the product; the WR* settings default to BESReporting instead.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("DSS")]
        public string DBName
        {
            get { return (string)this["DBName"]; }
            set { this["DBName"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string DBUser
        {
            get { return (string)this["DBUser"]; }
            set { this["DBUser"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string DBPassword
        {
            get { return (string)this["DBPassword"]; }
            set { this["DBPassword"] = value; }
        }

        /// <summary>
        /// Defaults to True; the tests' pages clear the matching check box and give a username and
        /// password instead.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool UseNTAuth
        {
            get { return (bool)this["UseNTAuth"]; }
            set { this["UseNTAuth"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string WRDBHost
        {
            get { return (string)this["WRDBHost"]; }
            set { this["WRDBHost"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("BESReporting")]
        public string WRDBName
        {
            get { return (string)this["WRDBName"]; }
            set { this["WRDBName"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string WRDBUser
        {
            get { return (string)this["WRDBUser"]; }
            set { this["WRDBUser"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string WRDBPassword
        {
            get { return (string)this["WRDBPassword"]; }
            set { this["WRDBPassword"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool WRUseNTAuth
        {
            get { return (bool)this["WRUseNTAuth"]; }
            set { this["WRUseNTAuth"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool UseSSL
        {
            get { return (bool)this["UseSSL"]; }
            set { this["UseSSL"] = value; }
        }

        /// <summary>
        /// Ports are kept as strings, "80" and "443" by default, so they are parsed where they are
        /// used.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("80")]
        public string HTTPPort
        {
            get { return (string)this["HTTPPort"]; }
            set { this["HTTPPort"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("443")]
        public string HTTPSPort
        {
            get { return (string)this["HTTPSPort"]; }
            set { this["HTTPSPort"] = value; }
        }

        /// <summary>
        /// Empty until the wizard sets a certificate path.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string SSLCertPath
        {
            get { return (string)this["SSLCertPath"]; }
            set { this["SSLCertPath"] = value; }
        }
    }
}
