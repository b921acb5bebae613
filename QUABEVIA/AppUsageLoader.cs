/*
 * Loads a delimited text file of per-computer application usage into SQL Server and merges it into
 * the computer_app_tracking table. The file is bulk-copied into a scratch table, the distinct
 * computer IDs in it are collected, and those computers' existing rows are replaced, either
 * directly, by rebuilding the whole table, or by merging old and new counts into running totals
 * with a baseline. Each step is a separate statement on the one shared connection, so the scratch
 * tables created early must still exist when later steps read them. Afterwards every reporting
 * computer gets its last_app_tracking and last_seen stamped with the current UTC time.
 */
using System;
using System.Data.SqlClient;
using System.Data;

namespace QUABEVIA
{
    public class AppUsageLoader
    {
        /// <summary>
        /// Column list shared by the INSERT and SELECT statements; its order must match the target
        /// table columns positionally in each statement that uses it.
        /// </summary>
        private static readonly string AppUsageColumns = "computer_id, exe_name, baseline_created_at, baseline_total_runs, baseline_total_time, first_used, last_used, total_runs, total_time";
        private static readonly string AppUsageTable = "computer_app_tracking";
        private static readonly string AppUsageTableIndex = "index_1";
        private static readonly string TmpAppUsageTable = "tmp_computer_app_tracking";
        private static readonly string NewAppUsageTable = "tmp_new_computer_app_tracking";
        private static readonly string AffectedComputerIDsTable = "tmp_affected_computer_ids";
        private SqlConnection DBConnection;
        /// <summary>
        /// Rows per SqlBulkCopy batch when loading the text file; the two-argument constructor
        /// overrides it.
        /// </summary>
        private int BatchSize = 100000;

        public AppUsageLoader(System.Data.SqlClient.SqlConnection dbConnection)
        {
            this.DBConnection = dbConnection;
        }

        public AppUsageLoader(System.Data.SqlClient.SqlConnection dbConnection, int batchSize)
        {
            this.DBConnection = dbConnection;
            this.BatchSize = batchSize;
        }

