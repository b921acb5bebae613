// Part of the SQL Server stand-in (see Program.cs): the TDS tokens and data types it writes and reads.
using System;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn
{
    // A column of a result set, of a bulk load or a parameter: its TDS type and how its values are written.
    class Col
    {
        public const byte INTN = 0x26, BITN = 0x68, FLTN = 0x6D, DATETIMN = 0x6F, GUIDN = 0x24, NVARCHAR = 0xE7,
            BIGVARBIN = 0xA5, BIGBINARY = 0xAD, DECIMALN = 0x6A, NUMERICN = 0x6C, MONEYN = 0x6E,
            BIGVARCHR = 0xA7, BIGCHAR = 0xAF, NCHAR = 0xEF;
        /// <summary>
        /// Every NVARCHAR column is described with this one collation, whatever its declared
        /// collation, unlike SQL Server, which sends each column's own.
        /// </summary>
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
        public static readonly DateTime Epoch = new DateTime(1900, 1, 1);
        public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";

        public string Name = "";
        public byte Type = NVARCHAR;
        public int Size = 0xFFFF;
        public int Scale;
        /// <summary>
        /// Every column is marked nullable, unlike SQL Server, which sets the nullable bit from the
        /// column's definition.
        /// </summary>
        public int Flags = 0x09; // nullable, updatability unknown
        public uint UserType;
        public bool Fixed;
        public bool IsString { get { return Type == NVARCHAR; } }

        public Col(string name, byte type, int size)
        {
            Name = name;
            Type = type;
            Size = size;
        }

        // The TDS type of a SQL Server column type name; null when the name says nothing.
        public static Col ForDeclared(string name, string declared)
        {
            string d = (declared ?? "").ToLowerInvariant().Trim();
            int paren = d.IndexOf('(');
            if (paren >= 0) d = d.Substring(0, paren).Trim();
            switch (d)
            {
                case "bigint": case "integer": return new Col(name, INTN, 8);
                case "int": return new Col(name, INTN, 4);
                case "smallint": return new Col(name, INTN, 2);
                case "tinyint": return new Col(name, INTN, 1);
                case "bit": return new Col(name, BITN, 1);
                // decimal, numeric and money come back as 8-byte floats, unlike SQL Server, which
                // sends them with their own decimal and money types and exact values.
                case "float": case "double": case "decimal": case "numeric": case "money": return new Col(name, FLTN, 8);
                case "real": return new Col(name, FLTN, 4);
                // date and datetime2 are sent as the older datetime type, unlike SQL Server, which
                // uses separate date and datetime2 types with their own ranges and precision.
                case "datetime": case "datetime2": case "date": return new Col(name, DATETIMN, 8);
                case "smalldatetime": return new Col(name, DATETIMN, 4);
                case "uniqueidentifier": return new Col(name, GUIDN, 16);
                case "timestamp": case "rowversion":
                    Col ts = new Col(name, BIGBINARY, 8);
                    ts.UserType = 80;
                    return ts;
                case "varbinary": case "binary": case "image": case "blob": return new Col(name, BIGVARBIN, 8000);
                case "char": case "varchar": case "nchar": case "nvarchar": case "text": case "ntext": case "sysname":
                    // Every character type, including char and varchar, is sent as nvarchar(max),
                    // unlike SQL Server, which keeps single-byte and fixed-length types and their
                    // declared sizes.
                    return new Col(name, NVARCHAR, 0xFFFF);
                default: return null;
            }
        }

        // The TDS type of an expression's column, from the values SQLite gave it.
        public static Col ForValues(string name, System.Collections.Generic.List<object[]> rows, int i)
        {
            Col col = null;
            foreach (object[] row in rows)
            {
                object v = row[i];
                if (v is long)
                {
                    long l = (long)v;
                    if (col == null || col.Type == INTN)
                        col = new Col(name, INTN, (l < int.MinValue || l > int.MaxValue || (col != null && col.Size == 8)) ? 8 : 4);
                }
                else if (v is double) return new Col(name, FLTN, 8);
                else if (v is byte[]) return new Col(name, BIGVARBIN, 8000);
                else if (v is string) return new Col(name, NVARCHAR, 0xFFFF);
            }
            return col ?? new Col(name, INTN, 4);
        }

        public void WriteInfo(TdsWriter w)
        {
            w.Byte(Type);
            if (Type == NVARCHAR) { w.UShort(Size); w.Bytes(Collation); }
            else if (Type == BIGVARBIN || Type == BIGBINARY) w.UShort(Size);
            else w.Byte(Size);
        }

        public void WriteValue(TdsWriter w, object v)
        {
            bool isNull = v == null || v is DBNull;
            switch (Type)
            {
                case NVARCHAR:
                    if (isNull) { w.Long(-1); return; }
                    byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
                    w.Long(text.Length);
                    if (text.Length > 0) { w.Int(text.Length); w.Bytes(text); }
                    w.Int(0);
                    return;
                case BIGVARBIN:
                case BIGBINARY:
                    if (isNull) { w.UShort(0xFFFF); return; }
                    byte[] data = v as byte[];
                    if (data == null)
                    {
                        long n = Convert.ToInt64(v, CultureInfo.InvariantCulture);
                        data = new byte[8];
                        for (int i = 0; i < 8; i++) data[i] = (byte)(n >> (8 * (7 - i)));
                    }
                    w.UShort(data.Length);
                    w.Bytes(data);
                    return;
            }
            if (isNull) { w.Byte(0); return; }
            w.Byte(Size);
            switch (Type)
            {
                case INTN:
                    long x = Convert.ToInt64(v, CultureInfo.InvariantCulture);
                    for (int i = 0; i < Size; i++) w.Byte((int)(x >> (8 * i)));
                    break;
                case BITN:
                    w.Byte(ToBool(v) ? 1 : 0);
                    break;
                case FLTN:
                    double d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                    w.Bytes(Size == 4 ? BitConverter.GetBytes((float)d) : BitConverter.GetBytes(d));
                    break;
                case DATETIMN:
                    DateTime t = v is DateTime ? (DateTime)v : DateTime.Parse(Convert.ToString(v, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                    int days = (int)(t.Date - Epoch).TotalDays;
                    if (Size == 4) { w.UShort(days); w.UShort((int)t.TimeOfDay.TotalMinutes); }
                    else { w.Int(days); w.Int((long)Math.Round(t.TimeOfDay.TotalMilliseconds * 0.3)); }
                    break;
                case GUIDN:
                    w.Bytes((v is byte[] ? new Guid((byte[])v) : new Guid(Convert.ToString(v))).ToByteArray());
                    break;
            }
        }

        static bool ToBool(object v)
        {
            if (v is string) return ((string)v).Trim() == "1" || ((string)v).Trim().ToLowerInvariant() == "true";
            return Convert.ToInt64(v, CultureInfo.InvariantCulture) != 0;
        }

        // Reads a TYPE_INFO as the client sends it in RPC parameters and bulk loads.
        public static Col ReadInfo(TdsReader r, string name)
        {
            byte type = r.Byte();
            Col c = new Col(name, type, 0);
            switch (type)
            {
                case INTN: case BITN: case FLTN: case DATETIMN: case GUIDN: case MONEYN:
                    c.Size = r.Byte();
                    break;
                case DECIMALN: case NUMERICN:
                    c.Size = r.Byte();
                    r.Byte();
                    c.Scale = r.Byte();
                    break;
                case NVARCHAR: case NCHAR: case BIGVARCHR: case BIGCHAR:
                    c.Size = r.UShort();
                    // The collation sent with the type is read and discarded, and single-byte text
                    // is then decoded as Latin-1 whatever it says, unlike SQL Server, which uses
                    // the collation's code page.
                    r.Bytes(5);
                    break;
                case BIGVARBIN: case BIGBINARY:
                    c.Size = r.UShort();
                    break;
                case 0x30: case 0x34: case 0x38: case 0x7F: // fixed-length INT1, INT2, INT4, INT8
                    return new Col(name, INTN, type == 0x30 ? 1 : type == 0x34 ? 2 : type == 0x38 ? 4 : 8) { Fixed = true };
                case 0x32: return new Col(name, BITN, 1) { Fixed = true };
                case 0x3B: case 0x3E: return new Col(name, FLTN, type == 0x3B ? 4 : 8) { Fixed = true };
                case 0x3A: case 0x3D: return new Col(name, DATETIMN, type == 0x3A ? 4 : 8) { Fixed = true };
                case 0x7A: case 0x3C: return new Col(name, MONEYN, type == 0x7A ? 4 : 8) { Fixed = true };
                default:
                    throw new SqlError(8016, "The stand-in does not read TDS type 0x" + type.ToString("X2") + ".");
            }
            return c;
        }

        // Reads a value of this column's type, as SQLite stores it.
        public object ReadValue(TdsReader r)
        {
            if (Type == NVARCHAR || Type == NCHAR || Type == BIGVARCHR || Type == BIGCHAR || Type == BIGVARBIN || Type == BIGBINARY)
            {
                byte[] data;
                if (Size == 0xFFFF)
                {
                    ulong total = r.ULong();
                    if (total == ulong.MaxValue) return DBNull.Value;
                    MemoryStream plp = new MemoryStream();
                    for (int n = r.Int(); n != 0; n = r.Int()) plp.Write(r.Bytes(n), 0, n);
                    data = plp.ToArray();
                }
                else
                {
                    int n = r.UShort();
                    if (n == 0xFFFF) return DBNull.Value;
                    data = r.Bytes(n);
                }
                if (Type == NVARCHAR || Type == NCHAR) return Encoding.Unicode.GetString(data);
                if (Type == BIGVARCHR || Type == BIGCHAR) return Encoding.Latin1.GetString(data);
                return data;
            }
            int len = Fixed ? Size : r.Byte();
            if (len == 0) return DBNull.Value;
            byte[] b = r.Bytes(len);
            switch (Type)
            {
                case INTN:
                    return len == 1 ? b[0] : len == 2 ? BitConverter.ToInt16(b, 0) : len == 4 ? BitConverter.ToInt32(b, 0) : BitConverter.ToInt64(b, 0);
                case BITN:
                    return b[0] != 0 ? 1L : 0L;
                case FLTN:
                    return len == 4 ? BitConverter.ToSingle(b, 0) : BitConverter.ToDouble(b, 0);
                case MONEYN:
                    long money = len == 4 ? BitConverter.ToInt32(b, 0) : ((long)BitConverter.ToInt32(b, 0) << 32) | BitConverter.ToUInt32(b, 4);
                    return money / 10000.0;
                case DATETIMN:
                    if (len == 4) return (Epoch.AddDays(BitConverter.ToUInt16(b, 0)).AddMinutes(BitConverter.ToUInt16(b, 2))).ToString(DateFormat);
                    return Epoch.AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) / 0.3)).ToString(DateFormat);
                case GUIDN:
                    return new Guid(b).ToString();
                default: // DECIMALN, NUMERICN: sign, then the magnitude
                    byte[] magnitude = new byte[len];
                    Array.Copy(b, 1, magnitude, 0, len - 1);
                    // decimal and numeric values become doubles, so digits beyond double precision
                    // are lost, unlike SQL Server, which keeps them exact up to 38 digits.
                    double value = (double)new BigInteger(magnitude) / Math.Pow(10, Scale);
                    return b[0] == 1 ? value : -value;
            }
        }
    }

    class TdsReader
    {
        private byte[] data;
        public int Pos;

        public TdsReader(byte[] data, int pos)
        {
            this.data = data;
            Pos = pos;
        }

        public bool AtEnd { get { return Pos >= data.Length; } }
        public byte Byte() { return data[Pos++]; }
        public int UShort() { Pos += 2; return BitConverter.ToUInt16(data, Pos - 2); }
        public int Int() { Pos += 4; return BitConverter.ToInt32(data, Pos - 4); }
        public ulong ULong() { Pos += 8; return BitConverter.ToUInt64(data, Pos - 8); }
        public string BVarChar() { int n = Byte(); Pos += 2 * n; return Encoding.Unicode.GetString(data, Pos - 2 * n, 2 * n); }

        public byte[] Bytes(int n)
        {
            byte[] b = new byte[n];
            Array.Copy(data, Pos, b, 0, n);
            Pos += n;
            return b;
        }
    }

    class TdsWriter
    {
        public MemoryStream Body = new MemoryStream();

        public void Byte(int b) { Body.WriteByte((byte)b); }
        public void UShort(int v) { Byte(v); Byte(v >> 8); }
        public void Int(long v) { for (int i = 0; i < 4; i++) Byte((int)(v >> (8 * i))); }
        public void Long(long v) { Int(v); Int(v >> 32); }
        public void Bytes(byte[] b) { Body.Write(b, 0, b.Length); }
        public void BVarChar(string s) { Byte(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

        public void Done(int token, int status, long count, int command = 0xC3)
        {
            Byte(token);
            UShort(status);
            UShort(command);
            Long(count);
        }

        public void Error(int number, int severity, string message)
        {
            Byte(0xAA);
            UShort(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 2 * "SQLSTANDIN".Length + 1 + 4);
            Int(number);
            Byte(1);
            Byte(severity);
            UShort(message.Length);
            Bytes(Encoding.Unicode.GetBytes(message));
            // The server name is fixed, the procedure name is empty and the line number is always
            // 1, unlike SQL Server, which reports the line of the batch that failed.
            BVarChar("SQLSTANDIN");
            BVarChar("");
            Int(1);
        }

        public void EnvChange(int type, string newValue, string oldValue)
        {
            Byte(0xE3);
            UShort(3 + 2 * (newValue.Length + oldValue.Length));
            Byte(type);
            BVarChar(newValue);
            BVarChar(oldValue);
        }

        public void Result(Col[] cols, System.Collections.Generic.List<object[]> rows, int doneToken)
        {
            Byte(0x81);
            UShort(cols.Length);
            foreach (Col c in cols)
            {
                Int(c.UserType);
                UShort(c.Flags);
                c.WriteInfo(this);
                BVarChar(c.Name);
            }
            foreach (object[] row in rows)
            {
                Byte(0xD1);
                for (int i = 0; i < cols.Length; i++) cols[i].WriteValue(this, row[i]);
            }
            Done(doneToken, 0x11, rows.Count, 0xC1);
        }
    }

    class SqlError : Exception
    {
        public int Number;

        public SqlError(int number, string message) : base(message)
        {
            Number = number;
        }
    }
}
