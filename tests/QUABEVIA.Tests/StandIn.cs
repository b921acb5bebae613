/*
 * Resolves a SQL Server address for the tests and wraps simple commands against it. Address is
 * resolved once under a lock, either from the environment or by starting the SqlServer assembly's
 * entry point on a background thread. Open, Run and Scalar each read Address and open a fresh
 * connection per call. NewDatabase creates a uniquely named database through master and feeds it
 * batches via Run.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

namespace QUABEVIA.Tests
{
    // The SQL Server stand-in (stubs/SqlServer) the tests talk to: at the address that SUA_SQLSERVER
    // gives (host,port), else started here on a free port.
    public static class StandIn
    {
        /// <summary>
        /// Null until the first read of Address and cached after that.
        /// </summary>
        private static string address;

        public static string Address
        {
            get
            {
                lock (typeof(StandIn))
                {
                    if (address == null) address = Environment.GetEnvironmentVariable("SUA_SQLSERVER");
                    if (address == null)
                    {
                        // Binding port 0 lets the OS choose a free port, which is released again
                        // so the server can bind it.
                        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                        probe.Start();
                        string port = ((IPEndPoint)probe.LocalEndpoint).Port.ToString();
                        probe.Stop();
                        string data = Path.Combine(Path.GetTempPath(), "sua-standin-" + port);
                        // The server's two arguments are the port and a per-port data folder under
                        // the temp path.
                        Thread server = new Thread(delegate () { Assembly.Load("SqlServer").EntryPoint.Invoke(null, new object[] { new string[] { port, data } }); });
                        server.IsBackground = true;
                        server.Start();
                        // Polls up to 100 times at 100 ms, about ten seconds, then continues
                        // whether or not the port answers.
                        for (int i = 0; i < 100 && !Listening(int.Parse(port)); i++) Thread.Sleep(100);
                        address = "127.0.0.1," + port;
                    }
                    return address;
                }
            }
        }

        /// <summary>
        /// Returns true only if a TCP connect to the port succeeds.
        /// </summary>
        static bool Listening(int port)
        {
            try { new TcpClient("127.0.0.1", port).Close(); return true; }
            catch (SocketException) { return false; }
        }

        public static SqlConnection Open(string database)
        {
            // Pooling is off, so disposing the connection closes it on the server.
            SqlConnection conn = new SqlConnection("Data Source=" + Address + ";Initial Catalog=" + database + ";User ID=sa;Password=sa;Pooling=false");
            conn.Open();
            return conn;
        }

        // Creates a database of a new name and runs the given T-SQL batches (split by GO lines) in it.
        public static string NewDatabase(string prefix, string sql)
        {
            // A prefix "Orders" gives a name like Orders_ followed by the first eight hex digits
            // of a new GUID.
            string name = prefix + "_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            using (SqlConnection master = Open("master"))
                new SqlCommand("CREATE DATABASE " + name, master).ExecuteNonQuery();
            // A script "A\nGO\nB" runs A, then B, each on its own connection, and blank pieces are
            // skipped.
            foreach (string batch in sql.Split("\nGO"))
                if (batch.Trim().Length > 0) Run(name, batch);
            return name;
        }

        public static void Run(string database, string sql)
        {
            using (SqlConnection conn = Open(database))
                new SqlCommand(sql, conn).ExecuteNonQuery();
        }

        public static object Scalar(string database, string sql)
        {
            using (SqlConnection conn = Open(database))
                return new SqlCommand(sql, conn).ExecuteScalar();
        }
    }
}