        /// <summary>
        /// combineOldData takes precedence: when it is true, moveAndTruncate is not looked at. Each
        /// branch first drops leftover scratch tables, since the SELECT INTO and CREATE TABLE steps
        /// fail if a table of that name already exists.
        /// </summary>
        public void Load(string appsFilenamePath, string appsComputerIDsFilename, bool moveAndTruncate, bool combineOldData)
        {
            // Parse our path/filename variables
            string appsFilePath = System.IO.Path.GetDirectoryName(appsFilenamePath);
            string appsFilenameShort = System.IO.Path.GetFileName(appsFilenamePath);

            // Merge mode: old and new rows for the affected computers are combined into
            // TmpAppUsageTable, the old rows are deleted, and the merged rows are copied back, so
            // that computer's rows in the main table are rebuilt from the merge.
            if (combineOldData)
            {
                // Cleanup first
                DropTable(AffectedComputerIDsTable);
                DropTable(TmpAppUsageTable);
                DropTable(NewAppUsageTable);

                // Create the tables we'll use
                CreateNewAppUsageTable(NewAppUsageTable);

                // Read our current CSV of CIDs/App Usage into the table
                InsertAppUsageIntoTable(NewAppUsageTable, appsFilenameShort, appsFilePath);

                // Pull the affected computer IDs into their own table
                PopulateAffectedIDsTable(AffectedComputerIDsTable, NewAppUsageTable);

                // Insert any relevant records from our current app usage table
                CombineAppUsageData(TmpAppUsageTable, AppUsageTable, NewAppUsageTable, AffectedComputerIDsTable);

                // Delete any rows for the affected computer IDs
                DeleteAffectedAppUsageRecords(AppUsageTable, AffectedComputerIDsTable);

                // Copy the temp records over
                CopyAppUsage(AppUsageTable, TmpAppUsageTable);

                // Update the last usage date for every computer we heard from
                UpdateLastAppUsageDateFromTable(AffectedComputerIDsTable);

                // Drop all the intermediate tables
                DropTable(AffectedComputerIDsTable);
                DropTable(TmpAppUsageTable);
                DropTable(NewAppUsageTable);
            }
            else if (moveAndTruncate)
            {
                // Cleanup first
                DropTable(AffectedComputerIDsTable);
                DropTable(TmpAppUsageTable);
                DropTable(NewAppUsageTable);

                // Create the tables we'll use
                CreateNewAppUsageTable(NewAppUsageTable);

                // Read our current CSV of CIDs/App Usage into the table
                InsertAppUsageIntoTable(NewAppUsageTable, appsFilenameShort, appsFilePath);

                // Pull the affected computer IDs into their own table
                PopulateAffectedIDsTable(AffectedComputerIDsTable, NewAppUsageTable);

                // Create a temp app usage table to save unaffected records
                SaveUnaffectedAppUsage(TmpAppUsageTable, AppUsageTable, AffectedComputerIDsTable);

                // Truncate our app usage table
                TruncateTable(AppUsageTable);

                // Disable the index
                DisableIndex(AppUsageTable, AppUsageTableIndex);

                // Copy over the unaffected records
                CopyAppUsage(AppUsageTable, TmpAppUsageTable);

                // Copy in the new app usage records
                InsertFullAppUsageIntoTable(AppUsageTable, NewAppUsageTable);

                // Enable the index
                EnableIndex(AppUsageTable, AppUsageTableIndex);

                // Update the last usage date for every computer we heard from
                UpdateLastAppUsageDateFromTable(AffectedComputerIDsTable);

                // Drop all the intermediate tables
                DropTable(TmpAppUsageTable);
                DropTable(NewAppUsageTable);
                DropTable(AffectedComputerIDsTable);
            }
            else
            {
                // Cleanup first
                DropTable(AffectedComputerIDsTable);
                DropTable(NewAppUsageTable);

                // Create the tables we'll use
                CreateNewAppUsageTable(NewAppUsageTable);

                // Read our current CSV of CIDs/App Usage into the table
                InsertAppUsageIntoTable(NewAppUsageTable, appsFilenameShort, appsFilePath);

                // Pull the affected computer IDs into their own table
                PopulateAffectedIDsTable(AffectedComputerIDsTable, NewAppUsageTable);

                // Delete any rows for the affected computer IDs
                DeleteOldAppUsage(AppUsageTable, AffectedComputerIDsTable);

                // Copy in the new app usage records
                InsertFullAppUsageIntoTable(AppUsageTable, NewAppUsageTable);

                // Update the last usage date for every computer we heard from
                UpdateLastAppUsageDateFromTable(AffectedComputerIDsTable);

                // Drop all the intermediate tables
                DropTable(AffectedComputerIDsTable);
                DropTable(NewAppUsageTable);
            }
        }

