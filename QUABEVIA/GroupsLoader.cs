/*
 * Replaces the group memberships of one datasource's computers. It first deletes their existing
 * rows, then bulk inserts a file from disk whose layout is given by a format file. The two
 * statements run without a shared transaction, so if the insert fails the deletes stay in effect.
 */
namespace QUABEVIA
{
	using System;
	using System.Data.SqlClient;

	public class GroupsLoader
	{
		private SqlConnection DBConnection;
		private int BatchSize = 100000;
			
		public GroupsLoader( SqlConnection dbConnection)
		{
			DBConnection = dbConnection;
		}
		public GroupsLoader( SqlConnection dbConnection, int batchSize )
		{
			DBConnection = dbConnection;
			BatchSize = batchSize;
		}
		public void Load( string groupsFilename, string groupsFmtFilename, int datasourceID )
		{
            // Delete all existing group memberships of this datasource and insert the new ones.
			DeleteAllDatasourceComputerGroups( datasourceID );
			InsertNewComputerGroups( groupsFilename, groupsFmtFilename );
		}

		protected void DeleteAllDatasourceComputerGroups(int datasourceID)
		{
			// The T-SQL DELETE with a second FROM removes only memberships of computers that
			// belong to this datasource.
			Execute(@"
DELETE FROM computers_datasource_groups 
from computers 
where computers_datasource_groups.computer_id = computers.id
and computers.datasource_id = " + datasourceID.ToString() );
		}

		protected void InsertNewComputerGroups( string groupsFilename, string fmtFilename)
		{
            // BULK INSERT opens both files on the database server, so the paths must be reachable
            // from there. BATCHSIZE commits every BatchSize rows.
            Execute(@"
BULK INSERT computers_datasource_groups
FROM '" + EscapeLiteral(groupsFilename) + @"'
WITH (TABLOCK, BATCHSIZE=" + BatchSize.ToString() + @", FORMATFILE='" + EscapeLiteral(fmtFilename) + @"')");
		}

		/// <summary>
		/// Doubles single quotes so that a path like a'b.txt fits inside the quoted literal as
		/// a''b.txt. A null value stays null.
		/// </summary>
		private static string EscapeLiteral(string value)
		{
			return value == null ? null : value.Replace("'", "''");
		}

		protected void Execute(string query)
		{
 			SqlCommand command = new SqlCommand( query, DBConnection);
 			command.CommandTimeout = 0; // no timeout
 			command.ExecuteNonQuery();
		}
	}
}
