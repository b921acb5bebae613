/*
 * Builds the databases ETL runs against: a BES database whose question-result keys depend on its
 * version, an inventory database from rails/db/install.sql, and a package root copy. Datasource
 * then registers datasource 1 in the inventory pointing at the BES database, so Inventory and Bes
 * must run first. The test runs ETL twice through Programs.Run, first loading everything and then
 * only the changed result, and compares rows flattened by Rows into "a|b|c" strings.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using Xunit;

namespace QUABEVIA.Tests
{
    // Databases for ETL's runs: a BigFix (BES) database and an inventory database made from rails/db/install.sql.
    public static class Etl
    {
        /// <summary>
        /// Fixed so that the catalog row inserted by Datasource and the package assertions name the
        /// same GUID.
        /// </summary>
        public static readonly Guid Office = new Guid("6f9619ff-8b86-d011-b42d-00c04fc964ff");

        public static string Rails
        {
            get
            {
                // Walks up from the test output directory until one holds rails; at a root with
                // none, GetDirectoryName gives null and Path.Combine throws.
                string dir = AppContext.BaseDirectory;
                while (!Directory.Exists(Path.Combine(dir, "rails"))) dir = Path.GetDirectoryName(dir);
                return Path.Combine(dir, "rails");
            }
        }

        // A package root of ETL's: a copy of rails/ with its tmp/ and db/FormatXML/.
        public static string PackageRoot()
        {
            string root = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(root, "tmp"));
            Directory.CreateDirectory(Path.Combine(root, "db", "FormatXML"));
            File.Copy(Path.Combine(Rails, "tmp", "schema.ini"), Path.Combine(root, "tmp", "schema.ini"));
            File.Copy(Path.Combine(Rails, "db", "FormatXML", "Groups.xml"), Path.Combine(root, "db", "FormatXML", "Groups.xml"));
            return root;
        }

        public static string Inventory()
        {
            return StandIn.NewDatabase("inventory", File.ReadAllText(Path.Combine(Rails, "db", "install.sql")));
        }

        // A BES database of the given version (6 or 7), its questionresults keyed by ID (6) or AnalysisID and PropertyID (7).
        public static string Bes(int version)
        {
            string keys = version == 6 ? "ID int" : "AnalysisID int, PropertyID int";
            // Sequence is a SQL Server timestamp column that the server changes on each insert or
            // update, which is how the second run sees the UPDATE as newer.
            return StandIn.NewDatabase("bes", (version == 7 ? "CREATE TABLE LOCAL_OBJECT_DEFS (ID int);" : "") +
                "CREATE TABLE computers (ComputerID int, IsDeleted bit);" +
                "CREATE TABLE questionresults (ComputerID int, SiteID int, " + keys + ", ResultsText text, IsFailure tinyint, Sequence timestamp);" +
                "CREATE TABLE longquestionresults (ComputerID int, SiteID int, " + keys + ", ResultsText text);" +
                "CREATE TABLE fixletresults (ComputerID int, SiteID int, ID int, IsRelevant bit);" +
                "CREATE TABLE BES_OBJECT_DEFS (ID int, Sitename varchar(255), Fields text);" +
                "CREATE TABLE SITENAMEMAP (SiteID int, SiteName varchar(255))");
        }

        // Datasource 1 reading bes: site 10, analysis 20, properties 30 (a property), 31 (packages),
        // 32 (application usage), 33 (a property needing a full ETL); groups 40 (dynamic) and 41 (manual).
        public static void Datasource(string inventory, string bes)
        {
            // The inserts rely on identity values starting at 1 in the fresh database: datasource,
            // site and analysis ids 1, properties 1 to 4 in the order listed, and groups 1
            // (static_flag 0) and 2 (static_flag 1), both mapped to group 7.
            StandIn.Run(inventory, @"
INSERT INTO datasources (name, db_host, db_database, db_use_windows_auth, db_username, db_password) VALUES ('BES', '" + StandIn.Address + "', '" + bes + @"', 0, 'sa', 'pw');
INSERT INTO datasource_sites (datasource_id, datasource_identifier) VALUES (1, 10);
INSERT INTO datasource_analyses (datasource_site_id, datasource_identifier) VALUES (1, 20);
INSERT INTO properties (name, property_type_id, requires_full_etl) VALUES ('OS', 1, 0), ('Packages', 3, 0), ('Usage', 2, 0), ('Dynamic', 1, 1);
INSERT INTO datasource_properties (datasource_analysis_id, property_id, datasource_identifier) VALUES (1, 1, 30), (1, 2, 31), (1, 3, 32), (1, 4, 33);
INSERT INTO datasource_groups (datasource_site_id, datasource_identifier, static_flag) VALUES (1, 40, 0), (1, 41, 1);
INSERT INTO datasource_groups_groups (group_id, datasource_group_id) VALUES (7, 1), (7, 2);
INSERT INTO catalog_dimension (package_id, package_name, type) VALUES ('" + Office + "', 'Office - 12.0', 'package')");
        }

        public static List<string> Rows(string db, string sql)
        {
            List<string> rows = new List<string>();
            using (SqlConnection conn = StandIn.Open(db))
            using (SqlDataReader rdr = new SqlCommand(sql, conn).ExecuteReader())
            {
                while (rdr.Read())
                {
                    string[] values = new string[rdr.FieldCount];
                    // Convert.ToString turns DBNull into an empty string, so a NULL column shows
                    // as nothing between bars.
                    for (int i = 0; i < values.Length; i++) values[i] = Convert.ToString(rdr.GetValue(i));
                    rows.Add(string.Join("|", values));
                }
            }
            return rows;
        }
    }

    public class EtlTests
    {
        /// <summary>
        /// The fields are exe name, first use, x, last use, x, interval and run count; 00:10:00 is
        /// 600 seconds, which with 4 runs is what computer_app_tracking must hold.
        /// </summary>
        const string Usage = "a.exe;Mon, 05 Jan 2009 10:00:00 +00:00;x;Tue, 06 Jan 2009 12:30:00 +00:00;x;00:10:00;4";

        [Fact]
        public void RunsTheWholeProcessThenOnlyTheNewerResults()
        {
            string inventory = Etl.Inventory(), bes = Etl.Bes(7), root = Etl.PackageRoot();
            Etl.Datasource(inventory, bes);
            // Inventory computers 1 and 2 stand for BES computers 1 and 3, and computer 2 already
            // has an OS value that the run must remove.
            StandIn.Run(inventory, @"INSERT INTO computers (datasource_id, datasource_identifier) VALUES (1, 1), (1, 3);
INSERT INTO computer_properties (computer_id, property_id, value) VALUES (2, 1, 'gone')");
            // BES computer 3 is deleted and 2 is new. Computer 2's property 33 has no short
            // result, so its value comes from longquestionresults, and the manual group lists
            // computers 2 and 9.
            StandIn.Run(bes, @"INSERT INTO computers VALUES (1, 0), (2, 0), (3, 1);
INSERT INTO questionresults (ComputerID, SiteID, AnalysisID, PropertyID, ResultsText, IsFailure) VALUES
 (1, 10, 20, 30, 'Linux', 0), (2, 10, 20, 30, 'Windows', 0), (1, 10, 20, 31, 'Office--|||---12.0
Unknown
', 0),
 (1, 10, 20, 32, '" + Usage + @"', 0), (2, 10, 20, 33, NULL, 0);
INSERT INTO longquestionresults VALUES (2, 10, 20, 33, 'dynamic');
INSERT INTO fixletresults VALUES (1, 10, 40, 1), (2, 10, 40, 0);
INSERT INTO SITENAMEMAP VALUES (10, 'Site');
INSERT INTO BES_OBJECT_DEFS VALUES (41, 'Site', 'Name=Manual
SelectedComputerList=""|2|9|')");

            string output = Programs.Run("ETL", "1", inventory, root, StandIn.Address, "sa", "pw");

            Assert.DoesNotContain("Unhandled exception", output);
            Assert.Contains("BES Load:", output);
            // Deleted BES computer 3 takes inventory computer 2 with it, and new BES computer 2
            // gets id 3. Office 12.0 maps to the catalog package while Unknown goes to
            // unknown_packages. Fixlet 40 is relevant only on BES 1, giving group 1, and the
            // manual list's 2 gives group 2 while 9 matches no computer.
            Assert.Equal(new[] { "1|1", "3|2" }, Etl.Rows(inventory, "SELECT id, datasource_identifier FROM computers ORDER BY id"));
            Assert.Equal(new[] { "1|1|Linux", "3|1|Windows", "3|4|dynamic" }, Etl.Rows(inventory, "SELECT computer_id, property_id, value FROM computer_properties ORDER BY computer_id, property_id"));
            Assert.Equal(new[] { "1|" + Etl.Office + "|2" }, Etl.Rows(inventory, "SELECT computer_id, package_id, property_id FROM computers_packages"));
            Assert.Equal(new[] { "Unknown|2" }, Etl.Rows(inventory, "SELECT name, property_id FROM unknown_packages"));
            Assert.Equal(new[] { "1|a.exe|4|600" }, Etl.Rows(inventory, "SELECT computer_id, exe_name, total_runs, total_time FROM computer_app_tracking"));
            Assert.Equal(new[] { "1|1", "3|2" }, Etl.Rows(inventory, "SELECT computer_id, datasource_group_id FROM computers_datasource_groups ORDER BY computer_id"));
            Assert.Equal("0x00000000000007d5", StandIn.Scalar(inventory, "SELECT last_sequence FROM datasources"));

            // Only this row changes, so the second run updates computer 3's OS, app tracking is
            // not doubled, and last_sequence moves on by one.
            StandIn.Run(bes, "UPDATE questionresults SET ResultsText = 'Windows 7' WHERE ComputerID = 2 AND PropertyID = 30");
            output = Programs.Run("ETL", "1", inventory, root, StandIn.Address, "sa", "pw");

            Assert.DoesNotContain("Unhandled exception", output);
            Assert.Equal(new[] { "1|1|Linux", "3|1|Windows 7", "3|4|dynamic" }, Etl.Rows(inventory, "SELECT computer_id, property_id, value FROM computer_properties ORDER BY computer_id, property_id"));
            Assert.Equal(new[] { "1|a.exe|4|600" }, Etl.Rows(inventory, "SELECT computer_id, exe_name, total_runs, total_time FROM computer_app_tracking"));
            Assert.Equal("0x00000000000007d6", StandIn.Scalar(inventory, "SELECT last_sequence FROM datasources"));
        }

        [Fact]
        public void FailsWithANonNumericDatasourceID()
        {
            // A non-numeric ID is printed as an unhandled exception rather than thrown out of
            // Main, and it leaves exit code 1.
            Assert.StartsWith("Unhandled exception encountered in ETL.exe", Programs.Run("ETL", "one", "db", "root", StandIn.Address));
            Assert.Equal(1, Programs.ExitCode);
        }

        [Fact]
        public void PrintsUsageWithTooFewArguments()
        {
            // Three arguments are too few, so only the usage text is printed.
            Assert.StartsWith("Usage: ETL.exe <datasource ID>", Programs.Run("ETL", "1", "db", "root"));
        }
    }
}
