/*
 * Helper routines for a configurator: running external commands, checking the OS version,
 * impersonating a Windows account, granting LSA logon rights, reading a service's logon account,
 * and testing and building SQL Server databases. Every member is static and no mutable state is
 * kept between calls; results come back as return values and out parameters, and most test methods
 * report failure as false plus an error message rather than by throwing. The database checks run
 * in stages: testWRDB or testDSSDB calls testSqlConnection, then testSqlConnectionTCP, then
 * dbExists, all built on openSqlConnection. createDatabase then drops and recreates the target,
 * runs script files split at go lines with placeholder substitution, and records a version row.
 * beginImpersonation must be paired with endImpersonation using the same token and context it
 * returned.
 */
using System;
using System.Collections;
using System.Text;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.Security.Principal;
using System.Diagnostics;
using Microsoft.Win32;
using System.Security.AccessControl;
using System.Data;
using System.IO;
using System.Threading;
using Configurator.Properties;
using System.Runtime.InteropServices;
using System.Reflection;

namespace Configurator
{
    /// <summary>
    /// Static helpers with nested interop layouts; the P/Invoke declarations below are only reached
    /// through the wrapper methods in this class.
    /// </summary>
    class Util
    {
        /// <summary>
        /// Managed mirror of the Win32 service configuration record; it is a class so
        /// Marshal.PtrToStructure can fill an existing instance, and the string fields are read
        /// from pointers that lie inside the same buffer QueryServiceConfig fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class QUERY_SERVICE_CONFIG
        {
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 dwServiceType;
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 dwStartType;
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 dwErrorControl;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpBinaryPathName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpLoadOrderGroup;
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 dwTagID;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpDependencies;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpServiceStartName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpDisplayName;
        }

        /// <summary>
        /// Managed mirror of the extended version record; szCSDVersion is an inline 128-character
        /// array, and dwOSVersionInfoSize must be set before the call so the API knows the extended
        /// layout is wanted.
        /// </summary>
        public struct OSVERSIONINFOEX
        {
            public int dwOSVersionInfoSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
            public short wServicePackMajor;
            public short wServicePackMinor;
            public short wSuiteMask;
            public byte wProductType;
            public byte wReserved;

            public const int VER_NT_WORKSTATION = 1;
            public const int VER_NT_DOMAIN_CONTROLLER = 2;
            public const int VER_NT_SERVER = 3;
        }

        /// <summary>
        /// Returns nonzero on success; GetOSVersionInfo ignores the result and returns whatever the
        /// structure holds afterwards.
        /// </summary>
        [DllImport("kernel32.Dll")]
        public static extern short GetVersionEx(ref OSVERSIONINFOEX o);

        /// <summary>
        /// On success the new logon token is written to phToken; SetLastError lets
        /// Marshal.GetLastWin32Error report the reason for a false result.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool LogonUser(String lpszUsername, String lpszDomain, String lpszPassword,
            int dwLogonType, int dwLogonProvider, ref IntPtr phToken);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        extern static bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Used in the two-call pattern in grantRights: a first call with no buffer reports the
        /// needed SID size in cbsid.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool LookupAccountName(string lpSystemName, string lpAccountName, IntPtr psid, ref int cbsid, StringBuilder domainName, ref int cbdomainLength, ref int use);

        /// <summary>
        /// Returns an NTSTATUS value, which callers convert with LsaNtStatusToWinError before
        /// testing it.
        /// </summary>
        [DllImport("advapi32.dll", PreserveSig = true)]
        private static extern uint LsaOpenPolicy(ref LSA_UNICODE_STRING SystemName, ref LSA_OBJECT_ATTRIBUTES ObjectAttributes, int DesiredAccess, out IntPtr PolicyHandle);

        [DllImport("advapi32.dll", SetLastError = true, PreserveSig = true)]
        static extern long LsaAddAccountRights(IntPtr PolicyHandle, IntPtr AccountSid, LSA_UNICODE_STRING[] UserRights, long CountOfRights);

        [DllImport("advapi32.dll")]
        static extern long LsaNtStatusToWinError(long status);

        [DllImport("advapi32.dll")]
        static extern long LsaClose(IntPtr ObjectHandle);

        [DllImport("kernel32.dll")]
        static extern int GetLastError();