        protected void CreateNewAppUsageTable(string tableName)
        {
            Execute(@"
CREATE TABLE " + tableName + @"(
  computer_id bigint not null,
  exe_name varchar(255) not null,
  first_used smalldatetime not null,
  last_used smalldatetime not null,
  total_runs bigint not null,
  total_time bigint not null)");
        }

        /// <summary>
        /// Joins the main table to computer IDs read straight from a file on the SQL Server host
        /// through OPENROWSET BULK with a format file; single quotes in both paths are doubled so
        /// they stay inside the string literals.
        /// </summary>
        protected void MoveOldAppUsage(string cidsFilename, String fmtFilename)
        {
            Execute(@"
SELECT *
INTO tmp_old_computer_app_tracking
FROM computer_app_tracking
INNER JOIN openrowset(BULK '" + (cidsFilename ?? "").Replace("'", "''") + "', FORMATFILE='" + (fmtFilename ?? "").Replace("'", "''") + @"') AS foo
 ON foo.computer_id = computer_app_tracking.computer_id");
        }

        /// <summary>
        /// SELECT INTO creates the target table, so it must not exist beforehand; DISTINCT gives
        /// one row per computer even when the file lists many executables for it.
        /// </summary>
        protected void PopulateAffectedIDsTable(string affectedIDsTable, string sourceTable)
        {
            Execute(@"
SELECT DISTINCT computer_id
INTO " + affectedIDsTable + @"
FROM " + sourceTable + " WITH (NOLOCK)");
        }

        /// <summary>
        /// Uses the T-SQL DELETE ... FROM join form: a row of the target table is deleted when its
        /// computer_id appears in the IDs table.
        /// </summary>
        protected void DeleteAffectedAppUsageRecords(string targetTable, string computerIDsTable)
        {
            Execute(@"
DELETE FROM " + targetTable + @" WITH (TABLOCK)
FROM " + computerIDsTable + " affected\r\n"
+ "WHERE affected.computer_id = " + targetTable + ".computer_id");
        }

        /// <summary>
        /// Full outer join pairs new and old rows by computer and executable, then the inner join
        /// keeps only computers present in the file. The unqualified baseline columns come from the
        /// old table. When new.first_used is later than the old baseline_created_at, the old totals
        /// become the new baseline: old runs 10 plus new runs 3 gives baseline 10 and total 13.
        /// Otherwise the new count is added to the baseline: baseline 5 plus new 3 gives 8. With no
        /// old row the comparison is NULL, so the ELSE branch yields the new values and a zero
        /// baseline. With no new row, the old totals are kept.
        /// </summary>
        protected void CombineAppUsageData(string destTable, string oldRecordsTable, string newRecordsTable, string affectedIDsTable)
        {
            Execute(@"
SELECT COALESCE(new.computer_id, cat.computer_id) AS computer_id,
COALESCE(new.exe_name, cat.exe_name) AS exe_name,
CASE WHEN new.first_used > baseline_created_at
     THEN new.first_used
     ELSE COALESCE(baseline_created_at, new.first_used)
END AS baseline_created_at,
CASE WHEN new.first_used > baseline_created_at
     THEN cat.total_runs
     ELSE COALESCE(baseline_total_runs, 0)
END AS baseline_total_runs,
CASE WHEN new.first_used > baseline_created_at
     THEN cat.total_time
     ELSE COALESCE(baseline_total_time, 0)
END AS baseline_total_time,
COALESCE(cat.first_used, new.first_used) AS first_used,
COALESCE(new.last_used, cat.last_used) AS last_used,
CASE WHEN new.first_used > baseline_created_at
     THEN cat.total_runs + new.total_runs
     ELSE COALESCE(baseline_total_runs + new.total_runs, new.total_runs, cat.total_runs)
END AS total_runs,
CASE WHEN new.first_used > baseline_created_at
     THEN cat.total_time + new.total_time
     ELSE COALESCE(baseline_total_time + new.total_time, new.total_time, cat.total_time)
END AS total_time
INTO " + destTable + @"
FROM " + newRecordsTable + @" new
FULL OUTER JOIN " + oldRecordsTable + @" cat
  ON new.computer_id = cat.computer_id
 AND new.exe_name = cat.exe_name
INNER JOIN " + affectedIDsTable + " affected ON affected.computer_id = COALESCE(cat.computer_id, new.computer_id)"
);
        }

        protected void TruncateTable(string tableName)
        {
            Execute(@"TRUNCATE TABLE " + tableName);
        }

        /// <summary>
        /// Dropping a table that does not exist raises a SqlException; swallowing it lets the
        /// cleanup steps run on a clean database.
        /// </summary>
        protected void DropTable(string tableName)
        {
            try
            {
                Execute(@"DROP TABLE " + tableName);
            }
            catch (SqlException)
            {
                // we don't care about exceptions here...
            }
        }

        /// <summary>
        /// Disabling the index before the bulk inserts avoids maintaining it row by row;
        /// EnableIndex must follow, because a disabled index stays unused until it is rebuilt.
        /// </summary>
        protected void DisableIndex(string tableName, string indexName)
        {
            Execute(@"ALTER INDEX " + indexName + " ON " + tableName + " DISABLE");
        }

        protected void EnableIndex(string tableName, string indexName)
        {
            // REBUILD is the statement that brings a disabled index back into use.
            Execute(@"ALTER INDEX " + indexName + " ON " + tableName + " REBUILD");
        }

        protected void CopyAppUsage(string destTable, string sourceTable)
        {
            Execute(@"
INSERT INTO " + destTable + "(" + AppUsageColumns +@")
SELECT " + AppUsageColumns + @"
FROM " + sourceTable + " WITH (TABLOCK)");
        }

        /// <summary>
        /// The anti-join, a LEFT JOIN filtered on a NULL match, keeps only rows whose computer is
        /// absent from the affected IDs. Only the first column in the list carries the src prefix,
        /// which is enough because the new table has only the one computer_id column.
        /// </summary>
        protected void SaveUnaffectedAppUsage(string destTable, string sourceTable, string affectedCidsTable)
        {
            Execute(@"
SELECT src." + AppUsageColumns + @"
INTO " + destTable + @"
FROM " + sourceTable + @" src
LEFT JOIN " + affectedCidsTable + @" AS foo
ON foo.computer_id = src.computer_id
WHERE foo.computer_id IS NULL");
        }

        protected void DeleteOldAppUsage(string tableName, string affectedCidsTable)
        {
            Execute(@"
DELETE FROM " + tableName + @" WITH (TABLOCK)
FROM " + affectedCidsTable + @" AS foo
WHERE computer_app_tracking.computer_id = foo.computer_id");
        }

        /// <summary>
        /// The Jet text driver treats the directory as the database and the file as a table; with
        /// HDR=no the first line is read as data. Without column mappings SqlBulkCopy maps by
        /// position, so the file's columns must follow the destination table's order: computer_id,
        /// exe_name, first_used, last_used, total_runs, total_time.
        /// </summary>
        protected void InsertAppUsageIntoTable(string tableName, string appsFilename, string appsFilePath)
        {
            DataSet ds = new DataSet();

            String connStr = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + appsFilePath + ";Extended Properties='text;HDR=no;FMT=Delimited'";
            System.Data.OleDb.OleDbConnection connection = new System.Data.OleDb.OleDbConnection(connStr);
            // Closing brackets are stripped so the file name cannot end the bracketed table name
            // early.
            System.Data.OleDb.OleDbDataAdapter dataAdapter = new System.Data.OleDb.OleDbDataAdapter("select * from [" + appsFilename.Replace("]", "") + "]", connection);
            dataAdapter.Fill(ds);
            using (SqlBulkCopy bulkCopy = new SqlBulkCopy(DBConnection))
            {
                // A timeout of zero lets the bulk copy run for as long as it needs.
                bulkCopy.BulkCopyTimeout = 0;
                bulkCopy.BatchSize = BatchSize;
                bulkCopy.DestinationTableName = tableName;
                bulkCopy.WriteToServer(ds.Tables[0]);
            }
        }

        /// <summary>
        /// New rows start their baseline at their own first_used with zero baseline runs and time,
        /// so the later merge measures growth from that point.
        /// </summary>
        protected void InsertFullAppUsageIntoTable(string tableName, string newAppUsage)
        {
            Execute(@"
INSERT INTO " + tableName + "(" + AppUsageColumns + @") 
SELECT computer_id, exe_name, first_used, 0, 0, first_used, last_used, total_runs, total_time
FROM " + newAppUsage + " AS foo"
);
        }

        /// <summary>
        /// Joins computers to the given IDs table on computers.id, so only computers that appear in
        /// the file are stamped.
        /// </summary>
        protected void UpdateLastAppUsageDateFromTable(string tableName)
        {
            Execute(@"
UPDATE computers
SET last_app_tracking = getutcdate(), last_seen = getutcdate()
FROM " + tableName + @"
WHERE computers.id = " + tableName + ".computer_id");
        }

        /// <summary>
        /// A CommandTimeout of zero means no limit, which the long table copies rely on. The
        /// connection must already be open, since ExecuteNonQuery does not open it.
        /// </summary>
        protected void Execute(string query)
        {
            SqlCommand command = new SqlCommand(query, this.DBConnection);
            command.CommandTimeout = 0;
            command.ExecuteNonQuery();
        }
    }
}
