/*
 * Builds SQL Server views and a rollup table for license reporting, running as CLR stored
 * procedures over the in-process context connection. CreateCatalogViews reads dictionary ids and
 * table schemas from INFORMATION_SCHEMA and generates three views for each base_ table, merging
 * rows across dictionaries with COALESCE. RollupLicenseCube rebuilds license_cube_rollup in one
 * transaction: it drops and recreates the table, then inserts a grand-total row, the rows streamed
 * by LicenseCubePartialRollup through INSERT ... EXEC, and per-app rows, and finally indexes the
 * name columns. The interval names from WarehouseConfig.getIntervalNames fix the trailing columns
 * of both the table and every insert, so all steps must work from the same dictionary.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using Microsoft.SqlServer.Server;

public class StoredProcedures
{
    /// <summary>
    /// For each entry of TABLE_NAMES, creates or alters the views {t}, blessed_{t} and
    /// qualified_{t} over base_{t}, with one LEFT OUTER JOIN per dictionary; key columns come
    /// straight from base_{t} and every other column is the first non-null value across
    /// dictionaries.
    /// </summary>
    [SqlProcedure]
    public static void CreateCatalogViews()
    {
		// Maps each base table suffix to the entity name that every generated view writes out as
		// the literal ar_model column.
		System.Collections.Generic.Dictionary<string, string> TABLE_NAMES = 
			new System.Collections.Generic.Dictionary<string, string>();
		
		TABLE_NAMES.Add("executables", "Executable");
		TABLE_NAMES.Add("app_executables", "AppExecutable");
		TABLE_NAMES.Add("apps", "App");
		TABLE_NAMES.Add("app_software_title_versions", "AppSoftwareTitleVersion");
		TABLE_NAMES.Add("software_title_versions", "SoftwareTitleVersion");
		TABLE_NAMES.Add("packages", "Package");
		TABLE_NAMES.Add("software_titles", "SoftwareTitle");
		TABLE_NAMES.Add("publishers", "Publisher");

		// Filled only while processing executables, with the COALESCE expression of each listed
		// column, and then used to build full_name; entries start as null.
		System.Collections.Generic.Dictionary<string, string> lastUsedIntervalCols =
			new System.Collections.Generic.Dictionary<string, string>(3);
		lastUsedIntervalCols.Add("name", null);
		lastUsedIntervalCols.Add("versionmajor", null);
		lastUsedIntervalCols.Add("versionminor", null);
	
        // Create the views
        using (SqlConnection conn = new SqlConnection("context connection=true"))
        {
            conn.Open();

            // Ids are read in ascending priority and pushed, so enumerating the stack yields them
            // in reverse; that order decides which dictionary wins inside each COALESCE, e.g. ids
            // 5, 2, 9 read in that order give COALESCE(b_9.x,b_2.x,b_5.x).
            System.Collections.Generic.Stack<int> appDictionaryIds = new System.Collections.Generic.Stack<int>();
            // Dictionaries flagged blessed; a row counts as blessed when its key exists in any of
            // them.
            System.Collections.Generic.List<int> blessedAppDictionaryIds = new System.Collections.Generic.List<int>();

            SqlCommand comm = new SqlCommand(
                "SELECT id, blessed from app_dictionaries order by priority asc",
                conn
            );
            SqlDataReader rdr = comm.ExecuteReader();
            while (rdr.Read())
            {
                // app_dictionaries.id is read as a 16-bit value and widened to int for the stack
                // and the alias names.
                Int16 app_dictionary_id = rdr.GetSqlInt16(0).Value;
                appDictionaryIds.Push(app_dictionary_id);
                if (rdr.GetSqlBoolean(1) == SqlBoolean.True)
                    blessedAppDictionaryIds.Add(app_dictionary_id);
            }
            // The reader must be closed before comm runs another statement on the same connection,
            // which happens for every table below.
            rdr.Close();
        
            foreach (KeyValuePair<string,string> pair in TABLE_NAMES)
			{
                string tableName = pair.Key;
				string entityName = pair.Value;
				
                // Get the primary keys for the underlying base structure
                System.Collections.Generic.List<string> keyCols = new System.Collections.Generic.List<string>();
                // Filled in descending ordinal order so that ToArray, which returns stack items in
                // pop order, lists the columns in table order.
                System.Collections.Generic.Stack<string> columnSqls = new System.Collections.Generic.Stack<string>();
                // nameSql receives the COALESCE of the dont_care or whiteout column and stateSql
                // that column's name; both stay empty if the table has neither.
                string nameSql = "";
                string stateSql = "";
                System.Collections.Generic.List<string> joins = new System.Collections.Generic.List<string>();
				System.Collections.Generic.List<string> blesseds = new System.Collections.Generic.List<string>();

                // Primary key columns of base_{t} other than app_dictionary_id; they identify the
                // same entity in every dictionary and form the join conditions.
                comm.CommandText = @"
                    SELECT INFORMATION_SCHEMA.KEY_COLUMN_USAGE.COLUMN_NAME
                    FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE 
					inner join INFORMATION_SCHEMA.TABLE_CONSTRAINTS 
					ON (INFORMATION_SCHEMA.KEY_COLUMN_USAGE.CONSTRAINT_NAME = 
						INFORMATION_SCHEMA.TABLE_CONSTRAINTS.CONSTRAINT_NAME
						and INFORMATION_SCHEMA.KEY_COLUMN_USAGE.TABLE_NAME =
						INFORMATION_SCHEMA.TABLE_CONSTRAINTS.TABLE_NAME)
                    WHERE INFORMATION_SCHEMA.TABLE_CONSTRAINTS.CONSTRAINT_TYPE = 'PRIMARY KEY'
                    AND INFORMATION_SCHEMA.TABLE_CONSTRAINTS.TABLE_NAME = 'base_{0}'
                    AND INFORMATION_SCHEMA.KEY_COLUMN_USAGE.COLUMN_NAME != 'app_dictionary_id'";
                comm.CommandText = string.Format(comm.CommandText, tableName);
                rdr = comm.ExecuteReader();

                while (rdr.Read())
                    keyCols.Add(rdr.GetSqlString(0).ToString());
                rdr.Close();

                // Create joins
                foreach (int app_dictionary_id in appDictionaryIds)
                {
                    // One alias per dictionary, joined on every key column plus its own dictionary
                    // id; for table apps with key id and dictionary 3 this gives LEFT OUTER JOIN
                    // base_apps AS b_3 ON (base_apps.id = b_3.id AND b_3.app_dictionary_id = 3),
                    // and the outer join keeps base rows that a dictionary lacks.
                    string[] colChecks = new string[keyCols.Count];
                    int z = 0;
                    foreach (string col in keyCols)
                        colChecks[z++] = string.Format(
                            "base_{0}.{1} = b_{2}.{1}",
                            tableName,
                            col,
                            app_dictionary_id
                        );
                    joins.Add(
                        string.Format(
                            "LEFT OUTER JOIN base_{0} AS b_{1} ON ({2} AND b_{1}.app_dictionary_id = {1})",
                            tableName,
                            app_dictionary_id,
                            string.Join(" AND ", colChecks)
                        )
                    );
				}

                // Every column except app_dictionary_id, read last to first; see columnSqls for
                // why.
                comm.CommandText = @"
                    SELECT COLUMN_NAME 
                    FROM INFORMATION_SCHEMA.COLUMNS 
                    WHERE TABLE_NAME = 'base_{0}' 
                    AND lower(COLUMN_NAME) != 'app_dictionary_id' 
                    ORDER BY ORDINAL_POSITION DESC";

                // Create cols
                comm.CommandText = string.Format(comm.CommandText, tableName);
                rdr = comm.ExecuteReader();
                while (rdr.Read())
                {
                    string colName = rdr.GetSqlString(0).ToString();
                    // Key columns are taken unchanged from the base table, since every joined
                    // alias matches them anyway.
                    if (keyCols.Contains(colName))
                    {
                        columnSqls.Push("base_" + tableName + "." + colName);
                    }
                    else
                    {
                        // Non-key columns become COALESCE(b_id1.col, b_id2.col, ...) in stack
                        // order.
                        string[] colChecks = new string[appDictionaryIds.Count];
                        int z = 0;
                        foreach (int app_dictionary_id in appDictionaryIds)
                            colChecks[z++] = string.Format("b_{0}.{1}", app_dictionary_id, colName);

                        // SQL Server's COALESCE needs at least two arguments, so a trailing NULL
                        // is added when only one dictionary exists.
                        if (appDictionaryIds.Count == 1)
                        {
                            System.Array.Resize(ref colChecks, colChecks.Length + 1);
                            colChecks[z++] = "NULL";
                        }

                        string coalesce = string.Format("COALESCE({0})", string.Join(",", colChecks));

                        // dont_care and whiteout are left out of the column list; the view writes
                        // nameSql AS [stateSql] instead, and the qualified view filters on nameSql
                        // = 0.
                        if (colName == "dont_care" || colName == "whiteout")
                        {
                            stateSql = colName;
                            nameSql = coalesce;
                        }
                        else
                        {
                            columnSqls.Push(coalesce + " as [" + colName + "]");
                        }

                        // Records the merged expression so full_name follows the same dictionary
                        // precedence as the visible columns.
                        if (tableName == "executables" && lastUsedIntervalCols.ContainsKey(colName))
                        {
                            lastUsedIntervalCols[colName] = coalesce;
                        }
                    }
                }
                rdr.Close();

                string joinSql = string.Join("\n", joins.ToArray());
                string colSql = string.Join(",\n", columnSqls.ToArray());

                if (tableName == "executables")
                {
                    // full_name appends ' major.minor' to the name; a NULL version value makes the
                    // concatenation NULL and isnull substitutes '', so FOO with 2 and 1 gives 'FOO
                    // 2.1', and with a NULL minor just 'FOO'.
                    colSql += @",
                        {0} + isnull(' ' + cast(({1}) AS varchar) + '.' + cast(({2}) AS varchar),'') AS [full_name]
                        ";

                    colSql = string.Format(
                        colSql,
                        lastUsedIntervalCols["name"],
                        lastUsedIntervalCols["versionmajor"],
                        lastUsedIntervalCols["versionminor"]
                    );
                }
                // 'blessability' of the rows is determined by whether
                // the id_key (id/guid) in the 'blessed' data set is NOT NULL,
                // i.e. whether there is a definition in at least one column
                // indicating the key is actually meaningful.
                string blessedCaseEntry;
                if (tableName == "publishers")
                {
                    // Every publisher is considered blessed.
                    blessedCaseEntry = "CAST(1 AS BIT)";
                }
                else if (blessedAppDictionaryIds.Count == 0)
                {
                    // No blessed dictionaries, so nothing is blessed.
                    blessedCaseEntry = "CAST(0 AS BIT)";
                }
                else
                {
                    // For blessed dictionaries 1 and 4 and first key column id this builds b_1.id
                    // IS NOT NULL OR b_4.id IS NOT NULL; only the first key column is tested, and
                    // blesseds stays empty in the two branches above.
                    foreach (int app_dictionary_id in blessedAppDictionaryIds)
                        blesseds.Add(
                            string.Format(
                                "b_{0}.{1} IS NOT NULL",
                                app_dictionary_id,
                                keyCols[0]
                            )
                        );
                    blessedCaseEntry = string.Format(
                        "CASE WHEN ({0}) THEN CAST(1 AS BIT) ELSE CAST(0 AS BIT) END",
                        string.Join(" OR ", blesseds.ToArray())
                    );
                }

                // **********
                // Run the full, unrestricted version
                // **********
                comm.CommandText = string.Format(
                    "SELECT 1 FROM sysobjects WHERE id = object_id('{0}') AND type = 'V'",
                    tableName
                );
                // The sysobjects lookup chooses between CREATE and ALTER, so rerunning the
                // procedure replaces existing views instead of failing.
                string createOrAlter = (comm.ExecuteScalar() != null ? "ALTER" : "CREATE");

                // Placeholders: {0} table, {1} columns, {2} merged state expression, {3} its
                // column name, {4} blessed flag, {5} joins, {6} entity name; DISTINCT collapses
                // rows that become identical after merging.
                comm.CommandText = createOrAlter + @" VIEW {0} AS SELECT DISTINCT {1},
{2} AS [{3}],
{4} AS [blessed],
'{6}' as ar_model
FROM base_{0} {5}";

                comm.CommandText = string.Format(comm.CommandText, 
                    tableName, colSql, nameSql, stateSql,
                    blessedCaseEntry, string.Join("\n", joins.ToArray()), TABLE_NAMES[tableName]);

                comm.ExecuteNonQuery();

                // **********
                // Run AUTHORIZED version
                // **********
                comm.CommandText = string.Format(
                    "SELECT 1 FROM sysobjects WHERE id = object_id('blessed_{0}') AND type = 'V'", tableName
                );
                createOrAlter = (comm.ExecuteScalar() != null ? "ALTER" : "CREATE");

                // Same columns, restricted to blessed rows, so blessed is the constant 1.
                comm.CommandText = createOrAlter + @" VIEW blessed_{0} AS SELECT DISTINCT {1},
{2} AS [{3}],
CAST(1 AS BIT) AS [blessed],
'{6}' as ar_model
FROM base_{0} {4}
WHERE ({5})";

                // With no per-dictionary tests the filter compares the constant flag with 1:
                // CAST(1 AS BIT) = 1 keeps every publisher row, while CAST(0 AS BIT) = 1 keeps
                // none.
                comm.CommandText = string.Format(comm.CommandText,
                    tableName, colSql, nameSql, stateSql,
                    string.Join("\n", joins.ToArray()),
					blesseds.Count > 0 ? string.Join(" OR ", blesseds.ToArray()) : blessedCaseEntry + " = 1",
                    TABLE_NAMES[tableName]);

                comm.ExecuteNonQuery();

                // **********
                // Run UNAUTHORIZED version
                // **********
                comm.CommandText = string.Format(
                    "SELECT 1 FROM sysobjects WHERE id = object_id('qualified_{0}') AND type = 'V'", tableName
                );
                createOrAlter = (comm.ExecuteScalar() != null ? "ALTER" : "CREATE");

                // Blessed rows whose merged state expression equals 0, with the state column
                // written as constant 0; the placeholder order differs from the views above, with
                // {2} state name, {3} joins, {4} filter and {5} state expression.
                comm.CommandText = createOrAlter + @" VIEW qualified_{0} AS SELECT DISTINCT {1},
CAST(0 AS BIT) AS {2},
CAST(1 AS BIT) AS blessed,
'{6}' as ar_model
FROM base_{0} {3}
WHERE ({4})
AND {5} = 0";

                comm.CommandText = string.Format(comm.CommandText,
                    tableName, colSql, stateSql,
                    string.Join("\n", joins.ToArray()),
                    blesseds.Count > 0 ? string.Join(" OR ", blesseds.ToArray()) : blessedCaseEntry + " = 1",
                    nameSql, TABLE_NAMES[tableName]);

                comm.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// Streams one result set whose columns match license_cube_rollup so that populateMiddleRollup
    /// can insert it with INSERT ... EXEC; every fact row, joined to its app_dimension labels, is
    /// handed to Rollup at three depths before any row is sent.
    /// </summary>
    [SqlProcedure]
    public static void LicenseCubePartialRollup()
    {
        Rollup rollup = new Rollup();
        Dictionary<int, string> intervals;

        using (SqlConnection conn = new SqlConnection("Context Connection=true"))
        {
            // The last_used_interval_{key} columns of license_facts.* are read by ordinal offset
            // from the one for the smallest key, so they must sit next to each other in the table.
            string query = @"SELECT license_facts.*, " +
                " app_dimension.id,  " +
                " app_dimension.publisher_id, app_dimension.publisher, " +
                " app_dimension.software_title_id, app_dimension.software_title, " +
                " app_dimension.software_title_version_id, app_dimension.software_title_version, " +
                " app_dimension.app_id as app_app_id, app_dimension.app " +
                " FROM license_facts INNER JOIN app_dimension ON license_facts.app_id = app_dimension.id " +
                " ORDER BY computer_id";
            SqlCommand comm = new SqlCommand(query, conn);

            conn.Open();
            intervals = LicenseCubeRollup.WarehouseConfig.getIntervalNames(conn, null);
            int numIntervals = intervals.Count;
            // The smallest interval key locates the first last_used_interval column.
            int minInterval = int.MaxValue;

            foreach (int i in intervals.Keys)
                if (i < minInterval)
                    minInterval = i;

            using (SqlDataReader rdr = comm.ExecuteReader())
            {
                int ColComputerID = rdr.GetOrdinal("computer_id");

                int ColAppPublisherID = rdr.GetOrdinal("publisher_id");
                int ColAppPublisher = rdr.GetOrdinal("publisher");

                int ColAppSoftwareTitleID = rdr.GetOrdinal("software_title_id");
                int ColAppSoftwareTitle = rdr.GetOrdinal("software_title");

                int ColAppSoftwareTitleVersionID = rdr.GetOrdinal("software_title_version_id");
                int ColAppSoftwareTitleVersion = rdr.GetOrdinal("software_title_version");

                int ColTotalRuns = rdr.GetOrdinal("total_runs");
                int ColTotalTime = rdr.GetOrdinal("total_time");
                int ColAvgRunsPerDay = rdr.GetOrdinal("avg_runs_per_day");
                int ColAvgRunTime = rdr.GetOrdinal("avg_run_time");

                // With no intervals the ordinal is never used, because intervalsInUse is then
                // empty.
                int ColLastUsedIntervalFirst = 
                    numIntervals == 0 ? 0 : rdr.GetOrdinal("last_used_interval_" + minInterval);

                while (rdr.Read())
                {
                    long computerId = rdr.GetInt64(ColComputerID);

                    long totalTime = 0;
                    long totalRuns = 0;
                    double avgTime = 0;
                    double avgRuns = 0;
                    // One flag per interval, set when the fact row has a non-null value in that
                    // interval's column.
                    bool[] intervalsInUse = new bool[numIntervals];

                    // Publisher, title and version as id/name pairs; the GUIDs are turned into
                    // strings so all six fit one string array.
                    string[] tuple = new string[6];
                    tuple[0] = rdr.GetGuid(ColAppPublisherID).ToString();
                    tuple[1] = rdr.GetString(ColAppPublisher);
                    tuple[2] = rdr.GetGuid(ColAppSoftwareTitleID).ToString();
                    tuple[3] = rdr.GetString(ColAppSoftwareTitle);
                    tuple[4] = rdr.GetGuid(ColAppSoftwareTitleVersionID).ToString();
                    tuple[5] = rdr.GetString(ColAppSoftwareTitleVersion);

                    // NULL measures count as zero.
                    if (!rdr.IsDBNull(ColTotalRuns))
                        totalRuns = rdr.GetInt64(ColTotalRuns);
                    if (!rdr.IsDBNull(ColTotalTime))
                        totalTime = rdr.GetInt64(ColTotalTime);

                    if (!rdr.IsDBNull(ColAvgRunsPerDay))
                        avgRuns = rdr.GetDouble(ColAvgRunsPerDay);
                    if (!rdr.IsDBNull(ColAvgRunTime))
                        avgTime = rdr.GetDouble(ColAvgRunTime);

                    for (int i = 0; i < intervalsInUse.Length; i++)
                        if (!rdr.IsDBNull(ColLastUsedIntervalFirst + i))
                            intervalsInUse[i] = true;

                    // The same measures are accumulated three times under prefixes of the tuple:
                    // publisher, title and version (6 strings), publisher and title (4), and
                    // publisher alone (2).
                    rollup.accumulate(tuple, computerId, totalRuns, totalTime, avgRuns, avgTime, intervalsInUse);

                    rollup.accumulate(new string[] { tuple[0], tuple[1], tuple[2], tuple[3] },
                        computerId, totalRuns, totalTime, avgRuns, avgTime, intervalsInUse);

                    rollup.accumulate(new string[] { tuple[0], tuple[1] },
                        computerId, totalRuns, totalTime, avgRuns, avgTime, intervalsInUse);

                }
            }
        }

        // The 13 fixed columns have the same order as the table built by createLicenseCubeRollup;
        // interval columns follow in intervals.Values order, matching the table's trailing
        // columns.
        SqlMetaData[] cols = 
        {
            new SqlMetaData("app_publisher_id", SqlDbType.UniqueIdentifier),
            new SqlMetaData("app_publisher", SqlDbType.NVarChar, 256),
            new SqlMetaData("app_software_title_id", SqlDbType.UniqueIdentifier),
            new SqlMetaData("app_software_title", SqlDbType.NVarChar, 256),
            new SqlMetaData("app_software_title_version_id", SqlDbType.UniqueIdentifier),
            new SqlMetaData("app_software_title_version", SqlDbType.NVarChar, 256),
            new SqlMetaData("app_app_id", SqlDbType.UniqueIdentifier),
            new SqlMetaData("app_app", SqlDbType.NVarChar, 256),
            new SqlMetaData("total_computers", SqlDbType.BigInt), 
            new SqlMetaData("total_runs", SqlDbType.BigInt),
            new SqlMetaData("total_time", SqlDbType.BigInt),
            new SqlMetaData("average_runs_per_day", SqlDbType.Real),
            new SqlMetaData("average_run_time", SqlDbType.Real)
        };

        SqlMetaData[] meta_cols = new SqlMetaData[cols.Length + intervals.Count];
        cols.CopyTo(meta_cols, 0);
        int meta_idx = cols.Length;

        foreach (string intervalName in intervals.Values)
            meta_cols[meta_idx++] = new SqlMetaData(intervalName, SqlDbType.BigInt);

        // One record object is reused for every row sent through the pipe.
        SqlDataRecord row = new SqlDataRecord(meta_cols);
        SqlPipe pipe = SqlContext.Pipe;
        pipe.SendResultsStart(row);

        // Columns 6 and 7 are never written later, so setting them once leaves them NULL in every
        // row.
        row.SetValue(6, null); // GUID for app_app is unspecified here
        row.SetValue(7, null);

        foreach (RollupRecord r in rollup.allRecords())
        {
            // Columns 0–5 are cleared on each pass so that, with the record reused, values from
            // the previous record do not carry over.
            row.SetValue(0, null);
            row.SetValue(1, null);
            row.SetValue(2, null);
            row.SetValue(3, null);
            row.SetValue(4, null);
            row.SetValue(5, null);
            // Index 8 is total_computers, the first column after the dimension fields.
            r.populateSqlDataRecord(row, 8);
            pipe.SendResultsRow(row);
        }

        pipe.SendResultsEnd();
    }

    /// <summary>
    /// Drops and recreates license_cube_rollup inside the caller's transaction; a SqlException from
    /// DROP, such as when the table does not exist yet, is ignored.
    /// </summary>
    private static void createLicenseCubeRollup(SqlConnection conn, SqlTransaction trans, Dictionary<int, string> intervalNames)
    {
        SqlCommand comm = new SqlCommand("DROP TABLE license_cube_rollup", conn, trans);
        try
        {
            comm.ExecuteNonQuery();
        }
        catch (SqlException)
        {
            // nop
        }

        string tableDef =
@"CREATE TABLE license_cube_rollup (
app_publisher_id uniqueidentifier,
app_publisher varchar(255),
app_software_title_id uniqueidentifier,
app_software_title varchar(255),
app_software_title_version_id uniqueidentifier,
app_software_title_version varchar(255),
app_app_id uniqueidentifier,
app_app varchar(255),
total_computers bigint,
total_runs bigint,
total_time bigint,
average_runs_per_day real,
average_run_time real";

        // One bigint column per interval name, in Values order; the insert queries rely on this
        // same order.
        foreach (string intervalName in intervalNames.Values)
        {
            tableDef += ", " + intervalName + " bigint";
        }

        tableDef += ")";

        comm = new SqlCommand(tableDef, conn, trans);
        comm.ExecuteNonQuery();
    }

    /// <summary>
    /// Builds the interval aggregate suffix: {7: week} gives ", count(DISTINCT
    /// last_used_interval_7) AS week", and an empty dictionary gives an empty string; COUNT
    /// DISTINCT counts distinct non-null values.
    /// </summary>
    private static string intervalCountExprs(Dictionary<int, string> intervalNames)
    {
        string ret = "";
        foreach (KeyValuePair<int, string> pair in intervalNames)
        {
            ret += ", count(DISTINCT last_used_interval_" + pair.Key + ") AS " + pair.Value;
        }
        return ret;
    }

    /// <summary>
    /// Grand-total row: every dimension column is NULL, computers are counted distinctly across all
    /// facts, runs and time are summed, and the per-fact averages are averaged.
    /// </summary>
    private static void populateTopRollup(SqlConnection conn, SqlTransaction trans, Dictionary<int, string> intervalNames)
    {
        string query = @"INSERT INTO license_cube_rollup
        SELECT 
        NULL as app_publisher_id,
        NULL AS app_publisher,
        NULL as app_software_title_id,
        NULL AS app_software_title,
        NULL as app_software_title_version_id,
        NULL AS app_software_title_version,
        NULL as app_app_id,
        NULL AS app_app,
        count(DISTINCT computer_id) AS total_computers,
        sum(total_runs) AS total_runs,
        sum(total_time) AS total_time,
        avg(avg_runs_per_day) AS average_runs_per_day,
        avg(avg_run_time) AS average_run_time" + intervalCountExprs(intervalNames) +
" FROM license_facts";

        SqlCommand comm = new SqlCommand(query, conn, trans);
        comm.ExecuteNonQuery();
    }

    /// <summary>
    /// Finest level: one row per app_id, aggregated in the subquery and then labelled from
    /// app_dimension; the inner join drops app_ids missing from app_dimension.
    /// </summary>
    private static void populateBottomRollup(SqlConnection conn, SqlTransaction trans, Dictionary<int, string> intervalNames)
    {
        string query = @"INSERT INTO license_cube_rollup
        SELECT 
        publisher_id as app_publisher_id,
        publisher AS app_publisher,
        software_title_id as app_software_title_id,
        software_title AS app_software_title,
        software_title_version_id as app_software_title_version_id,
        software_title_version AS app_software_title_version,
        ad.app_id as app_app_id,
        app AS app_app,
        total_computers,
        total_runs,
        total_time,
        average_runs_per_day,
        average_run_time";

        // Selects the interval columns by name from the subquery, where intervalCountExprs gave
        // them their aliases.
        foreach (string intervalName in intervalNames.Values)
        {
            query += ", " + intervalName;
        }

               query += @" FROM (
SELECT app_id,
       count(computer_id) AS total_computers,
       sum(total_runs) AS total_runs,
       sum(total_time) AS total_time,
       avg(avg_runs_per_day) AS average_runs_per_day,
       avg(avg_run_time) AS average_run_time" + intervalCountExprs(intervalNames) +
@" FROM license_facts
GROUP BY license_facts.app_id
) AS foo
INNER JOIN app_dimension ad ON ad.id = foo.app_id";

        SqlCommand comm = new SqlCommand(query, conn, trans);
        comm.ExecuteNonQuery();
    }

    private static void populateMiddleRollup(SqlConnection conn, SqlTransaction trans, Dictionary<int, string> intervalNames)
    {
        // Inserts whatever LicenseCubePartialRollup streams, so its column list must match the
        // table's.
        string query = "INSERT INTO license_cube_rollup EXEC dbo.LicenseCubePartialRollup";

        SqlCommand comm = new SqlCommand(query, conn, trans);
        comm.ExecuteNonQuery();
    }

    /// <summary>
    /// Creates one index per name column, named license_cube_rollup_&lt;column&gt;, after the data
    /// is loaded.
    /// </summary>
    private static void indexLicenseCubeRollup(SqlConnection conn, SqlTransaction trans)
    {
        string[] indices = new string[] {
            "app_publisher",
            "app_software_title",
            "app_software_title_version",
            "app_app"};

        foreach (string index in indices)
        {
            SqlCommand comm = new SqlCommand("CREATE INDEX license_cube_rollup_" + index + " ON license_cube_rollup (" + index + ")", conn, trans);
            comm.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Interval names are read once and passed to every step, so the table's trailing columns and
    /// every insert agree. All work runs in one transaction: if any step throws, Commit is skipped
    /// and disposing the transaction rolls it back.
    /// </summary>
    [SqlProcedure]
    public static void RollupLicenseCube()
    {
        using (SqlConnection conn = new SqlConnection("Context Connection=true"))
        {
            conn.Open();

            using (SqlTransaction trans = conn.BeginTransaction())
            {
                Dictionary<int, string> intervalNames = LicenseCubeRollup.WarehouseConfig.getIntervalNames(conn, trans);

                createLicenseCubeRollup(conn, trans, intervalNames);

                populateTopRollup(conn, trans, intervalNames);
                populateMiddleRollup(conn, trans, intervalNames); // 2nd-to-greatest dimensionality
                populateBottomRollup(conn, trans, intervalNames);

                indexLicenseCubeRollup(conn, trans);

                trans.Commit();
            }
        }
    }
};
