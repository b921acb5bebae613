/*
 * Runs the bulkload program on a tab-delimited file described by a schema.ini beside it, loading
 * into a new database on the StandIn server, then reads the table back. The second test checks its
 * messages for an empty file and for a database it cannot connect to.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using Xunit;

namespace QUABEVIA.Tests
{
    public class BulkloadTests
    {
        [Fact]
        public void LoadsATextFileIntoATableWithGuidColumns()
        {
            string db = StandIn.NewDatabase("bulk", "CREATE TABLE packages (name varchar(64), package uniqueidentifier, installs int)");
            string dir = Directory.CreateTempSubdirectory().FullName;
            Guid office = Guid.NewGuid(), visio = Guid.NewGuid();
            // The second name is quoted because it holds a comma, and its empty installs field
            // loads as NULL.
            File.WriteAllText(Path.Combine(dir, "packages.txt"), "Office\t" + office + "\t3\n\"Visio, Pro\"\t" + visio + "\t\n");
            // schema.ini names Col2 package_guid while the table column is package, yet the GUIDs
            // land in package.
            File.WriteAllText(Path.Combine(dir, "schema.ini"), "[packages.txt]\nFormat=TabDelimited\nColNameHeader=False\nCol1=name Text\nCol2=package_guid Text\nCol3=installs Long\n");

            string output = Programs.Run("bulkload", Path.Combine(dir, "packages.txt"), StandIn.Address, db, "packages", "-U", "sa", "-P", "pw");

            Assert.Contains("Records successfully written.", output);
            using (SqlConnection conn = StandIn.Open(db))
            using (SqlDataReader rdr = new SqlCommand("SELECT name, package, installs FROM packages ORDER BY name", conn).ExecuteReader())
            {
                Assert.True(rdr.Read());
                Assert.Equal("Office", rdr.GetString(0));
                Assert.Equal(office, rdr.GetGuid(1));
                Assert.Equal(3, rdr.GetInt32(2));
                Assert.True(rdr.Read());
                Assert.Equal("Visio, Pro", rdr.GetString(0));
                Assert.Equal(visio, rdr.GetGuid(1));
                Assert.True(rdr.IsDBNull(2));
            }
        }

        [Fact]
        public void ReportsAnEmptyFileAndAFailedConnection()
        {
            string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "empty.txt");
            File.WriteAllText(file, "");
            Assert.Equal("File " + file + " is empty!", Programs.Run("bulkload", file, StandIn.Address, "master", "t", "-U", "sa", "-P", "pw").Trim());
            // A one-line file passes the emptiness check, so the connection to the missing
            // database is what fails.
            File.WriteAllText(file, "1\n");
            Assert.StartsWith("Could not connect to DBMS:", Programs.Run("bulkload", file, StandIn.Address, "no_such_db", "t", "-U", "sa", "-P", "pw"));
        }
    }
}
