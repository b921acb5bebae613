using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace QUABEVIA
{
    ///	<summary>
    ///	Maps package names to package ids. To generate a map, use
    ///	ReadFromDatabase.
    ///	</summary>
    public class PackageMap
    {
        private Dictionary<string, Guid> ExactMatches;
        private Lexer<Guid> WildcardMatches;

        ///	<summary>
        ///	Creates an empty package map.
        ///	</summary>
        public PackageMap()
        {
            ExactMatches = new Dictionary<string, Guid>();
            WildcardMatches = new Lexer<Guid>();
        }

        ///	<summary>
        ///	Generates a PackageMap from the given database connection.
        ///	</summary>
        public static PackageMap ReadFromDatabase(SqlConnection dbconn)
        {
            PackageMap map = new PackageMap();
            // The aliases "id" and "name" must stay, because the ordinal lookups below use them.
            // dbconn must already be open.
            SqlCommand cmd = new SqlCommand("SELECT package_id as id, package_name as name FROM catalog_dimension where type = 'package'", dbconn);
            using (SqlDataReader rdr = cmd.ExecuteReader())
            {
                int idOrd = rdr.GetOrdinal("id");
                int nameOrd = rdr.GetOrdinal("name");
                while (rdr.Read())
                {
                    // A NULL name or id makes GetString or GetGuid throw, which aborts the whole
                    // load.
                    map.Add(rdr.GetString(nameOrd), rdr.GetGuid(idOrd));
                }
            }
            return map;
        }

        /// <summary>
        /// Adds a value that can then be retrieved using Convert or Match.
        /// </summary>
        ///	<remarks>
        ///	If matchString contains a *, it will become a wildcard match,
        ///	treating the * as a regex .*.
        ///	
        ///	<c>Precondition:</c> value is not null.
        /// </remarks>
        public void Add(string matchString, Guid value)
        {
            // Any '*' sends the name to the lexer. A repeated exact name keeps the last value
            // read.
            if (matchString.IndexOf('*') == -1)
            {
                ExactMatches[matchString] = value;
            }
            else
            {
                WildcardMatches.Add(matchString, value);
            }
        }

        /// <summary>
        /// Returns true if a candidate was matched. The match is optionally
        /// returned as the second value, if candidate matched.
        /// </summary>
        ///	<remarks>
        ///	<c>Precondition:</c> candidate is not null.
        ///	</remarks>
        public bool Match(string candidate, ref Guid value)
        {
            // Exact names are checked first, so they win over any wildcard pattern that also
            // matches.
            if (ExactMatches.ContainsKey(candidate))
            {
                value = ExactMatches[candidate];
                return true;
            }
            else
            {
                // On this path only the lexer can set value.
                return WildcardMatches.Match(candidate, ref value);
            }
        }
    }
}
