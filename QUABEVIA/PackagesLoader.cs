/*
 * Replaces computers_packages rows for the computers listed in a CSV file of ids. Load reads each
 * CSV through the Jet OLE DB text driver into a DataSet, bulk copies it into a fixed-name staging
 * table, and then applies it with SQL statements on the one shared connection. Old rows are either
 * deleted for the affected computers, or the unaffected rows are copied aside, the table is
 * truncated and they are copied back. After that come the new rows, a timestamp update for
 * affected computers, and any unknown package names not yet recorded.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;

namespace QUABEVIA
{
    ///	<summary>
    ///	Executes the bulk inserts for the package table.
    ///	</summary>
    public class PackagesLoader
    {
        /// <summary>
        /// Fixed name, so Load drops any leftover copy before creating it and drops it again at the
        /// end.
        /// </summary>
        private static readonly string affectedComputersTable =
            "tmp_affected_computers_packages";
        private SqlConnection DBConnection;
        /// <summary>
        /// Rows per SqlBulkCopy batch; the two-argument constructor overrides it.
        /// </summary>
        private int BatchSize = 100000;

        /// <summary>
        /// Initializes the loader.
        ///	</summary>
        public PackagesLoader(SqlConnection dbConnection)
        {
            DBConnection = dbConnection;
        }

        ///	<summary>
        ///	Initializes the loader.
        ///	</summary>
        ///	<param name="batchSize">
        ///	The given batchSize controls how many rows of the
        /// file are loaded at a time.
        ///	</param>
        public PackagesLoader(SqlConnection dbConnection, int batchSize)
        {
            DBConnection = dbConnection;
            BatchSize = batchSize;
        }

        ///	<summary>
        ///	Loads package information from the given file to the database in
        ///	the given dbConnection.
        /// 
        /// The method determines which computers packages were reported for, and
        /// removes all old packages information for those computers. Then, it
        /// inserts all new package entries. Finally, the last_installed_app
        /// time for those computers is updated.
        ///	</summary>
        ///	<param name="moveAndTruncate">
        ///	Skip the DELETE and simply move pkgs into a backup table, truncate
        ///	the source table and move them back. This is useful if most or all
        ///	clients have been updated.
        /// </param>
        public void Load(string pkgsFilename,
            string pkgsComputerIDsFilename,
            string unknownPkgsFilename,
            bool moveAndTruncate)
        {
            // The folder becomes the Jet Data Source, and each file name is used as the table in
            // the select.
            string path = System.IO.Path.GetDirectoryName(pkgsFilename);

            // ExecuteSafe ignores the SqlException raised when the table does not exist yet.
            DropAffectedComputersTable();
            PopulateAffectedComputersTable(pkgsComputerIDsFilename, path);

            if (moveAndTruncate)
            {
                // Clears a leftover backup, because SELECT INTO fails if the target table already
                // exists.
                DropOldPackagesTable();
                MoveOldPackages();
                TruncatePackagesTable();
                // After this step computers_packages holds only the rows of computers that did not
                // report, and the insert below adds the reported ones.
                MoveOldPackagesBack();
                InsertNewPackages(pkgsFilename, path);
                DropOldPackagesTable();
            }
            else
            {
                DeleteOldPackages();
                InsertNewPackages(pkgsFilename, path);
            }

            // Runs after the inserts, while the affected-computers table still exists, since the
            // update joins on it.
            UpdateLastInstalledAppsDate();
            InsertNewUnknownPackages(unknownPkgsFilename, path);
            
            DropAffectedComputersTable();
        }

        private void DropAffectedComputersTable()
        {
            ExecuteSafe("DROP TABLE " + affectedComputersTable);
        }

        private void PopulateAffectedComputersTable(string pkgsComputerIDsFilename, string path)
        {
            // Uses Execute rather than ExecuteSafe, so a failed create aborts the load.
            Execute("CREATE TABLE " + affectedComputersTable + "(computer_id int)");
            DataSet dataset = new DataSet();
            OleDbConnection conn = new OleDbConnection(
                "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" +
			          path + ";Extended Properties='text;HDR=no;FMT=Delimited'");
            OleDbDataAdapter adp = new OleDbDataAdapter(
                "select * from " + pkgsComputerIDsFilename, conn);
            adp.Fill(dataset);
            using (SqlBulkCopy cp = new SqlBulkCopy(DBConnection))
            {
                cp.BulkCopyTimeout = 0;
                cp.BatchSize = BatchSize;
                cp.DestinationTableName = affectedComputersTable;
                // No column mappings are set, so columns are copied by position into the single
                // computer_id column.
                cp.WriteToServer(dataset.Tables[0]);
            }
        }

        private void InsertNewUnknownPackages(string unknownPkgsFilename,
            string path)
        {
            ExecuteSafe("DROP TABLE tmp_unknown_packages");
            Execute("CREATE TABLE tmp_unknown_packages" +
                "(name varchar(1024), property_id int)");
            DataSet dataset = new DataSet();
            OleDbConnection conn = new OleDbConnection(
                "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" +
			          path + ";Extended Properties='text;HDR=no;FMT=Delimited'");
            OleDbDataAdapter adp = new OleDbDataAdapter(
                "select * from " + unknownPkgsFilename, conn);
            adp.Fill(dataset);
            using (SqlBulkCopy cp = new SqlBulkCopy(DBConnection))
            {
                cp.BulkCopyTimeout = 0;
                cp.BatchSize = BatchSize;
                cp.DestinationTableName = "tmp_unknown_packages";
                cp.WriteToServer(dataset.Tables[0]);
            }

            // Adds only non-null names that are not already in unknown_packages.
            Execute(@"INSERT INTO unknown_packages(name, property_id)
                    SELECT name, property_id
                    FROM (select * from tmp_unknown_packages
                    where name is not null) foo
                    WHERE name NOT IN (SELECT name FROM unknown_packages)");
						Execute("DROP TABLE tmp_unknown_packages");
        }

        protected void MoveOldPackages()
        {
            // The LEFT JOIN with IS NULL keeps just the rows whose computer is not in the affected
            // table, copying them into a new backup table.
            Execute(
               @"
SELECT computers_packages.computer_id, package_id, computers_packages.property_id
INTO tmp_old_computers_packages
FROM computers_packages
LEFT JOIN " + affectedComputersTable + @" AS foo
 ON foo.computer_id = computers_packages.computer_id
WHERE foo.computer_id IS NULL");
        }

        protected void TruncatePackagesTable()
        {
            Execute("TRUNCATE TABLE computers_packages");
        }

        protected void DropOldPackagesTable()
        {
            // Ignores SqlException, so a missing backup table is not an error.
            try
            {
                Execute("DROP TABLE tmp_old_computers_packages");
            }
            catch (SqlException)
            { }
        }

        protected void MoveOldPackagesBack()
        {
            Execute(
@"
INSERT INTO computers_packages (computer_id, package_id, property_id)
SELECT computer_id, package_id, property_id
FROM tmp_old_computers_packages WITH (TABLOCK)");
        }
        protected void DeleteOldPackages()
        {
            // Removes every existing package row for each affected computer before the new rows
            // are inserted.
            Execute(
@"
DELETE FROM computers_packages WITH (TABLOCK)
FROM " + affectedComputersTable + @" AS foo
WHERE computers_packages.computer_id = foo.computer_id");
        }

        protected void InsertNewPackages(string pkgsFilename, string path)
        {
            ExecuteSafe("DROP TABLE tmp_computers_packages");
            Execute(@"CREATE TABLE tmp_computers_packages (computer_id int, package_id varchar(64), property_id int)");
            DataSet dataset = new DataSet();
            OleDbConnection conn = new OleDbConnection(
                "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" +
			          path + ";Extended Properties='text;HDR=no;FMT=Delimited'");
            OleDbDataAdapter adp = new OleDbDataAdapter(
                "select * from " + pkgsFilename, conn);
            adp.Fill(dataset);
            using (SqlBulkCopy cp = new SqlBulkCopy(DBConnection))
            {
                cp.BulkCopyTimeout = 0;
                cp.BatchSize = BatchSize;
                cp.DestinationTableName = "tmp_computers_packages";
                cp.WriteToServer(dataset.Tables[0]);
            }
            // New rows reach computers_packages only through the staging table, after the whole
            // file has been bulk copied.
            Execute(
@"INSERT INTO computers_packages (computer_id, package_id, property_id) 
                  SELECT computer_id, package_id, property_id FROM tmp_computers_packages");
            Execute("DROP TABLE tmp_computers_packages");
        }

        protected void UpdateLastInstalledAppsDate()
        {
            // Sets both last_installed_app and last_seen to the current UTC time for every
            // affected computer.
            Execute(
@"
UPDATE computers
SET last_installed_app = getutcdate(), last_seen = getutcdate()
FROM " + affectedComputersTable + @" AS foo
WHERE computers.id = foo.computer_id");
        }

        protected void Execute(string query)
        {
            SqlCommand cmd = new SqlCommand(query, DBConnection);
            // 0 lets the command run without a time limit.
            cmd.CommandTimeout = 0;
            cmd.ExecuteNonQuery();
        }

        protected void ExecuteSafe(string query)
        {
            // Only SqlException is ignored; any other exception still propagates to the caller.
            try
            {
                Execute(query);
            }
            catch (SqlException)
            {

            }
        }
    }
}
