/*
 * Checks that BESDB reads new property results from version 6 and version 7 schemas, and that each
 * writer's CSV files load back through the matching loader into a fresh inventory database.
 * Writers write into the package root's tmp directory and must be finished before a loader reads
 * their files over an open connection. Results flattens each reader row to
 * "computer:analysis:property:text:error" and sorts the strings, so query row order does not
 * matter.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using Xunit;

namespace QUABEVIA.Tests
{
    public class BesQueryTests
    {
        static List<string> Results(BESDB db, string first, params PropertySpec[] specs)
        {
            List<string> results = new List<string>();
            using (SqlDataReader rdr = db.GetNewPropertyResults(first, db.GetCurrentSequenceNumber(), new List<PropertySpec>(specs)))
                while (rdr.Read())
                    results.Add(rdr.GetInt32(rdr.GetOrdinal("computer_id")) + ":" + rdr.GetInt32(rdr.GetOrdinal("analysis_id")) + ":" +
                        rdr.GetInt32(rdr.GetOrdinal("property_id")) + ":" + rdr.GetString(rdr.GetOrdinal("results_text")) + ":" + rdr.GetByte(rdr.GetOrdinal("is_error")));
            results.Sort();
            return results;
        }

        [Fact]
        public void Bes6ReadsResultsByFixletIdWithLongResults()
        {
            string bes = Etl.Bes(6);
            StandIn.Run(bes, @"INSERT INTO questionresults (ComputerID, SiteID, ID, ResultsText, IsFailure) VALUES (1, 10, 30, 'short', 0), (2, 10, 30, NULL, 1), (2, 10, 31, 'other', 0);
INSERT INTO longquestionresults VALUES (2, 10, 30, 'long')");
            using (SqlConnection conn = StandIn.Open(bes))
            {
                BESDB db = new BESDB(conn);
                Assert.Equal(6, db.DBVersion);
                // Version 6 has no analyses, so analysis_id reads 0. Computer 2's NULL short
                // result is replaced by its long result with IsFailure 1, and property 31 is left
                // out because no spec asks for it.
                Assert.Equal(new[] { "1:0:30:short:0", "2:0:30:long:1" }, Results(db, "0", new PropertySpec(10, 0, 30, false)));
                // An empty property list throws rather than returning no rows.
                Assert.Throws<Exception>(delegate () { db.GetNewPropertyResults("0", "0", new List<PropertySpec>()); });
            }
        }

        [Fact]
        public void Bes7ReadsStaticResultsSinceTheSequenceAndDynamicOnesAll()
        {
            string bes = Etl.Bes(7);
            StandIn.Run(bes, @"INSERT INTO questionresults (ComputerID, SiteID, AnalysisID, PropertyID, ResultsText, IsFailure) VALUES (1, 10, 20, 30, 'old', 0);
INSERT INTO questionresults (ComputerID, SiteID, AnalysisID, PropertyID, ResultsText, IsFailure) VALUES (1, 10, 20, 33, 'dynamic', 0);
INSERT INTO questionresults (ComputerID, SiteID, AnalysisID, PropertyID, ResultsText, IsFailure) VALUES (2, 10, 20, 30, 'new', 0)");
            using (SqlConnection conn = StandIn.Open(bes))
            {
                BESDB db = new BESDB(conn);
                Assert.Equal(7, db.DBVersion);
                PropertySpec stat = new PropertySpec(10, 20, 30, false), dyn = new PropertySpec(10, 20, 33, true);
                string first = "0x00000000000007d1";
                // From this start, static property 30 returns only the later 'new' row, dynamic
                // property 33 comes back as well, and asking for both returns both.
                Assert.Equal(new[] { "2:20:30:new:0" }, Results(db, first, stat));
                Assert.Equal(new[] { "1:20:33:dynamic:0" }, Results(db, first, dyn));
                Assert.Equal(new[] { "1:20:33:dynamic:0", "2:20:30:new:0" }, Results(db, first, stat, dyn));
            }
        }
    }

    public class LoaderTests
    {
        [Fact]
        public void EachWritersFileLoadsBackIntoItsTable()
        {
            string db = Etl.Inventory(), tmp = Path.Combine(Etl.PackageRoot(), "tmp");
            StandIn.Run(db, "INSERT INTO computers (datasource_id, datasource_identifier) VALUES (1, 1)");
            // The value holds a quote, a tab, a comma and a newline, and the trailing newline
            // given to Write does not reach the table, so the loaded value equals this string.
            string value = "line \"one\"\tand, more\nline two";
            PropertiesWriter props = new PropertiesWriter(tmp);
            props.Write(1, value + "\n", false, 5L);
            // With the error flag set, the text is discarded and the property loads as "<error>".
            props.Write(1, "ignored", true, 6L);
            props.Finish();
            PackageMap map = new PackageMap();
            map.Add("Office*", Etl.Office);
            PackagesWriter pkgs = new PackagesWriter(tmp, map);
            // "Office--|||---14" matches the "Office*" wildcard and loads with property 7. The
            // Visio line goes to unknown_packages with its quotes and comma intact, and the blank
            // line adds nothing.
            pkgs.Write(1, "Office--|||---14\nVisio \"Pro\", 2010\n\n", false, 7L);
            pkgs.Finish();
            AppUsageWriter apps = new AppUsageWriter(tmp);
            // No property id is passed for usage; "1 day 00:00:01" becomes 86401 seconds, with 2
            // runs.
            apps.Write(1, "my app.exe;Mon, 05 Jan 2009 10:00:00 +00:00;x;Tue, 06 Jan 2009 12:30:00 +00:00;x;1 day 00:00:01;2\n", false, null);
            apps.Finish();
            GroupsWriter groups = new GroupsWriter(tmp);
            // Group 9 is registered for site 10 and identifier 40, so computer 1, written under
            // site 10 and 40, lands in group 9.
            groups.AddDesiredGroup(9, 10, 40, false);
            groups.Write(1, 10, 40);
            groups.Finish();

            using (SqlConnection conn = StandIn.Open(db))
            {
                new PropertiesLoader(conn).Load(Path.Combine(tmp, "properties.csv"), Path.Combine(tmp, "properties_computer_ids.csv"));
                new PackagesLoader(conn).Load(Path.Combine(tmp, "packages.csv"), Path.Combine(tmp, "packages_computer_ids.csv"), Path.Combine(tmp, "unknown_packages.csv"), false);
                new AppUsageLoader(conn).Load(Path.Combine(tmp, "app_usage.csv"), Path.Combine(tmp, "app_usage_computer_ids.csv"), false, true);
                new GroupsLoader(conn).Load(Path.Combine(tmp, "groups.csv"), Path.Combine(Etl.Rails, "db", "FormatXML", "Groups.xml"), 1);
            }

            Assert.Equal(new[] { "1|5|" + value, "1|6|<error>" }, Etl.Rows(db, "SELECT computer_id, property_id, value FROM computer_properties ORDER BY property_id"));
            Assert.Equal(new[] { "1|" + Etl.Office + "|7" }, Etl.Rows(db, "SELECT computer_id, package_id, property_id FROM computers_packages"));
            Assert.Equal(new[] { "Visio \"Pro\", 2010|7" }, Etl.Rows(db, "SELECT name, property_id FROM unknown_packages"));
            Assert.Equal(new[] { "1|my app.exe|2|86401" }, Etl.Rows(db, "SELECT computer_id, exe_name, total_runs, total_time FROM computer_app_tracking"));
            Assert.Equal(new[] { "1|9" }, Etl.Rows(db, "SELECT computer_id, datasource_group_id FROM computers_datasource_groups"));
            // After all the loads, computer 1 has all three stamps set.
            Assert.Equal(1, (int)StandIn.Scalar(db, "SELECT count(*) FROM computers WHERE last_seen IS NOT NULL AND last_installed_app IS NOT NULL AND last_app_tracking IS NOT NULL"));
        }

        [Fact]
        public void AppUsageLoaderReplacesOnlyTheAffectedComputersWhenMovingOrDeleting()
        {
            string db = Etl.Inventory(), tmp = Path.Combine(Etl.PackageRoot(), "tmp");
            StandIn.Run(db, @"INSERT INTO computer_app_tracking (computer_id, exe_name, baseline_created_at, baseline_total_runs, baseline_total_time, first_used, last_used, total_runs, total_time)
 VALUES (1, 'a.exe', '2008-01-01', 1, 1, '2008-01-01', '2008-01-02', 5, 50), (2, 'b.exe', '2008-01-01', 1, 1, '2008-01-01', '2008-01-02', 6, 60)");
            // The first pass gives true as Load's third argument and the second gives false. Each
            // time, only the written computer's rows are replaced, new rows start with baseline
            // runs 0, and the other computer's rows stay.
            for (int computer = 1; computer <= 2; computer++)
            {
                AppUsageWriter apps = new AppUsageWriter(tmp);
                apps.Write(computer, "new.exe;Mon, 05 Jan 2009 10:00:00 +00:00;x;Tue, 06 Jan 2009 12:30:00 +00:00;x;00:00:07;3\n", false, null);
                apps.Finish();
                using (SqlConnection conn = StandIn.Open(db))
                    new AppUsageLoader(conn).Load(Path.Combine(tmp, "app_usage.csv"), Path.Combine(tmp, "app_usage_computer_ids.csv"), computer == 1, false);
                Assert.Equal(computer == 1 ? new[] { "1|new.exe|0|3|7", "2|b.exe|1|6|60" } : new[] { "1|new.exe|0|3|7", "2|new.exe|0|3|7" },
                    Etl.Rows(db, "SELECT computer_id, exe_name, baseline_total_runs, total_runs, total_time FROM computer_app_tracking ORDER BY computer_id"));
            }
        }

        [Fact]
        public void PackagesLoaderMovesAndTruncatesKeepingUnaffectedComputers()
        {
            string db = Etl.Inventory(), tmp = Path.Combine(Etl.PackageRoot(), "tmp");
            Guid other = Guid.NewGuid();
            StandIn.Run(db, "INSERT INTO computers_packages (computer_id, package_id, property_id) VALUES (1, '" + other + "', 7), (2, '" + other + "', 7)");
            PackageMap map = new PackageMap();
            map.Add("Office - 14", Etl.Office);
            PackagesWriter pkgs = new PackagesWriter(tmp, map);
            pkgs.Write(1, "Office--|||---14\n", false, 7L);
            pkgs.Finish();
            // Renaming the ids file shows the loader reads the paths it is given.
            File.Move(Path.Combine(tmp, "packages_computer_ids.csv"), Path.Combine(tmp, "ids.csv"));
            using (SqlConnection conn = StandIn.Open(db))
                new PackagesLoader(conn).Load(Path.Combine(tmp, "packages.csv"), Path.Combine(tmp, "ids.csv"), Path.Combine(tmp, "unknown_packages.csv"), true);
            // Computer 1's row is replaced by the exact match for "Office - 14" while computer 2's
            // is kept, and no tables named tmp% remain in sysobjects.
            Assert.Equal(new[] { "1|" + Etl.Office, "2|" + other }, Etl.Rows(db, "SELECT computer_id, package_id FROM computers_packages ORDER BY computer_id"));
            Assert.Equal(0, (int)StandIn.Scalar(db, "SELECT count(*) FROM sysobjects WHERE name LIKE 'tmp%'"));
        }
    }
}