        [DllImport("advapi32")]
        public static extern void FreeSid(IntPtr pSid);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool QueryServiceConfig(IntPtr hService, IntPtr intPtrQueryConfig, UInt32 cbBufSize, out UInt32 pcbBytesNeeded);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr OpenSCManager(string lpMachineName, string lpDatabaseName, UInt32 dwDesiredAccess);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, UInt32 dwDesiredAccess);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool CloseServiceHandle(IntPtr hSCObject);

        /// <summary>
        /// Access masks passed to OpenSCManager and OpenService in getServiceStartName; a
        /// SqlCommand timeout of 0 means no time limit, the same value the SQL helpers below set
        /// directly.
        /// </summary>
        const int SC_MANAGER_ALL_ACCESS = 0x000F003F;
        const int SERVICE_QUERY_CONFIG = 0x00000001;
        const int SQL_QUERY_TIMEOUT = 0;

        /// <summary>
        /// Starts the command with both streams redirected, then begins asynchronous reads with no
        /// handlers attached so the pipes keep draining and the output is discarded, which stops
        /// the child from blocking on a full pipe.
        /// </summary>
        public static int execCmd(string cmd, string args)
        {
            Process proc;
            Util.execCmd(cmd, args, out proc, null);
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();
            // 15 * 60 * 1000 = 900,000 ms, a 15-minute limit; if the process is still running
            // afterwards, reading ExitCode throws InvalidOperationException.
            proc.WaitForExit(15 * 60 * 1000);
            return proc.ExitCode;
        }

        /// <summary>
        /// Runs the command and returns its exit code along with the complete standard output and
        /// standard error text; workdir is the directory the child starts in.
        /// </summary>
        public static int execCmd(string cmd, string args, out string errstr, out string outstr, string workdir)
        {
            Process proc;
            Util.execCmd(cmd, args, out proc, workdir);

            //reading of stdout and stderr must be done in separate threads and *concurrently* or one will stall and the proc will hang (to avoid fill buffer)
            StreamReader errorReader = proc.StandardError;
            StreamReader outputReader = proc.StandardOutput;
            string outtemp = "";
            string errtemp = "";
            // Each reader runs to end of stream on its own thread; the lambdas write to the
            // captured locals, which are read only after Join, so the values are complete.
            Thread outputThread = new Thread(() => { outtemp = outputReader.ReadToEnd(); outputReader.Close(); });
            Thread errorThread = new Thread(() => { errtemp = errorReader.ReadToEnd(); errorReader.Close(); });
            outputThread.Start();
            errorThread.Start();
            // Both joins return only once the child has closed its pipes, normally at exit, so the
            // WaitForExit below is mostly a final wait for the process to end.
            outputThread.Join();
            errorThread.Join();
            outstr = outtemp;
            errstr = errtemp;
            proc.WaitForExit(15 * 60 * 1000);
            //when proc.WaitForExit() returns and outputThread and errorThread issued a join command, knows readers were closed already...

            return proc.ExitCode;
        }

        /// <summary>
        /// Shared launcher: UseShellExecute must be false for redirection to work, and the caller
        /// receives a started process whose redirected stdout and stderr it must drain. A null
        /// workdir, as the two-argument overload passes, leaves the current directory in effect.
        /// </summary>
        public static void execCmd(string cmd, string args, out Process proc, string workdir)
        {
            ProcessStartInfo info = new ProcessStartInfo(cmd, args);
            info.WorkingDirectory = workdir;
            info.UseShellExecute = false;
            info.ErrorDialog = false;
            info.RedirectStandardError = true;
            info.CreateNoWindow = true;
            info.RedirectStandardOutput = true;

            proc = new Process();
            proc.StartInfo = info;
            proc.Start();
        }

        /// <summary>
        /// Launches without redirecting any stream, so nothing has to be drained, waits up to 10 *
        /// 60 * 1000 = 600,000 ms, and returns the exit code.
        /// </summary>
        public static int execCmdNoRedir(string cmd, string args, string workdir)
        {
            Process proc = new Process();

            ProcessStartInfo info = new ProcessStartInfo(cmd, args);
            info.WorkingDirectory = workdir;
            info.ErrorDialog = false;

            proc.StartInfo = info;

            proc.Start();
            proc.WaitForExit(10 * 60 * 1000);
            return proc.ExitCode;
        }

        /// <summary>
        /// Fills the extended version record; setting the size field first is what makes the API
        /// return the service pack and product type fields.
        /// </summary>
        public static OSVERSIONINFOEX GetOSVersionInfo()
        {
            OSVERSIONINFOEX osvi = new OSVERSIONINFOEX();
            osvi.dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFOEX));
            GetVersionEx(ref osvi);
            return osvi;
        }

        /// <summary>
        /// Shows a warning dialog when any of three tests fails: the platform is not NT, the
        /// version is not 5.2, 6.0 or 6.1, or the product type is workstation. For example, 6.1 on
        /// a server gives no warning, while 6.1 on a workstation does.
        /// </summary>
        public static void warnIfUnsupportedOS()
        {
            OperatingSystem osInfo = Environment.OSVersion;
            Version v = osInfo.Version;

            bool showError = false;

            if (osInfo.Platform != PlatformID.Win32NT)
                showError = true;

            if (!(v.Major == 5 && v.Minor == 2) &&
               !(v.Major == 6 && v.Minor == 0) &&
               !(v.Major == 6 && v.Minor == 1))
                showError = true;

            int wProductType = GetOSVersionInfo().wProductType;
            if (wProductType == OSVERSIONINFOEX.VER_NT_WORKSTATION)
                showError = true;

            if (showError)
            {
                // The registry is read only when a warning is about to be shown, to put the
                // product name in the message.
                RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", RegistryKeyPermissionCheck.Default, RegistryRights.ExecuteKey);
                string currentVersion = rk.GetValue("ProductName").ToString();
                string msg = "Warning: You are installing this software on an unsupported operating system.  " +
                    "Taltavel Endpoint Manager for Software Usage Analysis supports installation on Windows Server 2003 and Windows Server 2008.  " +
                    "Please proceed at your own risk.  " +
                    "Your operating system is:" + Environment.NewLine +
                    currentVersion;
                MessageBox.Show(msg, "Unsupported OS", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// True only when the major version is at most 5 and the minor is below 2: 5.1 gives true,
        /// while 5.2 and 6.0 give false.
        /// </summary>
        internal static bool isWinXP()
        {
            if (Environment.OSVersion.Version.Major > 5 || Environment.OSVersion.Version.Minor >= 2)
                return false;
            else
                return true;
        }

        //http://support.microsoft.com/kb/306158/en-us
        public static bool beginImpersonation(string name, string domain, string password, out IntPtr tokenHandle, out WindowsImpersonationContext impersonatedUser, out string error)
        {
            // Logs the account on interactively, wraps the token in a WindowsIdentity and
            // impersonates it on the current thread. On any failure it closes the token, clears
            // both outputs and returns false with the message, so the caller only needs
            // endImpersonation after a true result.
            error = "";
            tokenHandle = IntPtr.Zero;

            try
            {
                bool returnValue = LogonUser(
                    name,
                    domain,
                    password,
                    (int)LogonType.LOGON32_LOGON_INTERACTIVE,
                    (int)LogonProvider.LOGON32_PROVIDER_DEFAULT,
                    ref tokenHandle);

                if (!returnValue)
                {
                    // The Win32Exception is built only to turn the last error code into its system
                    // message text.
                    System.ComponentModel.Win32Exception ex = new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                    throw new Exception("Error code " + Marshal.GetLastWin32Error() + ": " + ex.Message);
                }

                WindowsIdentity identity = new WindowsIdentity(tokenHandle);
                impersonatedUser = identity.Impersonate();
            }
            catch (Exception e)
            {
                // Closes the token only when LogonUser produced one, so it is released on the
                // failure path as well.
                if (tokenHandle != IntPtr.Zero) CloseHandle(tokenHandle);
                tokenHandle = IntPtr.Zero;
                impersonatedUser = null;
                error = e.Message;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reverts the thread to its own identity before closing the token; the null and zero
        /// checks allow it to be called with the cleared values a failed beginImpersonation
        /// returns.
        /// </summary>
        public static void endImpersonation(ref IntPtr tokenHandle, ref WindowsImpersonationContext impersonatedUser)
        {
            if (impersonatedUser != null)
                impersonatedUser.Undo();
            if (tokenHandle != IntPtr.Zero)
                CloseHandle(tokenHandle);
        }

        //SeServiceLogonRight for sql server 2005
        //SeBatchLogonRight for sql server 2000

        public static long grantRights(string name, string domain)
        {
            // Looks up the account SID with two calls: the first passes a zero-size buffer and
            // receives the needed size in cbSid, which then sizes the allocation for the second.
            // It grants SeServiceLogonRight, then SeBatchLogonRight only if the first grant
            // succeeded, and returns 0 on success.
            try
            {
                IntPtr pSID = IntPtr.Zero;
                int cbSid = 0;
                int cchDomainName = name.Length;
                StringBuilder domainName = new StringBuilder();
                int peUse = 0;

                LookupAccountName(string.Empty, name, pSID, ref cbSid, domainName, ref cchDomainName, ref peUse);
                pSID = Marshal.AllocHGlobal(cbSid);
                LookupAccountName(string.Empty, name, pSID, ref cbSid, domainName, ref cchDomainName, ref peUse);

                //http://msdn.microsoft.com/en-us/library/ms813616.aspx
                long status = grantLSARight(ref pSID, "SeServiceLogonRight");
                if (status == 0)
                {
                    status = grantLSARight(ref pSID, "SeBatchLogonRight");
                }

                Marshal.FreeHGlobal(pSID);
                // (1L << 16) - 1 = 0xFFFF keeps only the low 16 bits of the error; for example
                // 0x00010005 becomes 5. Any exception above skips this and returns 1.
                return status & ((1L << 16) - 1);
            }
            catch
            {
            }
            return 1;
        }

        /// <summary>
        /// Grants one named right to the SID on the local policy store: it opens the policy, adds
        /// the right, closes the policy and frees the string buffer. The result is the Win32 code
        /// of whichever LSA step ran last.
        /// </summary>
        private static long grantLSARight(ref IntPtr sid, string right)
        {
            long winErrorCode = 0;
            LSA_UNICODE_STRING[] ur = new LSA_UNICODE_STRING[1];
            ur[0] = new LSA_UNICODE_STRING();
            ur[0].Buffer = Marshal.StringToHGlobalUni(right);
            // Length counts bytes without a terminator and MaximumLength includes it:
            // SeServiceLogonRight has 19 characters, giving 38 and 40.
            ur[0].Length = (ushort)(right.Length * 2);
            ur[0].MaximumLength = (ushort)((right.Length + 1) * 2);

            // 0x1FFF is the OR of all thirteen flags in LSA_AccessPolicy, from 0x1 through 0x1000.
            int POLICY_ALL_ACCESS = 0x00001FFF;
            LSA_OBJECT_ATTRIBUTES o;
            o = new LSA_OBJECT_ATTRIBUTES();
            o.Length = 0;
            o.RootDirectory = IntPtr.Zero;
            o.Attributes = 0;
            o.SecurityDescriptor = IntPtr.Zero;
            o.SecurityQualityOfService = IntPtr.Zero;
            // A SystemName with a null buffer selects the local machine's policy.
            LSA_UNICODE_STRING s = new LSA_UNICODE_STRING();
            IntPtr lsaHandle = IntPtr.Zero;
            uint res = LsaOpenPolicy(ref s, ref o, POLICY_ALL_ACCESS, out lsaHandle);
            winErrorCode = LsaNtStatusToWinError((long)res);
            // The right is added only when opening the policy gave a zero low 16 bits; otherwise
            // the open error is what is returned.
            if ((winErrorCode & 0xFFFF) == 0)
            {
                long res2 = LsaAddAccountRights(lsaHandle, sid, ur, 1);
                winErrorCode = LsaNtStatusToWinError((long)res2);
                LsaClose(lsaHandle);
            }
            Marshal.FreeHGlobal(ur[0].Buffer);
            return winErrorCode;
        }

        /// <summary>
        /// Counted UTF-16 string as LSA expects: the lengths are in bytes and Buffer points to
        /// unmanaged memory the caller frees.
        /// </summary>
        private struct LSA_UNICODE_STRING
        {
            public UInt16 Length;
            public UInt16 MaximumLength;
            public IntPtr Buffer;
        }

        /// <summary>
        /// Object attributes for LsaOpenPolicy; grantLSARight passes it with every field zeroed.
        /// </summary>
        private struct LSA_OBJECT_ATTRIBUTES
        {
            public int Length;
            public IntPtr RootDirectory;
            public LSA_UNICODE_STRING ObjectName;
            public uint Attributes;
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;
        }

        /// <summary>
        /// Policy access bits; the POLICY_ALL_ACCESS value in grantLSARight equals all of them
        /// combined.
        /// </summary>
        private enum LSA_AccessPolicy : long
        {
            POLICY_VIEW_LOCAL_INFORMATION = 0x00000001L,
            POLICY_VIEW_AUDIT_INFORMATION = 0x00000002L,
            POLICY_GET_PRIVATE_INFORMATION = 0x00000004L,
            POLICY_TRUST_ADMIN = 0x00000008L,
            POLICY_CREATE_ACCOUNT = 0x00000010L,
            POLICY_CREATE_SECRET = 0x00000020L,
            POLICY_CREATE_PRIVILEGE = 0x00000040L,
            POLICY_SET_DEFAULT_QUOTA_LIMITS = 0x00000080L,
            POLICY_SET_AUDIT_REQUIREMENTS = 0x00000100L,
            POLICY_AUDIT_LOG_ADMIN = 0x00000200L,
            POLICY_SERVER_ADMIN = 0x00000400L,
            POLICY_LOOKUP_NAMES = 0x00000800L,
            POLICY_NOTIFICATION = 0x00001000L
        }

        /// <summary>
        /// Returns the account a service runs under by querying its configuration through the
        /// service control manager. Either open failing throws ExternalException, closing the
        /// manager handle first if it was already open.
        /// </summary>
        public static string getServiceStartName(string serviceName)
        {
            IntPtr hSCM = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
            if (hSCM == IntPtr.Zero)
            {
                throw new ExternalException("Error OpenSCManager\n");
            }
            IntPtr hSvc = OpenService(hSCM, serviceName, SERVICE_QUERY_CONFIG);
            if (hSvc == IntPtr.Zero)
            {
                CloseServiceHandle(hSCM);
                throw new ExternalException("Error OpenService\n");
            }
            UInt32 dwBytesNeeded = 0;

            // The configuration is read into a fixed 0x1000 = 4096-byte buffer; the record is
            // followed in that buffer by the strings its pointer fields refer to.
            IntPtr lpBlob = Marshal.AllocHGlobal(4096);
            bool succeeded = QueryServiceConfig(hSvc, lpBlob, 0x1000, out dwBytesNeeded);

            QUERY_SERVICE_CONFIG qsc = new QUERY_SERVICE_CONFIG();
            // The strings are copied into the managed object here, which is why the buffer can
            // only be freed after this call.
            Marshal.PtrToStructure(lpBlob, qsc);
            Marshal.FreeHGlobal(lpBlob);

            succeeded &= CloseServiceHandle(hSvc);
            succeeded &= CloseServiceHandle(hSCM);
            return qsc.lpServiceStartName;
        }

        /// <summary>
        /// Runs the given sc executable with query and the quoted name, and reports whether that
        /// name appears anywhere in standard output as a plain substring.
        /// </summary>
        public static bool doesServiceExist(string scExe, string railsroot, string procname)
        {
            string outstr, errstr;
            Util.execCmd(scExe, "query \"" + procname + "\"", out errstr, out outstr, railsroot);

            return outstr.Contains(procname);
        }

        /// <summary>
        /// A table counts as usable when selecting one row from it succeeds; any exception returns
        /// false with its message in err.
        /// </summary>
        private static bool tableExists(SqlConnection conn, string tablename, out string err)
        {
            err = null;
            SqlCommand cmd = new SqlCommand("select top 1 * from " + tablename, conn);
            try { cmd.ExecuteReader().Close(); }
            catch (Exception e)
            {
                err = e.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Opens a connection to master (the four-argument overload), checks the database and
        /// closes the connection again; connection errors propagate to the caller.
        /// </summary>
        public static bool dbExists(string dbname, string host, bool sspi, string username, string password)
        {
            bool exists;
            SqlConnection conn = openSqlConnection(host, sspi, username, password);
            exists = dbExists(conn, dbname);
            conn.Close();
            return exists;
        }

        /// <summary>
        /// Reports existence by switching the open connection to dbname and running select 1; any
        /// failure means false. The finally block switches back, so the caller's connection ends on
        /// its original database.
        /// </summary>
        public static bool dbExists(SqlConnection conn, String dbname)
        {
            String olddb = conn.Database;
            SqlCommand cmd = new SqlCommand("select 1", conn);
            try
            {
                conn.ChangeDatabase(dbname);
                cmd.ExecuteNonQuery();
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                conn.ChangeDatabase(olddb);
            }
            return true;
        }

        //called 1st
        public static bool testWRDB(DBConnPage sender, out string err)
        {
            if (!testSqlConnection(sender, false, out err))
                return false;
            if (!testSqlConnectionTCP(sender, false, out err)) //verify TCP connection string given worked OK...
                return false;

            if (!dbExists(sender.database, sender.server, sender.sspi, sender.username, sender.password))
            {
                err = "The database " + sender.database + " does not exist!";
                return false;
            }

            SqlConnection conn = null;
            try { conn = openSqlConnection(sender.server, sender.sspi, sender.username, sender.password, sender.database); }
            catch (Exception e) { err = e.Message; return false; }

            string t_err;
            if (!tableExists(conn, "users", out t_err))
            {
                err = "Unable to use database " + sender.database + ".  Ensure that it is a Taltavel Endpoint Manager Web Reports database and that you have permission to read it.  The error was: " + Environment.NewLine + t_err;
                conn.Close();
                return false;
            }

            conn.Close();
            return true;
        }

        //2nd
        public static bool testDSSDB(DBConnPage sender, out string err, out bool exists, Program.DBEXISTS ifexists)
        {
            exists = false;
            if (!testSqlConnection(sender, true, out err)) return false;
            if (!testSqlConnectionTCP(sender, true, out err)) return false; //verify TCP connection string given worked OK...
            if (!testSqlConfiguration(sender.server, sender.sspi, sender.username, sender.password, out err)) return false;

            if (dbExists(sender.database, sender.server, sender.sspi, sender.username, sender.password))
            {
                exists = true;
                switch (ifexists)
                {
                    case Program.DBEXISTS.STOP: err = "The database " + sender.database + " already exists!"; return false;
                    case Program.DBEXISTS.REPLACE:
                    default: break;
                }
            }
            return true;
        }

        /// <summary>
        /// Connects to master and fails if any server setting has a value different from its value
        /// in use, listing the setting names in err; min server memory (MB) is excluded from the
        /// check.
        /// </summary>
        public static bool testSqlConfiguration(string server, bool sspi, string username, string password, out string err)
        {
            err = null;

            //test connection to MASTER
            SqlConnection conn;
            try
            {
                conn = Util.openSqlConnection(server, sspi, username, password, "master");

                //ignore these uncommitted settings        
                //admin: min server mem,
                string whereSkipClauses = " AND name NOT IN ('min server memory (MB)') ";

                //What RECONFIGURE does => http://msdn.microsoft.com/en-us/library/ms176069.aspx
                string CHECKSQL = "SELECT name FROM sys.configurations WHERE value != value_in_use " + whereSkipClauses + " ORDER BY name";
                SqlCommand checkCmd = new SqlCommand(CHECKSQL, conn);
                try
                {
                    using (SqlDataReader dr = checkCmd.ExecuteReader())
                    {
                        if (dr.HasRows)
                        {
                            // The error text is built up front and each differing setting name is
                            // appended on its own line by the loop below.
                            err = "There is a pre-existing configuration problem with your SQL Server.  One or more system settings was changed by the database administrator but not commited." +
                                "Installation cannot be completed until your SQL Server configuration has been commited by issuing the RECONFIGURE command.  Please contact your database administrator for assistance." + Environment.NewLine +
                                "The uncommited settings are named:";
                            while (dr.Read())
                            {
                                err += Environment.NewLine;
                                err += dr.GetString(0); //for the setting whose value is not being used
                            }

                            conn.Close();
                            return false;
                        }
                    }
                }
                catch (Exception e)
                {
                    err = e.Message;
                    conn.Close();
                    return false;
                }
            }
            catch (Exception e)
            {
                err = e.Message;
                return false;
            }
            conn.Close();

            return true;
        }
        //test connection to db & check config params
        public static bool testSqlConnection(DBConnPage sender, bool useMaster, out string err)
        {
            err = null;
            // Trim differs from removing all spaces only when a space is inside the name: for "a
            // b" the values are "a b" and "ab", so the box is set to "ab" and the check fails; for
            // " ab " both give "ab", and the else branch just trims.
            if (sender.server.Trim() != sender.server.Replace(" ", ""))
            {
                sender.ServerComboBox.Text = sender.server.Replace(" ", "");
                err = "The specified SQL server name contains a space character.  The space has been removed." + Environment.NewLine + "Please review your settings and click 'Next' if they are correct.";
                return false;
            }
            else
            {
                if (sender.server.Contains(" "))
                {
                    sender.server = sender.server.Trim();
                    sender.ServerComboBox.Text = sender.server;
                }
            }

            //test connection to usage reporting DB
            SqlConnection conn = null;
            try
            {
                conn = Util.openSqlConnection(sender.server, sender.sspi, sender.username, sender.password, useMaster ? "master" : sender.database);

                //determine if it is a default instance or a named instance; if it is a named instance we need to append the instance name to the instance
                if (!sender.server.Contains("\\"))
                {
                    // CAST to CHAR without a length pads to 30 characters, hence the Trim below; a
                    // default instance yields an empty string and passes.
                    SqlCommand sqlcmd = new SqlCommand("SELECT COALESCE(CAST( SERVERPROPERTY('InstanceName') as CHAR), '')", conn);
                    SqlDataReader sqlReader = sqlcmd.ExecuteReader();
                    if (sqlReader.HasRows)
                    {
                        sqlReader.Read();
                        string instance = sqlReader.GetString(0);
                        if (null != instance && instance.Trim().Length > 0)
                        {
                            instance = instance.Trim();
                            sender.ServerComboBox.Text = sender.server + "\\" + instance;
                            err = "The specified SQL server is a named instance but you did not specify the instance name.  The instance name " + instance + " has been added for you." + Environment.NewLine +
                                "Please review your settings and click 'Next' if they are correct.";
                            conn.Close();
                            return false;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                err = e.Message;
                if (conn != null) conn.Close();
                return false;
            }
            conn.Close();
            return true;
        }

        /// <summary>
        /// Makes a separate connection whose data source carries the tcp: prefix, forcing the
        /// TCP/IP protocol with a 5-second timeout. For example, server host\inst becomes
        /// tcp:host\inst. With noDBName the initial catalog is left unset.
        /// </summary>
        public static bool testSqlConnectionTCP(DBConnPage sender, bool noDBName, out string errmsg)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            if (sender.sspi)
                builder.IntegratedSecurity = true;
            else
            {
                builder.UserID = sender.username ?? "";
                builder.Password = sender.password ?? "";
            }
            builder.DataSource = sender.server ?? "";
            if (!noDBName)
                builder.InitialCatalog = sender.database ?? "";
            builder.DataSource = "tcp:" + builder.DataSource; // TCP/IP, as Network Library DBMSSOCN (not in Mono) asks
            builder.ConnectTimeout = 5;
            SqlConnection conn = new SqlConnection(builder.ConnectionString);

            try
            {
                conn.Open();
            }
            catch (Exception e)
            {
                errmsg = "An error occured connecting to the SQL server " + sender.server + " using TCP/IP.  Ensure TCP/IP connectivity is enabled for the server.  The error was:" + Environment.NewLine + e.Message;
                return false;
            }

            errmsg = null;
            conn.Close();

            return true;
        }


        /// <summary>
        /// Convenience overload that connects to master.
        /// </summary>
        public static SqlConnection openSqlConnection(string server, bool SSPI, string username, string password)
        {
            return openSqlConnection(server, SSPI, username, password, "master");
        }
        /// <summary>
        /// Builds the connection string, with null arguments becoming empty strings, and returns an
        /// already open connection that the caller must close. With SSPI the Windows credentials
        /// are used and username and password are ignored; failures from Open propagate.
        /// </summary>
        public static SqlConnection openSqlConnection(string server, bool SSPI, string username, string password, string database)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.DataSource = server ?? "";
            if (SSPI)
                builder.IntegratedSecurity = true;
            else
            {
                builder.UserID = username ?? "";
                builder.Password = password ?? "";
            }
            builder.InitialCatalog = database ?? "";
            builder.ConnectTimeout = 5;
            SqlConnection conn = new SqlConnection(builder.ConnectionString);
            conn.Open();

            return conn;

        }

        /// <summary>
        /// Runs the command, and on any exception reopens the connection if it is not open and runs
        /// it once more; a second failure propagates.
        /// </summary>
        public static void execSQLWithRetry(SqlCommand cmd)
        {
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch
            {
                if (cmd.Connection.State != ConnectionState.Open)
                    cmd.Connection.Open();
                cmd.ExecuteNonQuery();
            }
        }

        public static void runSQL(string cmdtxt, SqlConnection conn)
        {
            // CommandTimeout 0 lets long statements run without a time limit.
            execSQLWithRetry(new SqlCommand("", conn) { CommandText = cmdtxt, CommandTimeout = 0 });
        }

        /// <summary>
        /// Runs a script file batch by batch on the given connection. A line that is exactly go or
        /// GO ends a batch; other lines are accumulated with newlines. Each placeholder in subs is
        /// replaced with plain string replacement just before the batch runs, and text after the
        /// last separator line is accumulated but never sent.
        /// </summary>
        public static void runSQLFile(string filepath, Hashtable subs, SqlConnection conn)
        {
            string queryString = "";
            string line = "";

            if (conn.State != System.Data.ConnectionState.Open) conn.Open();

            using (StreamReader sr = new StreamReader(filepath))
            {
                SqlCommand cmd = new SqlCommand("", conn);
                while ((line = sr.ReadLine()) != null)
                {
                    if (line.Equals("go") || line.Equals("GO"))
                    {
                        // Hashtable enumeration order is not defined, so one substitution's result
                        // must not contain another key.
                        foreach (DictionaryEntry d in subs) queryString = queryString.Replace(d.Key.ToString(), d.Value.ToString());

                        cmd.CommandText = queryString;
                        cmd.CommandTimeout = 0;
                        execSQLWithRetry(cmd);
                        queryString = "";
                    }
                    else queryString += line + Environment.NewLine;
                }
            }
        }

        /// <summary>
        /// Bracket-quotes an identifier, doubling any closing bracket: a]b becomes [a]]b], and null
        /// becomes [].
        /// </summary>
        private static string quoteName(string name)
        {
            return "[" + (name ?? "").Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Rebuilds the database on the local default server with Windows authentication: drop if
        /// present, create, then switch the connection to the new database before running scripts.
        /// initdb.sql runs before install.sql, and a version row goes into version_history last.
        /// </summary>
        public static void createDatabase(string dbname,
                                        string licenseCubeRollupDir,
                                        string sqlDir, string version)
        {
            SqlConnection conn = openSqlConnection("localhost", true, "", "");

            if (dbExists(conn, dbname)) runSQL("drop database " + quoteName(dbname), conn);
            runSQL("create database " + quoteName(dbname), conn);
            conn.ChangeDatabase(dbname);

            Hashtable subs = new Hashtable();
            subs.Add("<database_name>", dbname);
            subs.Add("license_mgmt", dbname);
            // The DLL is read as raw bytes and inserted into the scripts as a Base64 string
            // wherever the <base64> placeholder appears.
            subs.Add("<base64>", System.Convert.ToBase64String(System.IO.File.ReadAllBytes(licenseCubeRollupDir + @"\LicenseCubeRollup.DLL")));
            runSQLFile(sqlDir + @"\initdb.sql", subs, conn);
            runSQLFile(sqlDir + @"\install.sql", subs, conn);

            SqlCommand versionCmd = new SqlCommand("INSERT INTO version_history (name, version) VALUES ('DSS', @version)", conn) { CommandTimeout = 0 };
            // The version goes in as a parameter, not as literal text, with null stored as an
            // empty string.
            versionCmd.Parameters.AddWithValue("@version", version ?? "");
            execSQLWithRetry(versionCmd);

            conn.Close();
        }

        /// <summary>
        /// Copies an embedded text resource into a new temporary file and returns its path; the
        /// caller is responsible for deleting the file.
        /// </summary>
        public static string extractResourceToFile(string resourceName)
        {
            StreamReader sr = extractResource(resourceName);
            string sql = sr.ReadToEnd();
            sr.Close();

            string filepath = Path.GetTempFileName();
            FileStream fs = new FileStream(filepath, FileMode.Create, FileAccess.Write);
            StreamWriter sw = new StreamWriter(fs);
            sw.BaseStream.Seek(0, SeekOrigin.Begin);
            sw.Write(sql);
            sw.Close();
            fs.Close();
            return filepath;
        }

        /// <summary>
        /// Returns a reader over an embedded resource in this assembly, which the caller must
        /// close; if no resource has that name, the stream is null and the StreamReader constructor
        /// throws.
        /// </summary>
        public static StreamReader extractResource(string resourceName)
        {
            Assembly a = Assembly.GetExecutingAssembly();
            Stream stream = a.GetManifestResourceStream(resourceName);
            StreamReader sr = new StreamReader(stream);

            return sr;
        }



        /// <summary>
        /// Maps the OnExistingDB setting case-insensitively: stop gives STOP, and replace or any
        /// other value gives REPLACE. A null setting throws at ToLower.
        /// </summary>
        internal static Program.DBEXISTS getDBBehavior()
        {
            string behavior = Settings.Default.OnExistingDB;
            Program.DBEXISTS flag = Program.DBEXISTS.STOP;
            switch (behavior.ToLower())
            {
                case "stop": flag = Program.DBEXISTS.STOP; break;
                case "replace": flag = Program.DBEXISTS.REPLACE; break;
                default: flag = Program.DBEXISTS.REPLACE; break;
            }
            return flag;
        }

        /// <summary>
        /// Builds one double-quoted argument whose inner quotes are escaped with backslashes so
        /// they survive one round of argument parsing. For example, root C:\app, ruby C:\r.exe and
        /// script x.rb give "\"C:\app\bin\RunQuiet.exe\" \"C:\r.exe\" -C\"C:\app\" script\runner
        /// x.rb".
        /// </summary>
        internal static string buildCronScriptRunner(string rubyExe, string railsroot, string script)
        {
            return "\"" +
                "\\\"" + railsroot + "\\bin\\RunQuiet.exe\\\" " +
                "\\\"" + rubyExe + "\\\" " +
                "-C\\\"" + railsroot + "\\\" " +
                "script\\runner " + script +
                "\"";
        }
    }
}
