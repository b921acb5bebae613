/*
 * Syncs one datasource's computers and inventory data from a BES database into the database behind
 * KatamariDBConnection. Run sets up the datasource record and a second connection to the BES
 * database once per instance. It then fixes a sequence window from the stored last sequence to the
 * BES database's current one, reconciles the computers table, streams the window's property and
 * group results through writers into CSV files in TempDir, and bulk loads those files. The writer
 * fields and ComputerIDs are filled during extraction and read during loading, so the steps must
 * keep that order. The stored sequence moves forward only if every step returns without throwing.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Collections.Generic;
using System.Diagnostics;

namespace QUABEVIA
{
    ///	<summary>
    ///	ETLProcess encapsulates the logic for an ETL process, and is the core
    /// coordinator of the overall workflow. The process involves:
    /// <list type="number">
    /// <item><description>Reading datasource information from the inventory
    /// database connection.</description></item>
    /// <item><description>Updating the computers table with the full set of rows
    /// currently in the BigFix database.</description></item>
    /// <item><description>Extracting and transforming the data from BigFix.
    /// </description></item>
    /// </list>
    /// </summary>
    public class ETLProcess
    {
        /// <summary>
        /// Used both to look up datasource rows and as a literal spliced into the delete statements
        /// in UpdateComputers.
        /// </summary>
        private int DatasourceID;
        private SqlConnection KatamariDBConnection;
        private string TempDir;
        private string FormatFilesDir;

        /// <summary>
        /// Guards Initialize, so repeated Run calls on one instance reuse the BES connection opened
        /// the first time instead of opening another.
        /// </summary>
        private bool Initialized = false;
        private Datasource BESDatasource;
        private SqlConnection BESDBConnection;
        private BESDB BESDatabase;

        /// <summary>
        /// Created anew on each run in ExtractAndTransformProperties; LoadToKatamariDB reads
        /// PkgWriter's affected count, so loading must follow extraction on the same instance.
        /// </summary>
        private AppUsageWriter AppWriter;
        private PackagesWriter PkgWriter;
        private PropertiesWriter PropWriter;

        /// <summary>
        /// Keyed by BES computer id; the mapped value is what the writers receive. Filled in
        /// ExtractAndTransform after UpdateComputers has inserted any new computers.
        /// </summary>
        private ComputerIDMap ComputerIDs;

        /// <summary>
        /// Bounds of the property results fetched this run; LastSequence is also what gets stored
        /// once the run succeeds.
        /// </summary>
        private string FirstSequence;
        private string LastSequence;

        ///	<summary>
        ///	Creates an ETLProcess.
        ///	</summary>
        ///	<param name="db">
        ///	A SqlConnection to the inventory database.
        ///	</param>
        ///	<param name="datasourceID">
        ///	The ID of the datasource to extract from.
        ///	</param>
        ///	<param name="tempDir">
        ///	The directory in which to save the files that will be bulk copied
        ///	into the database.
        ///	</param>
        ///	<param name="fmtDir">
        ///	The directory containing the format files.
        ///	</param>
        public ETLProcess(SqlConnection db, int datasourceID, string tempDir,
            string fmtDir)
        {
            KatamariDBConnection = db;
            DatasourceID = datasourceID;
            TempDir = tempDir;
            FormatFilesDir = fmtDir;
        }

        ///	<summary>
        ///	Executes the ETL process.
        /// 
        /// <c>Exceptions:</c>
        /// <list type="number">
        /// <item><description>If it fails for any reason, it will throw an
        /// excepton.
        /// </description></item>
        /// </list>
        ///	</summary>
        public void Run()
        {
            if (!Initialized)
            {
                Initialize();
            }

            // A datasource with no stored sequence starts from "0".
            FirstSequence = BESDatasource.LastSequence ?? "0";
            // Captured before any extraction, so the window stays fixed for the whole run even if
            // the BES database advances meanwhile.
            LastSequence = BESDatabase.GetCurrentSequenceNumber();

            UpdateComputers();
            ExtractAndTransform();
            LoadToKatamariDB();

            // Reached only when every earlier step returned normally; if one throws, the stored
            // sequence is unchanged and the next run reads the same window again.
            BESDatasource.UpdateLastSequence(LastSequence);
        }
        
        ///	<summary>
        ///	Reads the datasource and opens the connection to the BES database.
        ///	</summary>
        private void Initialize()
        {
            BESDatasource = new Datasource(KatamariDBConnection, DatasourceID);
            // The connection string comes from the datasource record, with an Application Name
            // setting prepended to it.
            BESDBConnection = new SqlConnection("Application Name=BigFix Inventory ETL;" +
                BESDatasource.GetBESDBConnectionString());
            BESDBConnection.Open();

            BESDatabase = new BESDB(BESDBConnection);
            Initialized = true;
        }

        ///	<summary>
        ///	Reads the current contents of the computers table for the
        ///	given datasource, and compares it against the current contents of
        ///	the BES database. Any previously unknown BES computers are inserted
        ///	into the computers table.
        ///	</summary>
        private void UpdateComputers()
        {
            // Snapshot of the computers already known for this datasource, taken before any
            // inserts; it filters both the new-computer list and the deleted-computer list below.
            ComputerIDMap allComputers = 
                ComputerIDMap.ReadFromDatabase(KatamariDBConnection,
																			DatasourceID);
            List<int> newComputers = BESDatabase.GetComputerIDs();

            using (DataTable tmp = new DataTable())
            {
                // Untyped columns whose names match the destination columns, so the mappings below
                // can pair them by name; other columns of computers are not supplied by the copy.
                tmp.Columns.Add("datasource_id");
                tmp.Columns.Add("datasource_identifier");

                foreach (int id in newComputers)
                {
                    // Only ids missing from the snapshot are staged, so a rerun adds no
                    // duplicates. Example: known {1, 2}, BES {1, 2, 3} gives one row, for 3.
                    if (!allComputers.ContainsKey(id))
                    {
                        DataRow row = tmp.NewRow();
                        row[0] = DatasourceID;
                        row[1] = id.ToString();
                        tmp.Rows.Add(row);
                    }
                }

                using (SqlBulkCopy cp = new SqlBulkCopy(KatamariDBConnection))
                {
                    // A timeout of 0 lets the bulk copy run without a time limit; the commands
                    // below use CommandTimeout 0 in the same way.
                    cp.BulkCopyTimeout = 0;
                    cp.DestinationTableName = "computers";
                    SqlBulkCopyColumnMapping m0 = new SqlBulkCopyColumnMapping(
                        "datasource_id", "datasource_id");
                    cp.ColumnMappings.Add(m0);
                    SqlBulkCopyColumnMapping m1 = new SqlBulkCopyColumnMapping(
                        "datasource_identifier", "datasource_identifier");
                    cp.ColumnMappings.Add(m1);
                    cp.WriteToServer(tmp);
                }
            }
            
						// Only deleted ids that this datasource already knows are staged for
						// removal.
						List<int> deleted =	BESDatabase.GetDeletedComputerIDs();
            using (DataTable tmpCID = new DataTable())
            {
                tmpCID.Columns.Add("computer_id");

                foreach (int cid in deleted)
                {
                    if (allComputers.ContainsKey(cid))
                    {
                        DataRow row = tmpCID.NewRow();
                        row[0] = cid.ToString();
                        tmpCID.Rows.Add(row);
                    }
                }

                // Drops a staging table left behind by an earlier run that stopped partway,
                // because the create that follows fails if the table already exists.
                SqlCommand command = new SqlCommand(
                    @"if exists (select 1
                                 from  sysobjects
                                 where  id = object_id('tmp_deleted_cids')
                                 and   type = 'U')
                                 drop table tmp_deleted_cids
                                 ",
                    KatamariDBConnection);
                command.CommandTimeout = 0;
                command.ExecuteNonQuery();
                command = new SqlCommand("create table tmp_deleted_cids (computer_id int)",
                    KatamariDBConnection);
                command.CommandTimeout = 0;
                command.ExecuteNonQuery();

                using (SqlBulkCopy cp = new SqlBulkCopy(KatamariDBConnection))
                {
                    cp.BulkCopyTimeout = 0;
                    cp.DestinationTableName = "tmp_deleted_cids";
                    cp.WriteToServer(tmpCID);
                }
            }
                        
            // Each child-table delete joins through computers to turn the staged BES id into
            // computers.id, matching the string datasource_identifier against the int column, and
            // is limited to this datasource. These deletes have to run before the computers rows
            // go, or the join would find nothing.
            SqlCommand delCommand = new SqlCommand(
												@"DELETE FROM computer_properties WITH (TABLOCK)
                     FROM tmp_deleted_cids,
                     computers
                     WHERE computers.id = computer_properties.computer_id
                     AND computers.datasource_identifier = tmp_deleted_cids.computer_id AND computers.datasource_id = " + DatasourceID,
                     KatamariDBConnection);
            delCommand.CommandTimeout = 0;
            delCommand.ExecuteNonQuery();

            delCommand = new SqlCommand(
												@"DELETE FROM computers_packages WITH (TABLOCK)
                     FROM tmp_deleted_cids,
                     computers
                     WHERE computers.id = computers_packages.computer_id
                     AND computers.datasource_identifier = tmp_deleted_cids.computer_id AND computers.datasource_id = " + DatasourceID,
                     KatamariDBConnection);
            delCommand.CommandTimeout = 0;
            delCommand.ExecuteNonQuery();

            delCommand = new SqlCommand(
												@"DELETE FROM computer_app_tracking WITH (TABLOCK)
                     FROM tmp_deleted_cids,
                     computers
                     WHERE computers.id = computer_app_tracking.computer_id
                     AND computers.datasource_identifier = tmp_deleted_cids.computer_id AND computers.datasource_id = " + DatasourceID,
                     KatamariDBConnection);
            delCommand.CommandTimeout = 0;
            delCommand.ExecuteNonQuery();

            delCommand = new SqlCommand(
												@"DELETE FROM computers_executables WITH (TABLOCK)
                     FROM tmp_deleted_cids,
                     computers
                     WHERE computers.id = computers_executables.computer_id
                     AND computers.datasource_identifier = tmp_deleted_cids.computer_id AND computers.datasource_id = " + DatasourceID,
                     KatamariDBConnection);
            delCommand.CommandTimeout = 0;
            delCommand.ExecuteNonQuery();

						delCommand = new SqlCommand(
                        @"DELETE FROM computers_datasource_groups WITH (TABLOCK)
                     FROM tmp_deleted_cids,
                     computers
                     WHERE computers.id = computers_datasource_groups.computer_id
                     AND computers.datasource_identifier = tmp_deleted_cids.computer_id AND computers.datasource_id = " + DatasourceID,
                     KatamariDBConnection);
						delCommand.CommandTimeout = 0;
						delCommand.ExecuteNonQuery();

            // The computers rows go last, once nothing in the child tables still refers to them.
            delCommand = new SqlCommand(
                        @"DELETE FROM computers WITH (TABLOCK)
                     FROM tmp_deleted_cids
                     WHERE computers.datasource_identifier = tmp_deleted_cids.computer_id AND computers.datasource_id = " + DatasourceID,
                     KatamariDBConnection);
            delCommand.CommandTimeout = 0;
            delCommand.ExecuteNonQuery();
            
						// Removes the staging table; if an earlier statement threw, the table
						// stays and the drop at the start of the next run clears it.
						delCommand = new SqlCommand("DROP TABLE tmp_deleted_cids", KatamariDBConnection);
						delCommand.CommandTimeout = 0;
            delCommand.ExecuteNonQuery();
				}

    /// <summary>
    /// Executes the ETL transform step.
    /// </summary>
    private void ExtractAndTransform()
    {
        // Read again, not reused from UpdateComputers, so computers inserted moments ago get
        // mappings.
        ComputerIDs = ComputerIDMap.ReadFromDatabase(KatamariDBConnection,
            DatasourceID);
        ExtractAndTransformProperties();
        ExtractAndTransformGroups();
    }

    ///	<summary>
    ///	Executes the ETL extract and transform step for properties, packages,
    ///	and app usage.
    ///	</summary>
    private void ExtractAndTransformProperties()
    {
        // Package map read from the inventory database and handed to the packages writer.
        PackageMap pkgMap = PackageMap.ReadFromDatabase(KatamariDBConnection);
        // All three writers must exist before BuildTransformFromProperties runs, because it passes
        // these references into the transform.
        PropWriter = new PropertiesWriter(TempDir);
        PkgWriter = new PackagesWriter(TempDir, pkgMap);
        AppWriter = new AppUsageWriter(TempDir);

        BESTransform transform = new BESTransform(ComputerIDs);

        using (SqlDataReader rdr = BESDatasource.GetPropertiesReader())
        {
            // Registers one transformer per configured property, keyed by site, analysis and
            // property id.
            BuildTransformFromProperties(transform, rdr, BESDatabase.DBVersion);
        }

        List<PropertySpec> specs = transform.GetDesiredProperties();
        // With no properties configured, the writers are still finished so the files they opened
        // are closed and the load step has files to read.
        if (specs.Count == 0)
        {
            PropWriter.Finish();
            PkgWriter.Finish();
            AppWriter.Finish();
            return;
        }

        Stopwatch totalStopwatch = new Stopwatch();
        totalStopwatch.Start();
        // Fetches only the results in the fixed sequence window, for the requested properties.
        using (SqlDataReader rdr = BESDatabase.GetNewPropertyResults(FirstSequence,
            LastSequence, specs))
        {
            int computer_ids, site_ids, analysis_ids, property_ids, results_texts,
                is_errors;
            // Column ordinals are resolved once so the loop can read fields by position.
            computer_ids = rdr.GetOrdinal("computer_id");
            site_ids = rdr.GetOrdinal("site_id");
            analysis_ids = rdr.GetOrdinal("analysis_id");
            property_ids = rdr.GetOrdinal("property_id");
            results_texts = rdr.GetOrdinal("results_text");
            is_errors = rdr.GetOrdinal("is_error");

            Stopwatch databaseTimer = new Stopwatch();
            Stopwatch transformTimer = new Stopwatch();
            Stopwatch stopWatch = new Stopwatch();
            int counter = 0;

            stopWatch.Start();
            databaseTimer.Start();
            while (rdr.Read())
            {
                int bigfixComputerID = rdr.GetInt32(computer_ids);
                int siteID = rdr.GetInt32(site_ids);
                int analysisID = rdr.GetInt32(analysis_ids);
                int propertyID = rdr.GetInt32(property_ids);
                string value = rdr.GetString(results_texts);
                // is_error arrives as a byte; any nonzero value counts as an error.
                bool isError = rdr.GetByte(is_errors) != 0;

                // databaseTimer covers the time spent in Read and the field reads, and
                // transformTimer covers the transform call; the two are toggled around every row.
                databaseTimer.Stop();
                transformTimer.Start();
                transform.transformAndWrite(bigfixComputerID, siteID, analysisID,
                    propertyID, value, isError);
                transformTimer.Stop();
                counter++;
                // Reports throughput every 10000 rows; for example, 10000 rows in 2500 ms prints
                // 10000 * 1000.0 / 2500 = 4000 rows/sec, then the window restarts.
                if (counter == 10000)
                {
                    Console.WriteLine(String.Format("Current rate: {0} rows/sec",
                        (counter * 1000.0) / stopWatch.ElapsedMilliseconds));
                    stopWatch.Reset();
                    stopWatch.Start();
                    counter = 0;
                }

                databaseTimer.Start();
            }

            databaseTimer.Stop();
            Console.WriteLine(String.Format("Database(Properties): {0} sec",
                (databaseTimer.ElapsedMilliseconds) / 1000.0));
            Console.WriteLine(String.Format("Transform(Properties): {0} sec",
                (transformTimer.ElapsedMilliseconds) / 1000.0));
        }

        // The transform is finished before the writers are closed.
        transform.finish();
        PropWriter.Finish();
        PkgWriter.Finish();
        AppWriter.Finish();

        long total = totalStopwatch.ElapsedMilliseconds;
        Console.WriteLine(String.Format("BES extract-transform total: {0} sec",
            (total) / 1000.0));
    }

		///	<summary>
    ///	Executes the ETL extract and transform step for groups.
    ///	</summary>
    private void ExtractAndTransformGroups()
    {
        // Collects the configured groups, then writes membership rows for the mapped computers to
        // a groups file in TempDir.
        GroupsWriter writer = new GroupsWriter(TempDir);

        using (SqlDataReader rdr = BESDatasource.GetGroupsReader())
        {
            while (rdr.Read())
            {
                // Each value is unboxed as long before narrowing to int, so these columns must
                // come back as 64-bit integers or the cast throws InvalidCastException.
                int id = (int)(long)rdr["id"];
                int siteID = (int)(long)rdr["site_id"];
                int groupID = (int)(long)rdr["group_id"];
                bool staticFlag = (bool)rdr["static_flag"];
                writer.AddDesiredGroup(id, siteID, groupID, staticFlag);
            }
        }

        // With no groups configured, the writer is only finished so its file is closed for the
        // load step.
        if (writer.DesiredGroups.Count == 0)
        {
            writer.Finish();
            return;
        }

        Stopwatch totalStopwatch = new Stopwatch();
        totalStopwatch.Start();

        // Dynamic groups: each result row is one computer's membership in one group.
        if (writer.DesiredDynGroups.Count > 0)
        {
            using (SqlDataReader rdr = BESDatabase.GetAllDynGroupResults(writer.DesiredDynGroups))
            {
                int computer_ids, site_ids, group_ids;
                computer_ids = rdr.GetOrdinal("computer_id");
                site_ids = rdr.GetOrdinal("site_id");
                group_ids = rdr.GetOrdinal("group_id");

                Stopwatch databaseTimer = new Stopwatch();
                Stopwatch transformTimer = new Stopwatch();
                Stopwatch stopWatch = new Stopwatch();
                int counter = 0;

                stopWatch.Start();
                databaseTimer.Start();
                while (rdr.Read())
                {
                    int bigfixComputerID = rdr.GetInt32(computer_ids);
                    int siteID = rdr.GetInt32(site_ids);
                    int groupID = rdr.GetInt32(group_ids);

                    databaseTimer.Stop();
                    transformTimer.Start();
                    // Rows for BES computers that have no mapping are skipped.
                    if (ComputerIDs.ContainsKey(bigfixComputerID))
                    {
                        writer.Write(ComputerIDs[bigfixComputerID], siteID,
                            groupID);
                    }

                    transformTimer.Stop();
                    counter++;
                    if (counter == 10000)
                    {
                        Console.WriteLine(String.Format("Current rate: {0} rows/sec",
                            (counter * 1000.0) / stopWatch.ElapsedMilliseconds));
                        stopWatch.Reset();
                        stopWatch.Start();
                        counter = 0;
                    }

                    databaseTimer.Start();
                }

                databaseTimer.Stop();
                Console.WriteLine(String.Format("Database(DynGroups): {0} sec",
                    (databaseTimer.ElapsedMilliseconds) / 1000.0));
                Console.WriteLine(String.Format("Transform(DynGroups): {0} sec",
                    (transformTimer.ElapsedMilliseconds) / 1000.0));
            }
        }

        // Static groups: each row carries the group's whole member list in one delimited string.
        if (writer.DesiredStaticGroups.Count > 0)
        {
            using (SqlDataReader rdr = BESDatabase.GetAllManualGroupMembers(writer.DesiredStaticGroups))
            {
                int site_ids, group_ids, cid_lists;

                site_ids = rdr.GetOrdinal("site_id");
                group_ids = rdr.GetOrdinal("group_id");
                cid_lists = rdr.GetOrdinal("cid_list");

                Stopwatch databaseTimer = new Stopwatch();
                Stopwatch transformTimer = new Stopwatch();
                Stopwatch stopWatch = new Stopwatch();
                int counter = 0;

                stopWatch.Start();
                databaseTimer.Start();
                while (rdr.Read())
                {
                    // Rows with a null member list are skipped before the timers switch.
                    if (rdr.IsDBNull(cid_lists))
                    {
                        continue;
                    }

                    int siteID = rdr.GetInt32(site_ids);
                    int groupID = rdr.GetInt32(group_ids);
                    string cidList = rdr.GetString(cid_lists);

                    databaseTimer.Stop();
                    transformTimer.Start();

                    // Splits the list on '|' and skips empty pieces and a lone double quote.
                    // Example: "12||34" yields 12 and 34. Any other non-numeric piece makes
                    // Convert.ToInt32 throw and aborts the run.
                    char[] splitter = {'|'};
                    string[] cidStrings = cidList.Split(splitter);
                    foreach (string s in cidStrings)
                    {
                        if (s.Length > 0 && s != "\"")
                        {
                            int cid = Convert.ToInt32(s);
                            if (ComputerIDs.ContainsKey(cid))
                            {
                                writer.Write(ComputerIDs[cid], siteID, groupID);
                            }
                        }
                    }
                    transformTimer.Stop();
                    // Counts group rows, not members, so the printed rate is in group rows.
                    counter++;
                    if (counter == 10000)
                    {
                        Console.WriteLine(String.Format("Current rate: {0} rows/sec",
                            (counter * 1000.0) / stopWatch.ElapsedMilliseconds));
                        stopWatch.Reset();
                        stopWatch.Start();
                        counter = 0;
                    }

                    databaseTimer.Start();
                }

                databaseTimer.Stop();
                Console.WriteLine(String.Format("Database(ManualGroups): {0} sec",
                    (databaseTimer.ElapsedMilliseconds) / 1000.0));
                Console.WriteLine(String.Format("Transform(ManualGroups): {0} sec",
                    (transformTimer.ElapsedMilliseconds) / 1000.0));
            }
        }

        // Called on every path that gets this far, so the groups file is always closed before
        // loading.
        writer.Finish();

        long total = totalStopwatch.ElapsedMilliseconds;
        Console.WriteLine(String.Format("BES extract-transform: {0} sec",
            (total) / 1000.0));
    }

    ///	<summary>
    ///	Executes the bulk loads.
    ///	</summary>
    private void LoadToKatamariDB()
    {
        // Number of mapped computers for this datasource, used as the base for the half-threshold
        // below.
        long n = ComputerIDs.GetCount();

        Stopwatch totalStopwatch = new Stopwatch();
        totalStopwatch.Start();

        {
            // Load Properties
            PropertiesLoader ptLoader = new PropertiesLoader(KatamariDBConnection);
            // Loads the properties CSV together with its list of affected computer ids.
            ptLoader.Load(System.IO.Path.Combine(TempDir, "properties.csv"),
                System.IO.Path.Combine(TempDir, "properties_computer_ids.csv"));
        }

        //compute whether we recreate packages
        bool affected = PkgWriter.GetAffectedComputersCount() > (n / 2);


        // Load Packages
        PackagesLoader pkgLoader = new PackagesLoader(KatamariDBConnection);
        // The flag computed just above is true when more than half of the mapped computers
        // reported packages. It uses integer division: with n = 1000, 501 affected computers gives
        // true and 500 gives false. It is passed as moveAndTruncate.
        pkgLoader.Load(System.IO.Path.Combine(TempDir, "packages.csv"),
            System.IO.Path.Combine(TempDir, "packages_computer_ids.csv"),
            System.IO.Path.Combine(TempDir, "unknown_packages.csv"),
            affected);

        AppUsageLoader usage = new AppUsageLoader(KatamariDBConnection);
        // App usage loading gets the same flag, which is derived from the package counts, not from
        // the app usage counts.
        usage.Load(System.IO.Path.Combine(TempDir, "app_usage.csv"),
            System.IO.Path.Combine(TempDir, "app_usage_computer_ids.csv"), affected, true);

        // Load Groups
        GroupsLoader grouper = new GroupsLoader(KatamariDBConnection);
        // Groups are loaded using a format file from FormatFilesDir together with the datasource
        // id.
        grouper.Load(System.IO.Path.Combine(TempDir, "groups.csv"), System.IO.Path.Combine(FormatFilesDir, "Groups.xml"),
            DatasourceID);

        Console.WriteLine(String.Format("BES Load: {0} sec",
            (totalStopwatch.ElapsedMilliseconds) / 1000.0));
    }

        ///	<summary>
        ///	Using the given dataReader, configures the ITransformWriters in transform.
        ///	</summary>
        private void BuildTransformFromProperties(BESTransform transform,
            SqlDataReader rdr, int dbVersion)
        {
            // Each row configures one property; the writer chosen depends on property_type_id.
            while (rdr.Read())
            {
                int siteID = (int)(long)rdr["site_id"];
                // For the DBVERSION_BESREPORTING6 version the analysis_id column is not read and 0
                // is used instead.
                int analysisID = dbVersion == BESDB.DBVERSION_BESREPORTING6 ? 0 : (int)(long)rdr["analysis_id"];
                int propertyID = (int)(long)rdr["property_id"];
                bool req_etl = (bool)rdr["requires_full_etl"];

                // Types 1, 2 and 3 select the properties, app usage and packages writers; any
                // other type registers nothing. App usage always gets a null argument and false
                // for requires_full_etl.
                switch ((int)rdr["property_type_id"])
                {
                    case 1: //Property
                        transform.addTransformer(siteID, analysisID, propertyID, PropWriter,
                            rdr["id"], req_etl);
                        break;
                    case 2: //Application Usage
                        transform.addTransformer(siteID, analysisID, propertyID, AppWriter,
                            null, false);
                        break;
                    case 3: //Packages
                        transform.addTransformer(siteID, analysisID, propertyID, PkgWriter,
                            rdr["id"], req_etl);
                        break;
                }
            }
        }
    }
}
