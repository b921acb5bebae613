/*
 * Maps one datasource's computer identifiers to local computers.id values. ReadFromDatabase loads
 * the whole map in one query, and afterwards the map is only read.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace QUABEVIA
{
    public class ComputerIDMap
    {
        /// <summary>
        /// Key is the datasource's computer identifier, value is the local computer id.
        /// </summary>
        private Dictionary<long, long> map;

        public ComputerIDMap()
        {
            this.map = new Dictionary<long, long>();
        }

        public long GetCount()
        {
            return this.map.Count;
        }

        /// <summary>
        /// Throws KeyNotFoundException for an unknown ID, so callers check ContainsKey first.
        /// </summary>
        public long this[long BESComputerID]
        {
            get
            {
                return map[BESComputerID];
            }
        }

        public bool ContainsKey(long BESComputerID)
        {
            return map.ContainsKey(BESComputerID);
        }

        public static ComputerIDMap ReadFromDatabase(SqlConnection dbconn, int datasourceID)
        {
            ComputerIDMap map = new ComputerIDMap();

            // Both columns are read with GetInt64, so they must be bigint. If an identifier
            // repeats, the last row read wins.
            SqlCommand command = new SqlCommand("SELECT id, datasource_identifier FROM computers WHERE datasource_id = " + datasourceID.ToString(), dbconn);
            using (SqlDataReader reader = command.ExecuteReader())
            {
                int idOrdinal = reader.GetOrdinal("id");
                int dsIdOrdinal = reader.GetOrdinal("datasource_identifier");

                while (reader.Read())
                {
                    map.map[reader.GetInt64(dsIdOrdinal)] = reader.GetInt64(idOrdinal);
                }
            }

            return map;
        }
    }
}
