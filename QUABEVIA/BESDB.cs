/*
 * Reads results from a reporting database over one SqlConnection and picks the SQL by schema
 * version. The constructor probes the schema once, and GetNewPropertyResults then routes to the
 * version 6 or version 7 query builder. Property and group selections arrive as lists of
 * PropertySpec or GroupSpec. Each list becomes an OR of per-item conditions written into the SQL
 * text, and the sequence bounds are written in the same way. The query methods return open
 * readers, which the caller must close before running another command on the connection unless
 * multiple active result sets are enabled.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;

namespace QUABEVIA
{
    /// <summary>
    /// Names one property by site, analysis and property ID. RequiresFullETL makes the version 7
    /// query read that property's results from sequence 0 instead of from the caller's lower bound.
    /// </summary>
    public struct PropertySpec
    {
        public int SiteID;
        public int AnalysisID;
        public int PropertyID;
        public bool RequiresFullETL;

        public PropertySpec(int SiteID, int AnalysisID, int PropertyID, bool RequiresFullETL)
        {
            this.SiteID = SiteID;
            this.AnalysisID = AnalysisID;
            this.PropertyID = PropertyID;
            this.RequiresFullETL = RequiresFullETL;
        }
    }

    /// <summary>
    /// Names one group by site and group ID. As a struct it compares by field values, so equal
    /// pairs match each other as dictionary keys.
    /// </summary>
    public struct GroupSpec
    {
        public int SiteID;
        public int GroupID;

        public GroupSpec(int SiteID, int GroupID)
        {
            this.SiteID = SiteID;
            this.GroupID = GroupID;
        }
    }

    public class BESDB
    {
        /// <summary>
        /// Set once in the constructor. Any value other than DBVERSION_BESREPORTING6 selects the
        /// version 7 queries.
        /// </summary>
        public int DBVersion;
        private SqlConnection DBConnection;

        internal const int DBVERSION_BESREPORTING6 = 6;
        internal const int DBVERSION_BESREPORTING7 = 7;

        public BESDB(SqlConnection dbConnection)
        {
            DBConnection = dbConnection;
            // The probe runs a query at once, so the connection must already be open when the
            // object is built.
            DBVersion = GetDBVersion();
        }

        public int GetDBVersion()
        {
            // Check for existence of the LOCAL_OBJECT_DEFS table to tell BES reporting 6 from 7.
            using (SqlDataReader reader = new SqlCommand("SELECT object_id('LOCAL_OBJECT_DEFS')", DBConnection).ExecuteReader())
            {
                // A SELECT without FROM yields exactly one row, so this single Read always has a
                // row to check: 7 when the table exists, 6 otherwise.
                reader.Read();
                if (!reader.IsDBNull(0)) // null = no target, so we're BESreporting 6
                {
                    return DBVERSION_BESREPORTING7;
                }
                else
                {
                    return DBVERSION_BESREPORTING6;
                }
            }
        }

        public string GetCurrentSequenceNumber()
        {
            // @@DBTS is the database's current rowversion value, and fn_varbintohexstr renders it
            // as a 0x-prefixed hex string. The property queries splice that string in unquoted, so
            // SQL Server reads it back as a binary literal in the Sequence comparisons.
            using (SqlDataReader reader = new SqlCommand("SELECT master.dbo.fn_varbintohexstr(@@DBTS)", DBConnection).ExecuteReader())
            {
                reader.Read();
                return reader.GetString(0);
            }
        }

        public SqlDataReader GetNewPropertyResults(string first_sequence, string last_sequence, List<PropertySpec> desiredProperties)
        {
            // With an empty list the WHERE clause would contain empty parentheses, which is
            // invalid SQL.
            if( desiredProperties.Count == 0 )
                throw new System.Exception("Must specify at least one property to retrieve.");

            if (this.DBVersion != DBVERSION_BESREPORTING6) return GetNewPropertyResultsBES7(first_sequence, last_sequence, desiredProperties);
            return GetNewPropertyResultsBES6(first_sequence, last_sequence, desiredProperties);
        }

        /// <summary>
        /// Version 6 rows have no analysis, so analysis_id is returned as the constant 0 and the
        /// property is matched on the result's ID column.
        /// </summary>
        protected SqlDataReader GetNewPropertyResultsBES6(string first_sequence, string last_sequence, List<PropertySpec> desiredProperties)
        {
            List<string> parts = new List<string>();
            foreach (PropertySpec spec in desiredProperties) parts.Add("qr.SiteID = " + spec.SiteID + " AND qr.ID = " + spec.PropertyID); // Property ID is the QuestionResult's FixletID field (ID) and BES's PropertyID field.
            // For specs (site 1, property 5) and (site 2, property 9) the filter is qr.SiteID = 1
            // AND qr.ID = 5 OR qr.SiteID = 2 AND qr.ID = 9. AND binds tighter than OR, so each
            // pair stays together, and the outer parentheses apply the sequence range to all of
            // them.
            string subqueries = String.Join(" OR ", parts.ToArray());

            // The left join keeps results that have no long-text row, and COALESCE takes the short
            // text when present, otherwise the long text. The range excludes first_sequence and
            // includes last_sequence, so rows at the previous bound are not read again.
            SqlCommand command = new SqlCommand(@"SELECT qr.ComputerID as computer_id, qr.SiteID as site_id, 0 as analysis_id, qr.ID as property_id,
COALESCE(qr.ResultsText, lqr.ResultsText) AS results_text, qr.IsFailure as is_error
FROM questionresults qr
LEFT JOIN longquestionresults lqr ON qr.ComputerID = lqr.ComputerID AND qr.ID = lqr.ID
WHERE (" + subqueries + ") AND qr.Sequence > " + first_sequence + " AND qr.Sequence <= " + last_sequence, this.DBConnection);
            // Zero disables the command timeout, so a large scan can run as long as it needs.
            command.CommandTimeout = 0;
            return command.ExecuteReader();
        }

        /// <summary>
        /// Version 7 matches on site, analysis and property, and the long-text join uses all four
        /// key columns.
        /// </summary>
        protected SqlDataReader GetNewPropertyResultsBES7(string first_sequence, string last_sequence, List<PropertySpec> desiredProperties)
        {
            // Static and dynamic results are stored in different tables, so first we need to slice the
            // properties into two groups.  We also need to remember whether or not a slice is empty.
            List<string> sparts = new List<string>();
            List<string> dparts = new List<string>();
            // These flags choose among three query shapes below, so that when called through
            // GetNewPropertyResults each branch only joins a nonempty list.
            bool hasStatic = false;
            bool hasDynamic= false;
            foreach (PropertySpec spec in desiredProperties)
            {
                // Full-ETL specs go to the list queried from sequence 0, and all other specs go to
                // the incremental list.
                if (spec.RequiresFullETL) 
                {
                    dparts.Add("qr.SiteID = " + spec.SiteID + " AND qr.AnalysisID = " + spec.AnalysisID + " AND qr.PropertyID = " + spec.PropertyID);
                    hasDynamic = true;
                }
                else
                {
                    sparts.Add("qr.SiteID = " + spec.SiteID + " AND qr.AnalysisID = " + spec.AnalysisID + " AND qr.PropertyID = " + spec.PropertyID);
                    hasStatic = true;
                }
            }

            string ssubqueries = hasStatic ? String.Join(" OR ", sparts.ToArray()) : "";
            string dsubqueries = hasDynamic ? String.Join(" OR ", dparts.ToArray()) : "";

            // Generate different queries based on whether we need static results, dynamic results, or both.
            if (hasStatic)
            {
                if (hasDynamic)
                {
                    // Both halves select the same columns. UNION ALL therefore stacks incremental
                    // results for normal properties on top of the full history up to last_sequence
                    // for full-ETL properties, and duplicates are kept.
                    SqlCommand command = new SqlCommand(@"SELECT 
                qr.ComputerID as computer_id, 
                qr.SiteID as site_id, 
                qr.AnalysisID as analysis_id,
                qr.PropertyID as property_id, 
                COALESCE(qr.ResultsText, lqr.ResultsText) AS results_text, 
                qr.IsFailure as is_error
            FROM questionresults qr
            LEFT JOIN longquestionresults lqr 
                ON qr.ComputerID = lqr.ComputerID 
                AND qr.AnalysisID = lqr.AnalysisID 
                AND qr.PropertyID = lqr.PropertyID
                AND qr.SiteID = lqr.SiteID
            WHERE (" + ssubqueries + @") 
                  AND qr.Sequence > " + first_sequence + @" 
                  AND qr.Sequence <= " + last_sequence + @"UNION ALL 

            SELECT 
                qr.ComputerID as computer_id, 
                qr.SiteID as site_id, 
                qr.AnalysisID as analysis_id,
                qr.PropertyID as property_id, 
                COALESCE(qr.ResultsText, lqr.ResultsText) AS results_text, 
                qr.IsFailure as is_error
            FROM questionresults qr
            LEFT JOIN longquestionresults lqr 
                ON qr.ComputerID = lqr.ComputerID 
                AND qr.AnalysisID = lqr.AnalysisID 
                AND qr.PropertyID = lqr.PropertyID
                AND qr.SiteID = lqr.SiteID
            WHERE (" + dsubqueries + ") AND qr.Sequence > 0 AND qr.Sequence <= " + last_sequence, this.DBConnection);
                    command.CommandTimeout = 0;
                    return command.ExecuteReader();
                }
                else
                {
                    // Only incremental properties, with Sequence in the range from first_sequence
                    // (excluded) to last_sequence (included).
                    SqlCommand command = new SqlCommand(@"SELECT 
                qr.ComputerID as computer_id, 
                qr.SiteID as site_id, 
                qr.AnalysisID as analysis_id,
                qr.PropertyID as property_id, 
                COALESCE(qr.ResultsText, lqr.ResultsText) AS results_text, 
                qr.IsFailure as is_error
            FROM questionresults qr
            LEFT JOIN longquestionresults lqr 
                ON qr.ComputerID = lqr.ComputerID 
                AND qr.AnalysisID = lqr.AnalysisID 
                AND qr.PropertyID = lqr.PropertyID
                AND qr.SiteID = lqr.SiteID
            WHERE (" + ssubqueries + @") 
               AND qr.Sequence > " + first_sequence + @" 
               AND qr.Sequence <= " + last_sequence, this.DBConnection);
                    command.CommandTimeout = 0;
                    return command.ExecuteReader();
                }
            }
            else
            {
                // Reached when no spec is incremental. The lower bound is 0, so first_sequence is
                // ignored and every result up to last_sequence is read.
                SqlCommand command = new SqlCommand(@"SELECT 
            qr.ComputerID as computer_id, 
            qr.SiteID as site_id, 
            qr.AnalysisID as analysis_id,
            qr.PropertyID as property_id, 
            COALESCE(qr.ResultsText, lqr.ResultsText) AS results_text, 
            qr.IsFailure as is_error
        FROM questionresults qr
        LEFT JOIN longquestionresults lqr 
            ON qr.ComputerID = lqr.ComputerID 
            AND qr.AnalysisID = lqr.AnalysisID 
            AND qr.PropertyID = lqr.PropertyID
            AND qr.SiteID = lqr.SiteID
        WHERE (" + dsubqueries + @") 
            AND qr.Sequence > 0 
            AND qr.Sequence <= " + last_sequence, this.DBConnection);
                command.CommandTimeout = 0;
                return command.ExecuteReader();
            }
        }
        public List<int> GetComputerIDs()
        {
            return _GetComputerIDs(false);
        }
        public List<int> GetDeletedComputerIDs()
        {
            return _GetComputerIDs(true);
        }
        /// <summary>
        /// Worker behind the two wrappers. The flag is written into the SQL as the character 1 or
        /// 0, and ComputerID must be an int column because of GetInt32. Unlike the query methods,
        /// it reads all rows into a list and closes its reader before returning.
        /// </summary>
        public List<int> _GetComputerIDs(bool deleted)
        {
            // Get all computers listed in BES as deleted or non-deleted, depending on the flag
            SqlCommand command = new SqlCommand("SELECT ComputerID from computers WHERE IsDeleted=" + (deleted ? '1' : '0'), DBConnection);
            List<int> ids = new List<int>();
            using (SqlDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    ids.Add(reader.GetInt32(0));
                }
            }
            return ids;
        }

        /// <summary>
        /// Returns one row for each computer and listed group whose fixlet result is marked
        /// relevant. group_id is taken from the fixlet ID.
        /// </summary>
        public SqlDataReader GetAllDynGroupResults(List<GroupSpec> desiredGroups)
        {
            List<string> parts = new List<string>();
            foreach (GroupSpec spec in desiredGroups) parts.Add("fr.SiteID = " + spec.SiteID + " AND fr.ID = " + spec.GroupID);
            string subqueries = String.Join(" OR ", parts.ToArray());

            SqlCommand command = new SqlCommand(@"SELECT fr.ComputerID as computer_id, fr.SiteID as site_id, fr.ID as group_id
 FROM fixletresults fr
 WHERE (" + subqueries + ") AND fr.IsRelevant = 1 ", this.DBConnection);
            command.CommandTimeout = 0;
            return command.ExecuteReader();
        }
        /// <summary>
        /// The WHERE clause matches group definitions to sites by site name through SITENAMEMAP.
        /// For each group, dbo.fn_extractField pulls the SelectedComputerList field out of the
        /// definition's Fields, and it is returned unsplit as cid_list.
        /// </summary>
        public SqlDataReader GetAllManualGroupMembers(List<GroupSpec> desiredGroups)
        {
            List<string> parts = new List<string>();
            foreach (GroupSpec spec in desiredGroups) parts.Add("s.SiteID = " + spec.SiteID + " AND od.ID = " + spec.GroupID);
            string subqueries = String.Join(" OR ", parts.ToArray());

            SqlCommand command = new SqlCommand(@"SELECT s.SiteID as site_id, od.ID as group_id, dbo.fn_extractField( 'SelectedComputerList', 0 , od.Fields ) as cid_list 
 FROM BES_OBJECT_DEFS od, SITENAMEMAP s
 WHERE (" + subqueries + ") AND s.SiteName = od.Sitename ", this.DBConnection);
            command.CommandTimeout = 0;
            return command.ExecuteReader();
        }
    }
}
