/*
 * Parses positional command-line arguments, opens a SQL Server connection and runs an ETLProcess
 * for one datasource ID. If no username is given, Windows integrated authentication is used. The
 * package root directory supplies a tmp working directory and a db/FormatXML directory to
 * ETLProcess. Any exception is printed with its stack trace and sets exit code 1.
 */
using System;
using System.Data.SqlClient;
using QUABEVIA;

namespace ETL {
    class Program {
        static void Main(string[] args) {
            // With fewer than four arguments, only usage is printed and the exit code stays 0.
            if (args.Length < 4) {
                Console.WriteLine("Usage: ETL.exe <datasource ID> <DB name> <package root directory> <host> [<username> <password>]");

            } else {
                try {
                    int dsID;
                    bool sspi = false;
                    string dbhost, packagedir, dbname, username = "", password = "";
					if (args.Length >= 6) {
						password = args[5];
					}
					// Five arguments give a SQL login with an empty password.
					if (args.Length >= 5) {
                        username = args[4];
                    } else {
                        sspi = true;
                    }
					dbhost = args[3];
                    packagedir = args[2];
                    dbname = args[1];
                    // A non-numeric ID throws here, before any connection is opened, and lands in
                    // the catch below.
                    dsID = Int32.Parse(args[0]);

                    SqlConnection dbconn = GetDBConnection(dbname, dbhost, sspi, username, password);
                    ETLProcess process = new ETLProcess(dbconn, dsID, System.IO.Path.Combine(packagedir, "tmp"), System.IO.Path.Combine(packagedir, "db", "FormatXML"));
                    process.Run();

                } catch (Exception e) {
                    System.Console.WriteLine("Unhandled exception encountered in ETL.exe");
                    Console.WriteLine(e.Message);
                    Console.WriteLine(e.StackTrace);
                    Environment.ExitCode = 1;
                }
            }

        }

        private static SqlConnection GetDBConnection(string dbname, string host, bool sspi, string username, string password) {
            // Open database connection
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            // When sspi is true, the username and password are ignored.
            if (!sspi) {
                builder.UserID = username;
                builder.Password = password;
            } else {
                builder.IntegratedSecurity = true;
            }

            builder.ApplicationName = "ElteVia Inventory ETL";
            builder.InitialCatalog = dbname;
            builder.DataSource = host;
            SqlConnection dbconn = new SqlConnection(builder.ConnectionString);
            // Open throws on failure, so the caller only ever gets an opened connection.
            dbconn.Open();

            return dbconn;
        }

    }
}
