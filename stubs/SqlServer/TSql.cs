// Part of the SQL Server stand-in (see Program.cs): the T-SQL that the project sends, rewritten for SQLite.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    static class TSql
    {
        const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        // Splits a batch into its statements at semicolons outside quotes, brackets and parentheses.
        public static List<string> Split(string batch)
        {
            List<string> statements = new List<string>();
            StringBuilder current = new StringBuilder();
            char quote = '\0';
            int depth = 0;
            for (int i = 0; i < batch.Length; i++)
            {
                char c = batch[i];
                if (quote != '\0')
                {
                    if (c == quote) quote = '\0';
                }
                else if (c == '\'' || c == '"') quote = c;
                else if (c == '[') quote = ']';
                else if (c == '-' && i + 1 < batch.Length && batch[i + 1] == '-')
                {
                    while (i < batch.Length && batch[i] != '\n') i++;
                    continue;
                }
                else if (c == '(') depth++;
                else if (c == ')') depth--;
                else if (c == ';' && depth == 0)
                {
                    statements.Add(current.ToString());
                    current.Length = 0;
                    continue;
                }
                current.Append(c);
            }
            statements.Add(current.ToString());
            return statements.FindAll(delegate (string s) { return s.Trim().Length > 0; });
        }

        // The index of the parenthesis that closes the one at open, skipping quoted text.
        public static int CloseParen(string s, int open)
        {
            int depth = 0;
            char quote = '\0';
            for (int i = open; i < s.Length; i++)
            {
                char c = s[i];
                if (quote != '\0') { if (c == quote) quote = '\0'; }
                else if (c == '\'' || c == '"') quote = c;
                else if (c == '(') depth++;
                else if (c == ')' && --depth == 0) return i;
            }
            throw new SqlError(102, "Incorrect syntax near '('.");
        }

        // A table or database name without its brackets, quotes and schema or database prefix.
        public static string Name(string name)
        {
            string n = name.Trim().TrimEnd(';').Trim();
            if (n.EndsWith("]")) return n.Substring(n.LastIndexOf('[') + 1, n.Length - n.LastIndexOf('[') - 2);
            if (n.EndsWith("\"") && n.Length > 1) return n.Substring(n.LastIndexOf('"', n.Length - 2) + 1, n.Length - n.LastIndexOf('"', n.Length - 2) - 2);
            return n.Substring(n.LastIndexOf('.') + 1);
        }

        public static string Translate(string sql)
        {
            List<string> literals = new List<string>();
            sql = Regex.Replace(sql, @"N?'((?:[^']|'')*)'", delegate (Match m)
            {
                literals.Add("'" + m.Groups[1].Value + "'");
                return "\u0001" + (literals.Count - 1) + "\u0002";
            });
            sql = Regex.Replace(sql, @"--[^\n]*", "");
            sql = Regex.Replace(sql, @"/\*.*?\*/", "", I);
            sql = Regex.Replace(sql, @"\[((?:[^\]]|\]\])*)\]", delegate (Match m)
            {
                return "\"" + m.Groups[1].Value.Replace("]]", "]").Replace("\"", "\"\"") + "\"";
            });
            sql = Regex.Replace(sql, @"(\b\w+\s*\.\s*)?(""dbo""|\bdbo)\s*\.|\b\w+\.\.", "", I);
            sql = Regex.Replace(sql, @"\bwith\s*\(\s*(nolock|tablock|tablockx|holdlock|rowlock|updlock)\s*\)", "", I);
            sql = Regex.Replace(sql, @"\bsysobjects\b", "(select name as id, name, case type when 'table' then 'U' when 'view' then 'V' when 'index' then 'I' else 'TR' end as type from sqlite_master)", I);
            // object_id gives the object's name, or null, and finds only tables and views, unlike
            // SQL Server, which returns an integer id for any schema-scoped object.
            sql = Regex.Replace(sql, @"\bobject_id\s*\(\s*(\u0001\d+\u0002)\s*\)", "(select name from sqlite_master where name = $1 collate nocase and type in ('table', 'view'))", I);
            // sys.configurations becomes an empty result, unlike SQL Server, which lists its
            // configuration options.
            sql = Regex.Replace(sql, @"\bsys\s*\.\s*configurations\b", "(select '' as name, 0 as value, 0 as value_in_use where 0)", I);
            // @@trancount is always 0 here, unlike SQL Server, which gives the nesting depth of
            // open transactions on the connection.
            sql = Regex.Replace(sql, @"@@trancount", "0", I);
            sql = Regex.Replace(sql, @"@@dbts", "(select v from __dbts)", I);
            sql = Regex.Replace(sql, @"\b(0x[0-9a-f]+?)(union|order|and|or)\b", "$1 $2", I);
            sql = Regex.Replace(sql, @"\bisnull\s*\(", "ifnull(", I);
            // SQLite's length counts trailing spaces, which SQL Server's LEN leaves out.
            sql = Regex.Replace(sql, @"\blen\s*\(", "length(", I);
            sql = Regex.Replace(sql, @"\(\s*max\s*\)", "(2147483647)", I);

            Match top = Regex.Match(sql, @"^(\s*select\s+(?:distinct\s+)?)top\s*\(?\s*(\d+)\s*\)?", I);
            if (top.Success)
                sql = top.Groups[1].Value + sql.Substring(top.Length) + " LIMIT " + top.Groups[2].Value;

            Match m2;
            // Unlike SQL Server's TRUNCATE TABLE, this DELETE keeps the table's autoincrement
            // counter instead of reseeding the identity.
            if ((m2 = Regex.Match(sql, @"^\s*truncate\s+table\s+(.*)$", I)).Success)
                sql = "DELETE FROM " + m2.Groups[1].Value;
            else if ((m2 = Regex.Match(sql, @"^\s*select\b(.*?)\binto\s+(""[^""]+""|\w+)\s+(from\b.*)$", I)).Success)
                sql = "CREATE TABLE " + m2.Groups[2].Value + " AS SELECT" + m2.Groups[1].Value + " " + m2.Groups[3].Value;
            else if ((m2 = Regex.Match(sql, @"^\s*delete\s+(?:from\s+)?(""[^""]+""|\w+)\s+from\s+(.*?)\s+where\s+(.*)$", I)).Success)
            {
                string target = m2.Groups[1].Value;
                string from = m2.Groups[2].Value;
                if (!Regex.IsMatch(from, @"(^|[\s,""])" + Regex.Escape(target.Trim('"')) + @"([\s,""]|$)", RegexOptions.IgnoreCase))
                    from = target + ", " + from;
                sql = "DELETE FROM " + target + " WHERE rowid IN (SELECT " + target + ".rowid FROM " + from + " WHERE " + m2.Groups[3].Value + ")";
            }
            else if (Regex.IsMatch(sql, @"^\s*create\s+table\b", I))
            {
                // Any identity seed and increment are dropped, so new rows are numbered by
                // SQLite's autoincrement in steps of 1.
                sql = Regex.Replace(sql, @"(""[^""]+""|\w+)\s+\w+\s+identity\s*(\(\s*\d+\s*,\s*\d+\s*\))?(\s+not\s+null)?(\s+primary\s+key)?", "$1 integer PRIMARY KEY AUTOINCREMENT", I);
                sql = Regex.Replace(sql, @"\bdefault\s*\(?\s*(getutcdate|getdate)\s*\(\s*\)\s*\)?", "DEFAULT CURRENT_TIMESTAMP", I);
                sql = Regex.Replace(sql, @"\bon\s+""primary""|\b(non)?clustered\b|\btextimage_on\s+\S+", "", I);
            }
            else if (Regex.IsMatch(sql, @"^\s*create\s+(unique\s+)?(non)?clustered\s+index\b", I))
                sql = Regex.Replace(sql, @"\b(non)?clustered\b", "", I);

            return Regex.Replace(sql, @"\u0001(\d+)\u0002", delegate (Match m) { return literals[int.Parse(m.Groups[1].Value)]; });
        }
    }
}
