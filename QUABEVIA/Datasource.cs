/*
 * Holds one datasources row, loaded by ID when the object is built, and derives from it the
 * connection string for the source database. It also stores the last imported sequence. It returns
 * open readers that list the properties and groups mapped to this datasource through its sites.
 * All access uses the SqlConnection given to the constructor, which must already be open.
 */
using System;
using System.Text;
using System.Data.SqlClient;

namespace QUABEVIA
{
    class Datasource // internal
    {
	    private SqlConnection DBConnection;
        private int ID;
        public string Name;
        public string DBHost;
        public string DBDatabase;
        public bool DBUseWindowsAuth;
        public string DBUsername;
        public string DBPassword;
        public string EXEScanDir;
        public long EXEScanTime;
        public string ETLSchedule;
        public DateTime LastImportTime;
        public string LastSequence;

        public Datasource(SqlConnection db, int id)
        {
            DBConnection = db;
            ID = id;

            Load();
        }

        public void UpdateLastSequence(string newLastSequence)
        {
            SqlCommand command = new SqlCommand("UPDATE datasources SET last_sequence = @last_sequence WHERE id=" + ID, DBConnection);
            // A null sequence is stored as an empty string while the field keeps null, so after a
            // reload the value reads as empty rather than null.
            command.Parameters.AddWithValue("@last_sequence", newLastSequence ?? "");
            command.ExecuteNonQuery();
            LastSequence = newLastSequence;
        }

        private void Load()
        {
            SqlCommand command = new SqlCommand(
                "SELECT name, db_host, db_database, db_use_windows_auth, db_username, db_password, exe_scan_dir, exe_scan_time, etl_schedule, last_import_time, last_sequence FROM datasources WHERE id=" + ID, DBConnection);

            using (SqlDataReader reader = command.ExecuteReader())
            {
                // The result of Read is not checked, so an unknown ID shows up as an exception
                // from the first GetString. name and db_use_windows_auth must be non-null; NULL in
                // any other column becomes null, 0 or DateTime.MinValue.
                reader.Read();
                Name = reader.GetString(0);
                DBHost = reader.IsDBNull(1) ? null : reader.GetString(1);
                DBDatabase = reader.IsDBNull(2) ? null : reader.GetString(2);
                DBUseWindowsAuth = reader.GetBoolean(3);
                DBUsername = reader.IsDBNull(4) ? null : reader.GetString(4);
                DBPassword = reader.IsDBNull(5) ? null : reader.GetString(5);
                EXEScanDir = reader.IsDBNull(6) ? null : reader.GetString(6);
                EXEScanTime = reader.IsDBNull(7) ? 0 : reader.GetInt64(7);
                ETLSchedule = reader.IsDBNull(8) ? null : reader.GetString(8);
                LastImportTime = reader.IsDBNull(9) ? DateTime.MinValue : reader.GetDateTime(9);
                LastSequence = reader.IsDBNull(10) ? null : reader.GetString(10);
            }
        }

        public string GetBESDBConnectionString()
        {
            // With Windows auth the user name and password are left out. For example, database db1
            // on host h1 gives Initial Catalog=db1;Data Source=h1;Integrated Security=SSPI.
            if (DBUseWindowsAuth)
            {
                return String.Format("Initial Catalog={0};Data Source={1};Integrated Security=SSPI", DBDatabase, DBHost);
            }
            else
            {
                return String.Format("Initial Catalog={0};Data Source={1};User ID={2};Password={3}", DBDatabase, DBHost, DBUsername, DBPassword);
            }
        }

        public SqlDataReader GetPropertiesReader()
        {
            // Follows datasource_properties to analyses to sites and keeps only the sites of this
            // datasource. The site, analysis and property columns are datasource-side identifiers,
            // the same triple that PropertySpec and BESTransform key on.
            SqlCommand command = new SqlCommand(@"
		SELECT properties.id, properties.property_type_id, 
		datasource_sites.datasource_identifier as site_id, 
		datasource_analyses.datasource_identifier as analysis_id, 
		datasource_properties.datasource_identifier as property_id, 
		properties.requires_full_etl
        FROM properties inner join datasource_properties on (properties.id = datasource_properties.property_id)
		inner join datasource_analyses on (datasource_properties.datasource_analysis_id = datasource_analyses.id)
		inner join datasource_sites on (datasource_analyses.datasource_site_id = datasource_sites.id)
		WHERE datasource_sites.datasource_id=" + ID, DBConnection);

            return command.ExecuteReader();
        }

        public SqlDataReader GetGroupsReader()
        {
            // The inner join returns only groups that appear in datasource_groups_groups, and
            // DISTINCT drops the repeats when a group appears there in several rows.
            SqlCommand command = new SqlCommand(@"
		SELECT distinct datasource_groups.id, 
		datasource_sites.datasource_identifier as site_id, 
		datasource_groups.datasource_identifier as group_id, 
        datasource_groups.static_flag
		FROM datasource_groups_groups inner join datasource_groups on (datasource_groups_groups.datasource_group_id = datasource_groups.id)
		inner join datasource_sites on (datasource_groups.datasource_site_id = datasource_sites.id)
		WHERE datasource_sites.datasource_id=" + ID, DBConnection);

            return command.ExecuteReader();
        }
    }
}
