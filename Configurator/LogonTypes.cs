namespace Configurator
{
    // advapi32 LogonUser's dwLogonType and dwLogonProvider
    enum LogonType
    {
        /// <summary>
        /// The values must equal the Win32 constants of the same names.
        /// </summary>
        LOGON32_LOGON_INTERACTIVE = 2
    }

    enum LogonProvider
    {
        LOGON32_PROVIDER_DEFAULT = 0
    }
}
