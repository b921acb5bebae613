// Stand-in for Windows' Jet 4.0 OLE DB text driver as System.Data.OleDb reaches it
// (Provider=Microsoft.Jet.OLEDB.4.0;Data Source=<folder>;Extended Properties='text;HDR=..;FMT=Delimited').
// The served System.Data.OleDb package works on Windows only, and Mono's throws, so this
// assembly answers "select * from <file>" by reading the delimited text file as Jet does:
// comma-delimited unless the folder's schema.ini says otherwise (Format, ColNameHeader, ColN),
// quoted text with "" inside, columns F1..Fn or named by a header line, types guessed from the rows.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Data.OleDb
{
    /// <summary>
    /// Reads delimited text files through ADO.NET-shaped classes. Open checks that the Data Source
    /// folder exists, and only then will ExecuteReader run. ExecuteReader resolves the file name
    /// against that folder and builds the reader. The reader takes its delimiter, header flag,
    /// column names and types from a matching schema.ini section, or failing that from the header
    /// line or guessed types. It then holds every converted row in memory.
    /// </summary>
    public class OleDbConnection : DbConnection
    {
        private string connectionString = "";
        private ConnectionState state = ConnectionState.Closed;
        internal string Folder = "";
        internal bool Header = false;

        public OleDbConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public override string ConnectionString
        {
            get { return connectionString; }
            set
            {
                connectionString = value ?? "";
                DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
                builder.ConnectionString = connectionString;
                object v;
                Folder = builder.TryGetValue("Data Source", out v) ? (string)v : "";
                Header = false;
                if (builder.TryGetValue("Extended Properties", out v))
                {
                    foreach (string part in ((string)v).Split(';'))
                    {
                        string[] kv = part.Split('=');
                        if (kv.Length == 2 && kv[0].Trim().ToUpperInvariant() == "HDR")
                            Header = kv[1].Trim().ToUpperInvariant() == "YES";
                    }
                }
            }
        }

        public override string Database { get { return ""; } }
        public override string DataSource { get { return Folder; } }
        public override string ServerVersion { get { return "04.00.0000"; } }
        public override ConnectionState State { get { return state; } }

        public override void Open()
        {
            if (!Directory.Exists(Folder))
                throw new InvalidOperationException("'" + Folder + "' is not a valid path.");
            state = ConnectionState.Open;
        }

        public override void Close()
        {
            state = ConnectionState.Closed;
        }

        public override void ChangeDatabase(string databaseName)
        {
            throw new NotSupportedException();
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            throw new NotSupportedException();
        }

        protected override DbCommand CreateDbCommand()
        {
            return new OleDbCommand(null, this);
        }
    }

    public class OleDbCommand : DbCommand
    {
        private static readonly Regex selectAll = new Regex(@"^\s*select\s+\*\s+from\s+(.+?)\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private OleDbConnection connection;

        public OleDbCommand(string cmdText, OleDbConnection connection)
        {
            CommandText = cmdText;
            this.connection = connection;
        }

        public override string CommandText { get; set; }
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbTransaction DbTransaction { get; set; }

        protected override DbConnection DbConnection
        {
            get { return connection; }
            set { connection = (OleDbConnection)value; }
        }

        /// <summary>
        /// Real OleDbCommand returns its parameter collection here. This stub throws instead, so
        /// neither Parameters nor parameterised commands can be used.
        /// </summary>
        protected override DbParameterCollection DbParameterCollection
        {
            get { throw new NotSupportedException(); }
        }

        public new OleDbDataReader ExecuteReader()
        {
            return (OleDbDataReader)ExecuteDbDataReader(CommandBehavior.Default);
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            if (connection == null || connection.State != ConnectionState.Open)
                throw new InvalidOperationException("ExecuteReader requires an open connection.");
            // Real OleDbCommand passes any command text to the provider. This stub accepts only a
            // select-all query on one file name, strips brackets from the name and resolves it
            // against the Data Source folder. Any other text throws NotSupportedException.
            Match m = selectAll.Match(CommandText ?? "");
            if (!m.Success)
                throw new NotSupportedException("Only 'select * from <file>' is read: " + CommandText);
            string name = m.Groups[1].Value.Trim();
            if (name.StartsWith("[") && name.EndsWith("]"))
                name = name.Substring(1, name.Length - 2);
            string path = Path.IsPathRooted(name) ? name : Path.Combine(connection.Folder, name);
            if (!File.Exists(path))
                throw new InvalidOperationException("The Microsoft Jet database engine could not find the object '" + name + "'.");
            return new OleDbDataReader(path, connection.Header);
        }

        /// <summary>
        /// ExecuteNonQuery and ExecuteScalar both throw in this stub, while the real command runs
        /// the text through the provider.
        /// </summary>
        public override int ExecuteNonQuery()
        {
            throw new NotSupportedException();
        }

        public override object ExecuteScalar()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Cancel and Prepare have empty bodies in this stub.
        /// </summary>
        public override void Cancel()
        {
        }

        public override void Prepare()
        {
        }

        /// <summary>
        /// Throws in this stub, where the real command returns a new OleDbParameter.
        /// </summary>
        protected override DbParameter CreateDbParameter()
        {
            throw new NotSupportedException();
        }
    }

    public class OleDbDataAdapter : DbDataAdapter
    {
        public OleDbDataAdapter(string selectCommandText, OleDbConnection selectConnection)
        {
            SelectCommand = new OleDbCommand(selectCommandText, selectConnection);
        }
    }

    public class OleDbDataReader : DbDataReader
    {
        private string[] names;
        private Type[] types;
        private List<object[]> rows = new List<object[]>();
        private int current = -1;
        private bool closed = false;

        /// <summary>
        /// This stub parses the whole file and converts every value in the constructor, so Read
        /// only moves an index. The real reader fetches rows from the provider as Read is called.
        /// </summary>
        internal OleDbDataReader(string path, bool header)
        {
            char delimiter = ',';
            List<string> schemaNames = null;
            List<Type> schemaTypes = null;
            ReadSchemaIni(path, ref delimiter, ref header, ref schemaNames, ref schemaTypes);

            List<List<string>> records = Split(File.ReadAllText(path), delimiter);
            List<string> headerRecord = null;
            if (header && records.Count > 0)
            {
                headerRecord = records[0];
                records.RemoveAt(0);
            }

            int count = 0;
            if (schemaNames != null)
                count = schemaNames.Count;
            else if (headerRecord != null)
                count = headerRecord.Count;
            foreach (List<string> record in records)
                if (schemaNames == null && record.Count > count) count = record.Count;

            names = new string[count];
            types = new Type[count];
            for (int i = 0; i < count; i++)
            {
                if (schemaNames != null)
                    names[i] = schemaNames[i];
                else if (headerRecord != null && i < headerRecord.Count && headerRecord[i].Length > 0)
                    names[i] = headerRecord[i];
                else
                    names[i] = "F" + (i + 1);
                types[i] = schemaTypes != null ? schemaTypes[i] : GuessType(records, i);
            }

            foreach (List<string> record in records)
            {
                object[] row = new object[count];
                for (int i = 0; i < count; i++)
                    row[i] = Convert(i < record.Count ? record[i] : "", types[i]);
                rows.Add(row);
            }
        }

        // Reads the [file] section of schema.ini beside the file, as Jet does.
        private static void ReadSchemaIni(string path, ref char delimiter, ref bool header,
            ref List<string> schemaNames, ref List<Type> schemaTypes)
        {
            string ini = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), "schema.ini");
            if (!File.Exists(ini))
                return;
            string fileName = Path.GetFileName(path);
            bool inSection = false;
            SortedDictionary<int, string[]> columns = new SortedDictionary<int, string[]>();
            foreach (string raw in File.ReadAllLines(ini))
            {
                string line = raw.Trim();
                if (line.StartsWith("["))
                {
                    inSection = string.Equals(line.Trim('[', ']').Trim(), fileName, StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                int eq = line.IndexOf('=');
                if (!inSection || eq < 0)
                    continue;
                string key = line.Substring(0, eq).Trim().ToUpperInvariant();
                string value = line.Substring(eq + 1).Trim();
                int colNumber;
                if (key == "FORMAT")
                {
                    string format = value.ToUpperInvariant();
                    if (format == "TABDELIMITED") delimiter = '\t';
                    else if (format == "CSVDELIMITED") delimiter = ',';
                    else if (format.StartsWith("DELIMITED(") && value.Length > 11) delimiter = value[10];
                }
                else if (key == "COLNAMEHEADER")
                {
                    header = value.ToUpperInvariant() == "TRUE";
                }
                else if (key.StartsWith("COL") && int.TryParse(key.Substring(3), out colNumber))
                {
                    columns[colNumber] = value.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                }
            }
            if (columns.Count == 0)
                return;
            schemaNames = new List<string>();
            schemaTypes = new List<Type>();
            foreach (string[] col in columns.Values)
            {
                schemaNames.Add(col[0].Trim('"'));
                schemaTypes.Add(JetType(col.Length > 1 ? col[1] : "Text"));
            }
        }

        private static Type JetType(string name)
        {
            switch (name.ToUpperInvariant())
            {
                case "BIT": return typeof(bool);
                case "BYTE": return typeof(byte);
                case "SHORT":
                case "INTEGER": return typeof(short);
                case "LONG": return typeof(int);
                case "CURRENCY": return typeof(decimal);
                case "SINGLE": return typeof(float);
                case "DOUBLE":
                case "FLOAT": return typeof(double);
                case "DATE":
                case "DATETIME": return typeof(DateTime);
                default: return typeof(string);
            }
        }

        // Splits delimited text into records of fields; a quoted field may hold
        // delimiters, line breaks and "" for a quote.
        private static List<List<string>> Split(string text, char delimiter)
        {
            List<List<string>> records = new List<List<string>>();
            List<string> record = new List<string>();
            StringBuilder field = new StringBuilder();
            bool quoted = false, wasQuoted = false;
            for (int i = 0; i <= text.Length; i++)
            {
                char c = i < text.Length ? text[i] : '\n';
                if (quoted)
                {
                    if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                    else if (c == '"') quoted = false;
                    else if (i < text.Length) field.Append(c);
                    else { quoted = false; i--; }
                }
                else if (c == '"' && field.Length == 0 && !wasQuoted) { quoted = true; wasQuoted = true; }
                else if (c == delimiter) { record.Add(field.ToString()); field.Length = 0; wasQuoted = false; }
                else if (c == '\n')
                {
                    string last = field.ToString().TrimEnd('\r');
                    if (record.Count > 0 || last.Length > 0 || wasQuoted)
                    {
                        record.Add(last);
                        records.Add(record);
                    }
                    record = new List<string>();
                    field.Length = 0;
                    wasQuoted = false;
                }
                else field.Append(c);
            }
            return records;
        }

        private static Type GuessType(List<List<string>> records, int column)
        {
            Type[] candidates = { typeof(int), typeof(double), typeof(DateTime) };
            foreach (Type candidate in candidates)
            {
                bool fits = true, any = false;
                foreach (List<string> record in records)
                {
                    if (column >= record.Count || record[column].Length == 0) continue;
                    any = true;
                    if (Convert(record[column], candidate) == DBNull.Value) { fits = false; break; }
                }
                if (fits && any) return candidate;
            }
            return typeof(string);
        }

        private static object Convert(string value, Type type)
        {
            if (value.Length == 0) return DBNull.Value;
            if (type == typeof(string)) return value;
            try
            {
                if (type == typeof(bool))
                {
                    string v = value.Trim().ToUpperInvariant();
                    return v == "1" || v == "-1" || v == "TRUE" || v == "YES";
                }
                if (type == typeof(DateTime))
                    return DateTime.Parse(value, CultureInfo.CurrentCulture);
                return System.Convert.ChangeType(value.Trim(), type, CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
                return DBNull.Value;
            }
            catch (OverflowException)
            {
                return DBNull.Value;
            }
        }

        public override int FieldCount { get { return names.Length; } }
        public override int Depth { get { return 0; } }
        public override bool HasRows { get { return rows.Count > 0; } }
        public override bool IsClosed { get { return closed; } }
        public override int RecordsAffected { get { return -1; } }
        public override object this[int ordinal] { get { return GetValue(ordinal); } }
        public override object this[string name] { get { return GetValue(GetOrdinal(name)); } }

        public override bool Read()
        {
            if (current < rows.Count) current++;
            return current < rows.Count;
        }

        public override bool NextResult()
        {
            return false;
        }

        public override void Close()
        {
            closed = true;
        }

        public override string GetName(int ordinal) { return names[ordinal]; }
        public override Type GetFieldType(int ordinal) { return types[ordinal]; }
        public override string GetDataTypeName(int ordinal) { return types[ordinal].Name; }

        public override int GetOrdinal(string name)
        {
            for (int i = 0; i < names.Length; i++)
                if (string.Equals(names[i], name, StringComparison.OrdinalIgnoreCase)) return i;
            throw new IndexOutOfRangeException(name);
        }

        public override object GetValue(int ordinal) { return rows[current][ordinal]; }

        public override int GetValues(object[] values)
        {
            int n = Math.Min(values.Length, names.Length);
            Array.Copy(rows[current], values, n);
            return n;
        }

        public override bool IsDBNull(int ordinal) { return GetValue(ordinal) == DBNull.Value; }
        public override bool GetBoolean(int ordinal) { return (bool)GetValue(ordinal); }
        public override byte GetByte(int ordinal) { return (byte)GetValue(ordinal); }
        public override char GetChar(int ordinal) { return GetString(ordinal)[0]; }
        public override DateTime GetDateTime(int ordinal) { return (DateTime)GetValue(ordinal); }
        public override decimal GetDecimal(int ordinal) { return (decimal)GetValue(ordinal); }
        public override double GetDouble(int ordinal) { return (double)GetValue(ordinal); }
        public override float GetFloat(int ordinal) { return (float)GetValue(ordinal); }
        public override Guid GetGuid(int ordinal) { return new Guid(GetString(ordinal)); }
        public override short GetInt16(int ordinal) { return (short)GetValue(ordinal); }
        public override int GetInt32(int ordinal) { return (int)GetValue(ordinal); }
        public override long GetInt64(int ordinal) { return System.Convert.ToInt64(GetValue(ordinal)); }
        public override string GetString(int ordinal) { return (string)GetValue(ordinal); }

        /// <summary>
        /// GetBytes and GetChars throw in this stub, while the real reader copies data out of
        /// binary and text columns.
        /// </summary>
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            throw new NotSupportedException();
        }

        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
        {
            throw new NotSupportedException();
        }

        public override IEnumerator GetEnumerator()
        {
            return new DbEnumerator(this);
        }

        /// <summary>
        /// This schema table has only seven columns, with ColumnSize 255 for text and -1 otherwise.
        /// The real reader's schema table carries many more, such as NumericPrecision, ProviderType
        /// and BaseColumnName.
        /// </summary>
        public override DataTable GetSchemaTable()
        {
            DataTable schema = new DataTable("SchemaTable");
            schema.Columns.Add(SchemaTableColumn.ColumnName, typeof(string));
            schema.Columns.Add(SchemaTableColumn.ColumnOrdinal, typeof(int));
            schema.Columns.Add(SchemaTableColumn.ColumnSize, typeof(int));
            schema.Columns.Add(SchemaTableColumn.DataType, typeof(Type));
            schema.Columns.Add(SchemaTableColumn.AllowDBNull, typeof(bool));
            schema.Columns.Add(SchemaTableColumn.IsKey, typeof(bool));
            schema.Columns.Add(SchemaTableColumn.IsUnique, typeof(bool));
            for (int i = 0; i < names.Length; i++)
                schema.Rows.Add(names[i], i, types[i] == typeof(string) ? 255 : -1, types[i], true, false, false);
            return schema;
        }
    }
}
