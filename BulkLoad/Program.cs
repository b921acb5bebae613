/*
 * Bulk-loads a delimited text file into a SQL Server table from the command line. Main parses the
 * arguments, checks that the file exists and is not empty, opens the SQL connection, then reads
 * the file through the OLE DB text driver. If any column name ends in "_guid", every row is
 * buffered into a DataTable with Guid columns; otherwise rows stream straight from the reader into
 * SqlBulkCopy. Progress and errors go through log, which filters by the static debuglvl that the
 * flags set.
 */
using System;
using System.IO;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;

namespace BulkLoad
{
   class Program
   {
      static string usage = "Usage: bulkload <file> <server> <database> <table> [-d | -q[q]] -T | -U <username> -P <password>";

      /// <summary>
      /// Levels are ordered by value, so log prints a message only when its level is at or below
      /// debuglvl. Silent messages therefore always print.
      /// </summary>
      enum debuglevels {
         Silent=0,
         Error,
         Warn,
         Info,
         Debug
      }

      /// <summary>
      /// Defaults to Info, so Debug lines appear only with -d.
      /// </summary>
      static debuglevels debuglvl = debuglevels.Info;
      
      static void Main(string[] args)
      {
         string file;
         string dbServer;
         string dbName;
         string dbTable;

         bool useIntegratedSecurity = false;
         string userName="";
         string passWord="";

         // If any of the first four positional arguments is missing, indexing throws and the usage
         // text is shown instead.
         try {
            file = args[0];
            dbServer = args[1];
            dbName = args[2];
            dbTable = args[3];

         }
         catch (Exception) {
            log(debuglevels.Silent, usage);
            return;
         }

         // Set after -U or -P so that the value following the flag is consumed and not parsed as a
         // flag. Unrecognised arguments are ignored.
         bool skip_next = false;
         for (int i=4; i<args.Length; i++){
            if (skip_next) {
               skip_next = false;
               continue;
            }
            switch(args[i]) {
               case "-d":
                  debuglvl = debuglevels.Debug;
                  break;
               case "-q":
                  debuglvl = debuglevels.Error;
                  break;
               case "-qq":
                  debuglvl = debuglevels.Silent;
                  break;
               case "-T":
                  useIntegratedSecurity = true;
                  break;
               case "-U":
                  userName = args[i+1];
                  skip_next = true;
                  break;
               case "-P":
                  passWord = args[i+1];
                  skip_next = true;
                  break;
               default:
                  break;
            }
         }

         // Without -T, a user name is required; the password may stay empty.
         if (!useIntegratedSecurity && userName==""){
            log(debuglevels.Silent, usage);
            return;
         }
         
         if (!File.Exists(file)){
            log(debuglevels.Silent, "File " +file+ " does not exist!");
            return;
         }

         // Reading one line only checks whether the file has any content; the reader is closed
         // before the driver opens the file.
         StreamReader sr = new StreamReader(file);
         if (sr.ReadLine() == null){
            log(debuglevels.Error, "File "+file+" is empty!");
            sr.Close();
            return;
         }
         sr.Close();

         // Splits at the last separator of either kind. For "C:\data/x.csv" the backslash is at 2
         // and the slash at 7, giving directory "C:\data" and name "x.csv".
         int indexStart = file.LastIndexOf('\\');
         int indexStart2 = file.LastIndexOf('/');
         if(indexStart < indexStart2){
            indexStart = indexStart2;
         }
         string fileDir = file.Substring(0, indexStart);
         string fileName = file.Substring(indexStart + 1);

         string connStr = useIntegratedSecurity ? "Integrated Security=SSPI" : "User ID="+userName+";Password="+passWord;
         connStr += ";Application Name=BigFix DSS Bulk Copy;Initial Catalog="+ dbName + ";Data Source="+ dbServer +";";

         SqlConnection conn;

         try {
            conn = new SqlConnection(connStr);
            conn.Open();

         }
         catch (Exception e) {
            log(debuglevels.Error, "Could not connect to DBMS:\r\n" + e.Message);
            return;
         }
         // When a password is present, every occurrence of it is replaced with [FILTERED] before
         // the string is printed.
         log(debuglevels.Debug, (useIntegratedSecurity || passWord == "") ? connStr : connStr.Replace(passWord, "[FILTERED]"));
         log(debuglevels.Info, "Established DB connection.");


         DataTable dt = new DataTable();
         bool import_as_DataTable = false;
         OleDbDataReader oleDbReader=null;
         OleDbConnection con = null;

         try {
            // The text driver treats the directory as the database and the file name as a table.
            // HDR=no means the first line is read as data.
            con = new OleDbConnection("Provider=Microsoft.Jet.OLEDB.4.0;Data Source="+ fileDir + ";Extended Properties='text;HDR=no;FMT=Delimited'");
            con.Open();
            OleDbCommand cmd = new OleDbCommand("select * from "+fileName, con);
            oleDbReader = cmd.ExecuteReader();

            for (int i = 0; i < oleDbReader.FieldCount; i++) {
               string name = oleDbReader.GetName(i);

               // A "_guid" suffix forces Guid typing and switches the whole load to the in-memory
               // DataTable path.
               if (name.EndsWith("_guid")){
                  log(debuglevels.Debug, "Column "+i+" ("+name+") set to type System.Guid");
                  dt.Columns.Add(name, System.Type.GetType("System.Guid"));
                  import_as_DataTable = true;
               }
               else {
                  // Other columns take the .NET type that the driver reports in its schema table.
                  dt.Columns.Add(name, System.Type.GetType(oleDbReader.GetSchemaTable().Rows[i]["DataType"].ToString()));
               }
            }

            if (import_as_DataTable)
            {
               // This consumes the reader fully, so the rows are held in memory.
               dt.Load(oleDbReader);

               //change column names that end with "_guid"
               for (int i=0; i<dt.Columns.Count; i++) {
                  string colName = dt.Columns[i].ColumnName;
                  if (colName.EndsWith("_guid")) {
                     // Drops the five-character suffix so the name matches the destination column,
                     // e.g. "host_guid" becomes "host".
                     string newColName = colName.Substring(0, colName.Length-5);
                     dt.Columns[i].ColumnName = newColName;
                     log(debuglevels.Debug, i+": "+colName+" -> "+newColName);
                  }
               }
            }
         }
         catch (Exception e) {
            log(debuglevels.Error, "Could not read data file: "+file+"\r\n"+e.Message);
            return;
         }

         log(debuglevels.Info, "Loaded dataset.");


         SqlBulkCopy sbc = new SqlBulkCopy(conn);
         try {
            sbc.BatchSize = 1000;
            // A timeout of zero means the copy never times out.
            sbc.BulkCopyTimeout = 0;
            sbc.DestinationTableName = dbTable;
            // With a DataTable, progress is reported about every tenth of the rows, e.g. every 250
            // rows for 2500; when streaming, the total is unknown, so it reports every 1000 rows.
            sbc.NotifyAfter = import_as_DataTable ? dt.Rows.Count / 10 : 1000;
            sbc.SqlRowsCopied += new SqlRowsCopiedEventHandler(onRowsCopied);

            if (import_as_DataTable)
            {
                sbc.WriteToServer(dt);
            }
            else
            {
                sbc.WriteToServer(oleDbReader);
            }
         }
         catch (Exception e) {
            log(debuglevels.Error, "Bulk insert failed:");
            log(debuglevels.Error, e.Message);
            return;
         }
         finally {
            // Closes the bulk copy whether the write succeeded or threw.
            if (sbc != null)
               sbc.Close();
         }
         conn.Close();
         oleDbReader.Close();
         con.Close();
         log(debuglevels.Info, "Records successfully written.");




      }

      private static void onRowsCopied(object sender, SqlRowsCopiedEventArgs e) {
         log(debuglevels.Info, "Copied "+e.RowsCopied+" rows...");
      }

      private static void log(debuglevels lvl, string msg) {
         if (lvl > debuglvl) return;
         Console.WriteLine(msg);
      }
   }

}
