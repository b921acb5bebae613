// Stand-in for Microsoft SQL Server (and for the BigFix server's database on it), which these machines
// lack: a TDS listener on 127.0.0.1 that SqlClient (System.Data.SqlClient on .NET, Mono's own) talks to
// with Encrypt off, handing the T-SQL the project sends on to SQLite, one file per database in a data
// folder. Any SQL login is taken; Integrated Security is not stood in. Statements that only tune or
// secure a real server, and the CLR registrations, are accepted and change nothing.
//   SqlServer <port> <data folder>                       listen
//   SqlServer <port> <data folder> <database> <file.sql>  run a T-SQL file (GO batches) into a database
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// Runs either a one-shot script or a loopback TDS listener over one shared Databases folder.
    /// With four or more arguments it gathers lines into batches, ending one at each line that
    /// reads only go. It runs each batch through a Session that has no stream, stops at the first
    /// error and returns 1. Otherwise it accepts clients forever, giving each its own Session on a
    /// background thread. A Session reads whole TDS messages and switches on the packet type. It
    /// runs the T-SQL on a SQLite connection cached per database and sends replies cut to the
    /// negotiated packet size.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: SqlServer <port> <data folder> [<database> <T-SQL file>]");
                return 1;
            }
            Databases dbs = new Databases(args[1]);
            if (args.Length >= 4)
            {
                Session session = new Session(null, dbs);
                session.Current = args[2];
                if (!dbs.Exists(args[2])) dbs.Create(args[2]);
                string batch = "";
                foreach (string line in File.ReadAllLines(args[3]))
                {
                    if (line.Trim().ToLowerInvariant() != "go") { batch += line + "\n"; continue; }
                    string error = session.Batch(batch, new TdsWriter());
                    batch = "";
                    if (error != null) { Console.WriteLine(error); return 1; }
                }
                string last = batch.Trim().Length > 0 ? session.Batch(batch, new TdsWriter()) : null;
                if (last != null) Console.WriteLine(last);
                return last == null ? 0 : 1;
            }
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + ((IPEndPoint)listener.LocalEndpoint).Port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Thread thread = new Thread(delegate () { new Session(client.GetStream(), dbs).Run(); });
                thread.IsBackground = true;
                thread.Start();
            }
        }
    }

    // The databases: one SQLite file each, "master" always there.
    class Databases
    {
        private string folder;

        public Databases(string folder)
        {
            this.folder = Path.GetFullPath(folder);
            Directory.CreateDirectory(this.folder);
            if (!Exists("master")) Create("master");
        }

        string PathOf(string name) { return Path.Combine(folder, name.ToLowerInvariant() + ".sqlite"); }
        public bool Exists(string name) { return name.Length > 0 && File.Exists(PathOf(name)); }

        public void Create(string name)
        {
            Open(name).Dispose();
        }

        public void Drop(string name)
        {
            File.Delete(PathOf(name));
        }

        public SqliteConnection Open(string name)
        {
            SqliteConnection c = new SqliteConnection("Data Source=" + PathOf(name) + ";Pooling=False;Default Timeout=60");
            c.Open();
            // getdate and getutcdate return text formatted with Col.DateFormat, where real SQL
            // Server returns datetime values.
            c.CreateFunction("getutcdate", delegate () { return DateTime.UtcNow.ToString(Col.DateFormat); });
            c.CreateFunction("getdate", delegate () { return DateTime.Now.ToString(Col.DateFormat); });
            // serverproperty gives null for every property name here, unlike SQL Server, which
            // answers known properties such as ProductVersion.
            c.CreateFunction("serverproperty", delegate (string property) { return (string)null; });
            c.CreateFunction("fn_varbintohexstr", delegate (object v)
            {
                byte[] b = v as byte[];
                if (b == null) return "0x" + Convert.ToInt64(v).ToString("x16");
                return "0x" + Convert.ToHexString(b).ToLowerInvariant();
            });
            // BigFix's dbo.fn_extractField: the index-th value of the named field, Fields holding name=value lines.
            c.CreateFunction("fn_extractField", delegate (string field, long index, string fields)
            {
                if (fields == null) return null;
                foreach (string line in fields.Split('\n'))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0 && line.Substring(0, eq) == field && index-- == 0) return line.Substring(eq + 1).TrimEnd('\r');
                }
                return null;
            });
            using (SqliteCommand cmd = c.CreateCommand())
            {
                // __dbts holds this stub's @@DBTS counter as one integer row, starting at 2000 in
                // each database file. SQL Server keeps @@DBTS as an 8-byte binary value.
                cmd.CommandText = "CREATE TABLE IF NOT EXISTS __dbts (v integer); INSERT INTO __dbts SELECT 2000 WHERE NOT EXISTS (SELECT 1 FROM __dbts)";
                cmd.ExecuteNonQuery();
            }
            return c;
        }
    }

    // One client's connection: its messages, its current database, a bulk load it has announced.
    class Session
    {
        const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private Stream stream;
        private Databases dbs;
        private Dictionary<string, SqliteConnection> connections = new Dictionary<string, SqliteConnection>(StringComparer.OrdinalIgnoreCase);
        private string loginDb = "master";
        public string Current = "master";
        private int packetSize = 4096;
        private string bulkTable;

        public Session(Stream stream, Databases dbs)
        {
            this.stream = stream;
            this.dbs = dbs;
        }

        public void Run()
        {
            try
            {
                while (true)
                {
                    int type, status;
                    byte[] msg = ReadMessage(out type, out status);
                    if (msg == null) break;
                    // A reset-connection status here only restores the login database. SQL Server
                    // also resets the session's other state, such as SET options and temporary
                    // objects, and the cached SQLite connections stay open.
                    if ((status & 0x18) != 0) Current = loginDb;
                    TdsWriter w = new TdsWriter();
                    switch (type)
                    {
                        case 0x12: Prelogin(w); break;
                        case 0x10: Login(msg, w); break;
                        case 0x01:
                            int headers = BitConverter.ToInt32(msg, 0);
                            Batch(Encoding.Unicode.GetString(msg, headers, msg.Length - headers), w);
                            break;
                        case 0x03: Rpc(msg, w); break;
                        case 0x07: BulkLoad(msg, w); break;
                        // A transaction manager request gets only a DONE here. SQL Server answers
                        // a begin request with an ENVCHANGE that carries a transaction descriptor,
                        // so no transaction is started this way.
                        case 0x0E: w.Done(0xFD, 0, 0); break;
                        case 0x06: w.Done(0xFD, 0x20, 0); break;
                    }
                    Send(w);
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                foreach (SqliteConnection c in connections.Values) c.Dispose();
                stream.Dispose();
            }
        }

        byte[] ReadMessage(out int type, out int status)
        {
            MemoryStream body = new MemoryStream();
            type = status = 0;
            while (true)
            {
                byte[] header = ReadExactly(8);
                if (header == null) return null;
                type = header[0];
                status |= header[1];
                byte[] data = ReadExactly(((header[2] << 8) | header[3]) - 8);
                if (data == null) return null;
                body.Write(data, 0, data.Length);
                if ((header[1] & 1) != 0) return body.ToArray();
            }
        }

        byte[] ReadExactly(int n)
        {
            byte[] b = new byte[n];
            for (int got = 0, r; got < n; got += r)
                if ((r = stream.Read(b, got, n - got)) == 0) return null;
            return b;
        }

        void Send(TdsWriter w)
        {
            byte[] body = w.Body.ToArray();
            int off = 0, id = 1;
            do
            {
                int n = Math.Min(packetSize - 8, body.Length - off);
                bool last = off + n >= body.Length;
                byte[] packet = new byte[n + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 1 : 0);
                packet[2] = (byte)((n + 8) >> 8);
                packet[3] = (byte)(n + 8);
                // Bytes 4 and 5 of each packet, the SPID, stay zero. SQL Server puts the session's
                // process id there.
                packet[6] = (byte)id++;
                Array.Copy(body, off, packet, 8, n);
                stream.Write(packet, 0, packet.Length);
                off += n;
            } while (off < body.Length);
            stream.Flush();
        }

        void Prelogin(TdsWriter w)
        {
            // VERSION 11.0.2100, ENCRYPTION not supported, INSTOPT ok, THREADID, MARS off
            int[,] options = { { 0, 6 }, { 1, 1 }, { 2, 1 }, { 3, 0 }, { 4, 1 } };
            int offset = 5 * 5 + 1;
            for (int i = 0; i < 5; i++)
            {
                w.Byte(options[i, 0]);
                w.Byte(offset >> 8); w.Byte(offset);
                w.Byte(0); w.Byte(options[i, 1]);
                offset += options[i, 1];
            }
            w.Byte(0xFF);
            w.Bytes(new byte[] { 11, 0, 0x08, 0x34, 0, 0, 2, 0, 0 });
        }

        static string LoginString(byte[] msg, int at)
        {
            return Encoding.Unicode.GetString(msg, BitConverter.ToUInt16(msg, at), 2 * BitConverter.ToUInt16(msg, at + 2));
        }

        void Login(byte[] msg, TdsWriter w)
        {
            packetSize = Math.Max(512, Math.Min(32767, BitConverter.ToInt32(msg, 8)));
            string user = LoginString(msg, 40);
            string db = LoginString(msg, 68);
            if (db.Length == 0) db = "master";
            if (!dbs.Exists(db))
            {
                w.Error(4060, 11, "Cannot open database \"" + db + "\" requested by the login. The login failed.");
                w.Error(18456, 14, "Login failed for user '" + user + "'.");
                w.Done(0xFD, 0x02, 0);
                return;
            }
            loginDb = Current = db;
            w.EnvChange(1, db, "master");
            w.Byte(0xE3); w.UShort(8); w.Byte(7); w.Byte(5); w.Bytes(Col.Collation); w.Byte(0);
            w.EnvChange(4, packetSize.ToString(), "4096");
            w.Byte(0xAD);
            w.UShort(1 + 4 + 1 + 2 * 20 + 4);
            w.Byte(1);
            w.Bytes(new byte[] { 0x74, 0, 0, 4 });
            w.BVarChar("Microsoft SQL Server");
            w.Bytes(new byte[] { 11, 0, 0x08, 0x34 });
            w.Done(0xFD, 0, 0);
        }

        SqliteConnection Conn()
        {
            SqliteConnection c;
            if (!connections.TryGetValue(Current, out c))
            {
                if (!dbs.Exists(Current)) throw new SqlError(911, "Database '" + Current + "' does not exist.");
                c = connections[Current] = dbs.Open(Current);
            }
            return c;
        }

        // Runs a batch; returns the error message that ended it, or null.
        public string Batch(string sql, TdsWriter w)
        {
            // Any exception ends the whole batch at the statement that raised it. In SQL Server,
            // most errors end only that statement and the batch goes on.
            try
            {
                Match m = Regex.Match(sql, @"^\s*select\s+@@trancount\s*;\s*set\s+fmtonly\s+on\s+select\s+\*\s+from\s+(\S+)\s+set\s+fmtonly\s+off", I);
                if (m.Success)
                    BulkMetadata(TSql.Name(m.Groups[1].Value), w);
                else
                    foreach (string statement in TSql.Split(sql)) Run(statement, null, w, 0xFD);
                w.Done(0xFD, 0, 0);
                return null;
            }
            catch (Exception e)
            {
                return Fail(e, w, 0xFD);
            }
        }

        // Ends a request that failed with SQL Server's error token and a DONE that says so; returns the message.
        static string Fail(Exception e, TdsWriter w, int doneToken)
        {
            SqlError error = AsSqlError(e);
            w.Error(error.Number, 16, error.Message);
            w.Done(doneToken, 0x02, 0);
            return error.Message;
        }

        static SqlError AsSqlError(Exception e)
        {
            if (e is SqlError) return (SqlError)e;
            Match m = Regex.Match(e.Message, @"no such table: ([\w.]+)");
            if (m.Success) return new SqlError(208, "Invalid object name '" + m.Groups[1].Value + "'.");
            m = Regex.Match(e.Message, @"table (\S+) already exists");
            if (m.Success) return new SqlError(2714, "There is already an object named '" + m.Groups[1].Value.Trim('"') + "' in the database.");
            // Errors not matched above come out as number 50000 with SQLite's wording. SQL Server
            // would give its own error number and message.
            return new SqlError(50000, e is SqliteException ? ((SqliteException)e).Message.Replace("SQLite Error", "Error") : e.Message);
        }

        // RPC: sp_executesql with its statement, its parameter declarations and the parameters.
        void Rpc(byte[] msg, TdsWriter w)
        {
            try
            {
                TdsReader r = new TdsReader(msg, BitConverter.ToInt32(msg, 0));
                int nameLength = r.UShort();
                // Any procedure called by name, or by a procedure id other than 10, fails here
                // with 2812. SQL Server runs named procedures and its other special procedure ids.
                if (nameLength != 0xFFFF || r.UShort() != 10)
                    throw new SqlError(2812, "Could not find stored procedure.");
                r.UShort();
                List<object> values = new List<object>();
                Dictionary<string, object> ps = new Dictionary<string, object>();
                while (!r.AtEnd)
                {
                    string name = r.BVarChar();
                    r.Byte();
                    object value = Col.ReadInfo(r, name).ReadValue(r);
                    values.Add(value);
                    if (values.Count > 2) ps[name] = value;
                }
                foreach (string statement in TSql.Split((string)values[0])) Run(statement, ps, w, 0xFF);
                w.Byte(0x79);
                w.Int(0);
                w.Done(0xFE, 0, 0);
            }
            catch (Exception e)
            {
                Fail(e, w, 0xFE);
            }
        }

        void Run(string statement, Dictionary<string, object> ps, TdsWriter w, int done)
        {
            string s = statement.Trim();
            Match m;
            if ((m = Regex.Match(s, @"^use\s+(.+)$", I)).Success)
            {
                string db = TSql.Name(m.Groups[1].Value);
                if (!dbs.Exists(db)) throw new SqlError(911, "Database '" + db + "' does not exist. Make sure that the name is entered correctly.");
                w.EnvChange(1, db, Current);
                Current = db;
                w.Done(done, 1, 0);
            }
            else if ((m = Regex.Match(s, @"^create\s+database\s+(.+)$", I)).Success)
            {
                string db = TSql.Name(m.Groups[1].Value);
                if (dbs.Exists(db)) throw new SqlError(1801, "Database '" + db + "' already exists. Choose a different database name.");
                dbs.Create(db);
                w.Done(done, 1, 0);
            }
            else if ((m = Regex.Match(s, @"^drop\s+database\s+(.+)$", I)).Success)
            {
                string db = TSql.Name(m.Groups[1].Value);
                if (!dbs.Exists(db)) throw new SqlError(3701, "Cannot drop the database '" + db + "', because it does not exist or you do not have permission.");
                SqliteConnection c;
                // Only this session's cached connection is closed before the file is deleted. SQL
                // Server refuses to drop a database that other connections are using.
                if (connections.TryGetValue(db, out c)) { c.Dispose(); connections.Remove(db); }
                dbs.Drop(db);
                w.Done(done, 1, 0);
            }
            else if (Regex.IsMatch(s, @"^(alter\s+database|grant|deny|revoke|alter\s+index|set|reconfigure|checkpoint|dbcc|declare|exec(ute)?\s+sp_configure|(create|alter|drop)\s+(assembly|function|procedure|proc|aggregate|type))\b", I))
                w.Done(done, 1, 0);
            else if ((m = Regex.Match(s, @"^if\s+(not\s+)?exists\s*\(", I)).Success)
            {
                int close = TSql.CloseParen(s, m.Length - 1);
                string condition = s.Substring(m.Length, close - m.Length);
                using (SqliteCommand cmd = Conn().CreateCommand())
                {
                    cmd.CommandText = "SELECT EXISTS (" + TSql.Translate(condition) + ")";
                    bool exists = (long)cmd.ExecuteScalar() != 0;
                    if (exists != m.Groups[1].Success && s.Substring(close + 1).Trim().Length > 0)
                        Run(s.Substring(close + 1), ps, w, done);
                    else
                        w.Done(done, 1, 0);
                }
            }
            else if ((m = Regex.Match(s, @"^insert\s+bulk\s+((\[[^\]]*\]|""[^""]*""|[^\s(])+)", I)).Success)
            {
                bulkTable = TSql.Name(m.Groups[1].Value);
                w.Done(done, 1, 0);
            }
            else if ((m = Regex.Match(s, @"^bulk\s+insert\s+(\S+)\s+from\s+'((?:[^']|'')*)'(.*)$", I)).Success)
            {
                Match format = Regex.Match(m.Groups[3].Value, @"formatfile\s*=\s*'((?:[^']|'')*)'", I);
                int count = BulkInsert(TSql.Name(m.Groups[1].Value), m.Groups[2].Value.Replace("''", "'"), format.Success ? format.Groups[1].Value.Replace("''", "'") : null);
                w.Done(done, 0x11, count);
            }
            else
                Execute(TSql.Translate(s), ps, w, done);
        }

        void Execute(string sql, Dictionary<string, object> ps, TdsWriter w, int done)
        {
            using (SqliteCommand cmd = Conn().CreateCommand())
            {
                cmd.CommandText = sql;
                if (ps != null)
                    foreach (KeyValuePair<string, object> p in ps)
                        if (sql.IndexOf(p.Key, StringComparison.OrdinalIgnoreCase) >= 0) cmd.Parameters.AddWithValue(p.Key, p.Value);
                using (SqliteDataReader r = cmd.ExecuteReader())
                {
                    if (r.FieldCount == 0)
                    {
                        bool dml = Regex.IsMatch(sql, @"^\s*(insert|update|delete)\b", I);
                        w.Done(done, dml ? 0x11 : 0x01, dml ? r.RecordsAffected : 0);
                    }
                    else
                    {
                        DataTable schema = r.GetSchemaTable();
                        List<object[]> rows = new List<object[]>();
                        while (r.Read())
                        {
                            object[] row = new object[r.FieldCount];
                            r.GetValues(row);
                            rows.Add(row);
                        }
                        Col[] cols = new Col[r.FieldCount];
                        for (int i = 0; i < cols.Length; i++)
                        {
                            object declared = schema.Rows[i]["DataTypeName"];
                            bool expression = schema.Rows[i]["BaseColumnName"] is DBNull;
                            string name = Regex.IsMatch(r.GetName(i), @"^\w+$") ? r.GetName(i) : "";
                            cols[i] = (expression ? null : Col.ForDeclared(name, declared as string)) ?? Col.ForValues(name, rows, i);
                        }
                        w.Result(cols, rows, done);
                    }
                }
            }
            Match m = Regex.Match(sql, @"^\s*create\s+table\s+(""[^""]+""|\w+)", I);
            if (m.Success) AddTimestampTriggers(m.Groups[1].Value.Trim('"'));
        }

        // A rowversion (timestamp) column takes the database's next @@DBTS on each insert and update.
        void AddTimestampTriggers(string table)
        {
            foreach (Col c in TableColumns(table))
            {
                if (c.UserType != 80) continue;
                string body = " ON \"" + table + "\" BEGIN UPDATE __dbts SET v = v + 1; UPDATE \"" + table + "\" SET \"" + c.Name +
                    "\" = (SELECT v FROM __dbts) WHERE rowid = NEW.rowid; END";
                using (SqliteCommand cmd = Conn().CreateCommand())
                {
                    cmd.CommandText = "CREATE TRIGGER \"ts_ins_" + table + "\" AFTER INSERT" + body + "; CREATE TRIGGER \"ts_upd_" + table +
                        "\" AFTER UPDATE" + body.Replace(" BEGIN", " WHEN NEW.\"" + c.Name + "\" IS OLD.\"" + c.Name + "\" BEGIN");
                    cmd.ExecuteNonQuery();
                }
            }
        }

        List<Col> TableColumns(string table)
        {
            List<Col> cols = new List<Col>();
            using (SqliteCommand cmd = Conn().CreateCommand())
            {
                cmd.CommandText = "PRAGMA table_info(\"" + table + "\")";
                using (SqliteDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        string type = r.GetString(2);
                        Col c = Col.ForDeclared(r.GetString(1), type) ?? new Col(r.GetString(1), Col.NVARCHAR, 0xFFFF);
                        c.Flags = (r.GetInt64(3) == 0 ? 0x01 : 0) | 0x08;
                        if (type.ToLowerInvariant() == "integer" && r.GetInt64(5) > 0) c.Flags |= 0x10;
                        cols.Add(c);
                    }
                }
            }
            if (cols.Count == 0) throw new SqlError(208, "Invalid object name '" + table + "'.");
            return cols;
        }

        // SqlBulkCopy's first batch: @@trancount, the table's columns (SET FMTONLY ON) and their collations.
        void BulkMetadata(string table, TdsWriter w)
        {
            List<Col> cols = TableColumns(table);
            List<object[]> trancount = new List<object[]>();
            // @@trancount is always reported as 0 here, whatever transactions the session holds.
            trancount.Add(new object[] { 0L });
            w.Result(new Col[] { new Col("", Col.INTN, 4) }, trancount, 0xFD);
            w.Result(cols.ToArray(), new List<object[]>(), 0xFD);
            List<object[]> collations = new List<object[]>();
            for (int i = 0; i < cols.Count; i++)
            {
                byte[] collation = cols[i].IsString ? Col.Collation : null;
                // Every string column reports SQL_Latin1_General_CP1_CI_AS and the same collation
                // bytes, whatever the table declares.
                collations.Add(new object[] { (long)i + 1, cols[i].Name, collation, cols[i].IsString ? "SQL_Latin1_General_CP1_CI_AS" : null });
            }
            w.Result(new Col[] { new Col("colid", Col.INTN, 4), new Col("name", Col.NVARCHAR, 0xFFFF), 
                new Col("tds_collation_100", Col.BIGVARBIN, 8000), new Col("collation_name", Col.NVARCHAR, 0xFFFF) }, collations, 0xFD);
        }

        // The rows of a bulk load: the client's COLMETADATA, ROW tokens and DONE, into the announced table.
        void BulkLoad(byte[] msg, TdsWriter w)
        {
            try
            {
                TdsReader r = new TdsReader(msg, 0);
                if (r.Byte() != 0x81) throw new SqlError(4817, "Could not bulk load: no column metadata.");
                Col[] cols = new Col[r.UShort()];
                List<string> names = new List<string>();
                for (int i = 0; i < cols.Length; i++)
                {
                    r.Int();
                    r.UShort();
                    Col info = Col.ReadInfo(r, "");
                    cols[i] = info;
                    names.Add(r.BVarChar());
                }
                List<object[]> rows = new List<object[]>();
                while (!r.AtEnd && r.Byte() == 0xD1)
                {
                    object[] row = new object[cols.Length];
                    for (int i = 0; i < cols.Length; i++) row[i] = cols[i].ReadValue(r);
                    rows.Add(row);
                }
                int count = InsertRows(bulkTable, names, rows);
                w.Done(0xFD, 0x10, count);
            }
            catch (Exception e)
            {
                Fail(e, w, 0xFD);
            }
        }

        int InsertRows(string table, List<string> names, List<object[]> rows)
        {
            SqliteConnection c = Conn();
            using (SqliteTransaction tx = c.BeginTransaction())
            using (SqliteCommand cmd = c.CreateCommand())
            {
                List<string> ps = new List<string>();
                for (int i = 0; i < names.Count; i++)
                {
                    ps.Add("@p" + i);
                    cmd.Parameters.Add(new SqliteParameter("@p" + i, null));
                }
                cmd.CommandText = "INSERT INTO \"" + table + "\" (\"" + string.Join("\", \"", names) + "\") VALUES (" + string.Join(", ", ps) + ")";
                foreach (object[] row in rows)
                {
                    for (int i = 0; i < names.Count; i++) cmd.Parameters[i].Value = row[i] ?? DBNull.Value;
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
            }
            return rows.Count;
        }

        // BULK INSERT: a text file split by the terminators of an XML format file into the columns it names.
        int BulkInsert(string table, string file, string formatFile)
        {
            List<string> terminators = new List<string>();
            Dictionary<string, int> fieldIndex = new Dictionary<string, int>();
            List<string> names = new List<string>();
            List<int> sources = new List<int>();
            if (formatFile != null)
            {
                XmlDocument format = new XmlDocument();
                format.Load(formatFile);
                foreach (XmlElement field in format.GetElementsByTagName("FIELD"))
                {
                    fieldIndex[field.GetAttribute("ID")] = terminators.Count;
                    terminators.Add(Regex.Unescape(field.GetAttribute("TERMINATOR").Replace("\\0", "\0")));
                }
                foreach (XmlElement column in format.GetElementsByTagName("COLUMN"))
                {
                    names.Add(column.GetAttribute("NAME"));
                    sources.Add(fieldIndex[column.GetAttribute("SOURCE")]);
                }
            }
            else
            {
                foreach (Col c in TableColumns(table))
                {
                    sources.Add(names.Count);
                    names.Add(c.Name);
                    terminators.Add("\t");
                }
                terminators[terminators.Count - 1] = "\n";
            }
            string text = File.ReadAllText(file);
            List<object[]> rows = new List<object[]>();
            int pos = 0;
            while (pos < text.Length)
            {
                string[] fields = new string[terminators.Count];
                for (int f = 0; f < terminators.Count; f++)
                {
                    int end = text.IndexOf(terminators[f], pos, StringComparison.Ordinal);
                    if (end < 0) end = text.Length;
                    fields[f] = text.Substring(pos, end - pos);
                    pos = Math.Min(text.Length, end + terminators[f].Length);
                }
                object[] row = new object[names.Count];
                for (int i = 0; i < names.Count; i++)
                    row[i] = fields[sources[i]].Length == 0 ? (object)DBNull.Value : fields[sources[i]];
                rows.Add(row);
            }
            return InsertRows(table, names, rows);
        }
    }
}
