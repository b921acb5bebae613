/*
 * Replaces stored property values for the computers and properties touched by an export. Load runs
 * four steps in order. It fills a work table with the affected computer and property pairs,
 * deletes the existing values for those pairs, bulk copies the new values into
 * computer_properties, and stamps last_seen on the affected computers. The delete must come before
 * the insert, or the fresh rows would be removed along with the old ones.
 */
namespace QUABEVIA
{
	using System;
	using System.Data.SqlClient;
	using System.Data;

	public class PropertiesLoader
	{ 
		private static readonly string affectedComputersTable = "tmp_affected_computers_properties";

		private SqlConnection DBConnection;
		private int BatchSize = 100000;
			
		public PropertiesLoader( SqlConnection dbConnection)
		{
			DBConnection = dbConnection;
		}
		public PropertiesLoader( SqlConnection dbConnection, int batchSize )
		{
			DBConnection = dbConnection;
			BatchSize = batchSize;
		}
		public void Load( string propsFilename, string propsComputerIDsFilename )
		{
			// Both files are read through the OLE DB text provider, with this directory as the
			// data source and each filename as the table name. The two files are therefore
			// expected to sit in one directory.
			string path = System.IO.Path.GetDirectoryName(propsFilename);

			LoadAffectedComputers(propsComputerIDsFilename, path);
			DeleteOldPropertyValues( propsComputerIDsFilename, path );
			InsertNewPropertyValues( propsFilename, path );
			UpdateLastPropertiesDate(propsComputerIDsFilename, path);
		}

		protected void LoadAffectedComputers(string cidsFilename, string path)
		{
			// The drop fails when the work table does not exist yet, and ExecuteSafe swallows that
			// failure, so the create starts from a fresh table.
			ExecuteSafe("DROP TABLE " + affectedComputersTable);
			Execute("CREATE TABLE " + affectedComputersTable + " (computer_id int, property_id int)");
			
			System.Data.DataSet myDataSet = new System.Data.DataSet();
			System.Data.OleDb.OleDbConnection myAccessConn;
			// HDR=no treats the first line as data rather than column names.
			myAccessConn = new System.Data.OleDb.OleDbConnection("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + path + ";Extended Properties='text;HDR=no;FMT=Delimited'");
			string strSql = "select * from " + cidsFilename;
			System.Data.OleDb.OleDbDataAdapter myDataAdapter;
			myDataAdapter = new System.Data.OleDb.OleDbDataAdapter(strSql, myAccessConn);

			myDataAdapter.Fill(myDataSet);

			// Without column mappings SqlBulkCopy matches columns by position, so the file's
			// columns must follow the table's order: computer_id, property_id.
			using( SqlBulkCopy bulk = new SqlBulkCopy(DBConnection) )
			{
				bulk.BulkCopyTimeout = 0;        
				bulk.BatchSize = BatchSize;
				bulk.DestinationTableName = affectedComputersTable;	        
				bulk.WriteToServer( myDataSet.Tables[0] );        
			}
		}
		protected void UpdateLastPropertiesDate(string cidsFilename, string path)
		{
			// Sets last_seen to the current UTC time for each computer that has at least one row
			// in the work table.
			Execute(@"
UPDATE computers SET last_seen = getutcdate()
FROM " + affectedComputersTable + @" AS foo
WHERE computers.id = foo.computer_id");
		}

		protected void DeleteOldPropertyValues( string cidFilename, string path )
		{
			Execute(@"
DELETE FROM computer_properties WITH (TABLOCK)
FROM " + affectedComputersTable + @" AS foo
WHERE computer_properties.computer_id = foo.computer_id
  AND computer_properties.property_id = foo.property_id");
		}

		protected void InsertNewPropertyValues( string propsFilename, string path )
		{
			System.Data.DataSet propsDataSet = new System.Data.DataSet();
			System.Data.OleDb.OleDbConnection myAccessConn;
			myAccessConn = new System.Data.OleDb.OleDbConnection("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + path + ";Extended Properties='text;HDR=no;FMT=Delimited'");
			string strSql = "select * from " + propsFilename;
			System.Data.OleDb.OleDbDataAdapter myDataAdapter;
			myDataAdapter = new System.Data.OleDb.OleDbDataAdapter(strSql, myAccessConn);

			myDataAdapter.Fill(propsDataSet);

			// Columns map by position onto computer_properties, so the file's leading empty field
			// lines up with the table's first column.
			using( SqlBulkCopy bulk = new SqlBulkCopy(DBConnection) )
			{
				bulk.BulkCopyTimeout = 0;        
				bulk.BatchSize = BatchSize;
			    bulk.DestinationTableName = "computer_properties";
			    bulk.WriteToServer( propsDataSet.Tables[0] );        
			}
		}

		protected void Execute(string query)
		{
 			SqlCommand command = new SqlCommand( query, DBConnection);
 			command.CommandTimeout = 0; // no timeout
 			command.ExecuteNonQuery();
		}

		protected void ExecuteSafe(string query)
		{
			try 
			{
				Execute( query );
			}
			catch(System.Exception)
			{
			}
		}
	}
}
