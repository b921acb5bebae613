using System.Collections;
using System.Data.SqlClient;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Configurator.Tests
{
    public class UtilTests
    {
        [Fact]
        public void RunSQLFileRunsEachGoBatchWithItsSubstitutions()
        {
            string db = Host.NewDatabase(null);
            string file = Path.GetTempFileName();
            // Batches are separated by "GO" and by "go"; the last statement has no GO after it.
            File.WriteAllText(file, "CREATE TABLE <table> (name varchar(20))\nGO\nINSERT INTO <table> VALUES ('license_mgmt')\ngo\nINSERT INTO <table> VALUES ('no GO after me')\n");
            Hashtable subs = new Hashtable();
            subs.Add("<table>", "names");
            // license_mgmt is a literal inside the SQL, so substitution turns it into the database
            // name, which the query then checks.
            subs.Add("license_mgmt", db);
            using (SqlConnection conn = Util.openSqlConnection(Host.Address, false, "sa", "pw", db))
            {
                Util.runSQLFile(file, subs, conn);
                using (SqlDataReader rdr = new SqlCommand("SELECT name FROM names", conn).ExecuteReader())
                {
                    Assert.True(rdr.Read());
                    Assert.Equal(db, rdr.GetString(0));
                    // Exactly one row is expected: the one whose value was substituted.
                    Assert.False(rdr.Read());
                }
            }
        }

        [Fact]
        public void TestWRDBWantsAnExistingWebReportsDatabase()
        {
            string err;
            // A missing database fails when opened, and err starts with the server's message.
            Assert.False(Util.testWRDB(Host.Page(Host.Address, "no_such_db"), out err));
            Assert.StartsWith("Cannot open database \"no_such_db\"", err);
            string db = Host.NewDatabase(null);
            // An existing database without a users table is rejected; creating that table below
            // makes it pass.
            Assert.False(Util.testWRDB(Host.Page(Host.Address, db), out err));
            Assert.StartsWith("Unable to use database " + db, err);
            new SqlCommand("CREATE TABLE users (id int)", Util.openSqlConnection(Host.Address, false, "sa", "pw", db)).ExecuteNonQuery();
            Assert.True(Util.testWRDB(Host.Page(Host.Address, db), out err));
        }

        [Fact]
        public void TestDSSDBFollowsTheExistingDatabaseBehaviour()
        {
            string err;
            bool exists;
            string db = Host.NewDatabase(null);
            // With STOP, a new name passes and exists is false; an existing one fails, sets exists
            // and gives the message below. With REPLACE, an existing one passes and exists is
            // still true.
            Assert.True(Util.testDSSDB(Host.Page(Host.Address, "new_db"), out err, out exists, Program.DBEXISTS.STOP));
            Assert.False(exists);
            Assert.False(Util.testDSSDB(Host.Page(Host.Address, db), out err, out exists, Program.DBEXISTS.STOP));
            Assert.True(exists);
            Assert.Equal("The database " + db + " already exists!", err);
            Assert.True(Util.testDSSDB(Host.Page(Host.Address, db), out err, out exists, Program.DBEXISTS.REPLACE));
            Assert.True(exists);
        }

        [Fact]
        public void TestSqlConnectionTakesSpacesOutOfTheServerName()
        {
            string err;
            DBConnPage page = Host.Page(Host.Address.Replace(",", ", "), "master");
            Assert.False(Util.testSqlConnection(page, true, out err));
            Assert.StartsWith("The specified SQL server name contains a space character.", err);
            Assert.Equal(Host.Address, page.server);
            // A trailing space still connects, and page.server comes back trimmed.
            page.server = Host.Address + " ";
            Assert.True(Util.testSqlConnection(page, true, out err));
            Assert.Equal(Host.Address, page.server);
        }

        [Fact]
        public void ExecCmdWaitsOutACommandThatWritesMoreThanAPipeHolds()
        {
            // Writes 200000 bytes to each of stdout and stderr, more than a 64 KiB Linux pipe
            // buffer holds, then exits with 3. Task.Run makes a hang fail after 30 seconds and not
            // block the run.
            Task<int> run = Task.Run(() => Util.execCmd("/bin/sh", "-c \"head -c 200000 /dev/zero; head -c 200000 /dev/zero >&2; exit 3\""));
            Assert.True(run.Wait(30000));
            Assert.Equal(3, run.Result);
        }

        [Fact]
        public void GetDBBehaviorReadsOnExistingDB()
        {
            // Settings.Default is shared by the whole process, so the value is saved here and put
            // back at the end.
            string saved = Properties.Settings.Default.OnExistingDB;
            Properties.Settings.Default.OnExistingDB = "Stop";
            // "Stop" with a capital letter still gives STOP, so the comparison ignores case.
            Assert.Equal(Program.DBEXISTS.STOP, Util.getDBBehavior());
            Properties.Settings.Default.OnExistingDB = "replace";
            Assert.Equal(Program.DBEXISTS.REPLACE, Util.getDBBehavior());
            Properties.Settings.Default.OnExistingDB = "anything else";
            Assert.Equal(Program.DBEXISTS.REPLACE, Util.getDBBehavior());
            Properties.Settings.Default.OnExistingDB = saved;
        }
    }
}
