/*
 * Reads each row of the last_used_intervals table, using the caller's connection and transaction,
 * into a map from interval id to a generated name built from that id.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace LicenseCubeRollup {
    class WarehouseConfig {
        // Get names for intervals
        public static Dictionary<Int32, String> getIntervalNames(SqlConnection conn, SqlTransaction trans) {
            Dictionary<Int32,String> intervalNames = new Dictionary<Int32,String>();
            // The transaction is passed along because SqlClient rejects commands on a connection
            // with a pending transaction unless they are enlisted in it.
            SqlCommand cmd =  new SqlCommand("SELECT id, name FROM last_used_intervals", conn, trans);
            using (SqlDataReader rdr = cmd.ExecuteReader()) {
			    Int32 ordId = rdr.GetOrdinal("id");
                Int32 ordName = rdr.GetOrdinal("name");
			    while (rdr.Read()) {
                    // The id is narrowed from Int64 to Int32 for the key. For example, id 3 maps
                    // to "last_used_interval_3", and a repeated id overwrites its earlier entry.
                    intervalNames[(Int32)rdr.GetInt64(ordId)] = "last_used_interval_" + rdr.GetInt64(ordId);
			    }
            }
            return intervalNames;
        }
    }
}
