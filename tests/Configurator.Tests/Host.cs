/*
 * Builds a throwaway host for the Configurator tests. A temporary root is created for each test
 * process, with Mono's registry pointed into it and the product key's Root Directory set. Helpers
 * create a fresh database and a DBConnPage already filled with sa credentials. Dialogs polls open
 * forms on a WinForms timer, so a modal message box does not hold a test. Pump drives the message
 * loop from test code. The assembly attribute turns off xUnit parallel runs, because the registry,
 * the settings and the lazily started server are shared by the whole process.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Configurator.Tests
{
    // What the Configurator finds on its host: Mono's registry in a folder of the test's own, holding the
    // product's key; the SQL Server stand-in at SUA_SQLSERVER (host,port), else started here; and the
    // message boxes it shows, closed as they open.
    public static class Host
    {
        public static readonly string InstallPath;
        public static readonly string Repository;
        private static string address;

        /// <summary>
        /// MONO_REGISTRY_PATH is set before Product first touches Registry, so every key below goes
        /// into the temporary root.
        /// </summary>
        static Host()
        {
            // Eight hex characters of a new GUID keep each test process's root apart.
            string root = Path.Combine(Path.GetTempPath(), "sua-configurator-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(root, "registry"));
            InstallPath = Path.Combine(root, "install");
            Directory.CreateDirectory(InstallPath);
            Product.SetValue("Root Directory", InstallPath);
            // Gives a read of this standard Windows value something to find on this host.
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion").SetValue("ProductName", "Windows Server 2008 R2 Enterprise");
            // Walks up from the test binaries' folder until it reaches one that holds "stubs".
            Repository = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(Repository, "stubs"))) Repository = Path.GetDirectoryName(Repository);
        }

        public static RegistryKey Product
        {
            // CreateSubKey opens the key writable, or creates it, and returns a new handle on each
            // call.
            get { return Registry.LocalMachine.CreateSubKey(@"SOFTWARE\BigFix\ElteVia DSS"); }
        }

        public static string Address
        {
            get
            {
                if (address == null) address = Environment.GetEnvironmentVariable("SUA_SQLSERVER");
                if (address == null)
                {
                    TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                    probe.Start();
                    int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                    probe.Stop();
                    Process server = Process.Start(new ProcessStartInfo("dotnet", "\"" + Path.Combine(Repository, "stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll") + "\" " + port + " \"" + Path.Combine(Path.GetTempPath(), "sua-standin-" + port) + "\"") { UseShellExecute = false });
                    // The server process is killed when the test domain unloads.
                    AppDomain.CurrentDomain.DomainUnload += delegate { server.Kill(); };
                    // Tries to connect up to 100 times, 100 ms apart, about 10 seconds; the
                    // address is returned even if no attempt succeeded.
                    for (int i = 0; i < 100; i++)
                    {
                        try { new TcpClient("127.0.0.1", port).Close(); break; }
                        catch (SocketException) { Thread.Sleep(100); }
                    }
                    address = "127.0.0.1," + port;
                }
                return address;
            }
        }

        /// <summary>
        /// Creates a database named conf_ plus eight hex characters while signed in as sa. It then
        /// switches to it and runs sql there, or nothing when sql is null. The name holds only
        /// letters, digits and an underscore, so it needs no quoting.
        /// </summary>
        public static string NewDatabase(string sql)
        {
            string name = "conf_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            using (SqlConnection conn = Util.openSqlConnection(Address, false, "sa", "pw"))
            {
                new SqlCommand("CREATE DATABASE " + name, conn).ExecuteNonQuery();
                conn.ChangeDatabase(name);
                if (sql != null) new SqlCommand(sql, conn).ExecuteNonQuery();
            }
            return name;
        }

        public static DBConnPage Page(string server, string database)
        {
            DBConnPage page = new DBConnPage();
            page.server = server;
            page.DatabaseTextBox.Text = database;
            page.UseNTAuth.Checked = false;
            page.UsernameTextBox.Text = "sa";
            page.PasswordTextBox.Text = "pw";
            return page;
        }
    }

    // Closes each message box as it opens, remembering its caption.
    public class Dialogs : IDisposable
    {
        public List<string> Captions = new List<string>();
        /// <summary>
        /// A WinForms timer ticks only while a message loop runs on this thread: Pump's, or a
        /// message box's own modal loop.
        /// </summary>
        private System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();

        public Dialogs()
        {
            timer.Interval = 100;
            timer.Tick += delegate { Close(); };
            timer.Start();
        }

        void Close()
        {
            // Copied first, because closing forms changes OpenForms during the loop.
            foreach (Form form in ToList(Application.OpenForms))
            {
                // Adding the hash code tells apart two boxes with the same title; Shown matches on
                // the part before "#".
                string caption = form.Text + "#" + form.GetHashCode();
                // Matches on the type name only; forms of any other type are left open.
                if (form.GetType().Name != "MessageBoxForm" || Captions.Contains(caption)) continue;
                Captions.Add(caption);
                // BeginInvoke runs Close after this tick returns, once the message box's loop
                // processes it.
                form.BeginInvoke(new MethodInvoker(form.Close));
            }
        }

        static List<Form> ToList(FormCollection forms)
        {
            List<Form> list = new List<Form>();
            foreach (Form form in forms) list.Add(form);
            return list;
        }

        public bool Shown(string caption)
        {
            // For example, Shown("Upgrade Failed!") matches "Upgrade Failed!#12345".
            return Captions.Exists(delegate (string c) { return c.StartsWith(caption + "#"); });
        }

        // Runs the message loop until the condition holds or the seconds pass.
        public static void Pump(Func<bool> until, int seconds)
        {
            // The condition is checked before each pass, so Pump returns at once if it already
            // holds.
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!until() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            // Disposing the timer stops the ticks, so boxes opened later stay open.
            timer.Dispose();
        }
    }
}
