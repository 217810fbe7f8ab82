// Part of the SQL Server stand-in (see Program.cs): the SQLite databases behind it, the schema they are
// made from, the stored procedures of that schema, and the rewriting of T-SQL into SQLite's SQL.
namespace SqlServerStandIn
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using Mono.Data.Sqlite;

    public class Databases
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private readonly string folder;
        private readonly List<string> tables = new List<string>();
        private readonly Dictionary<string, string> procedures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> made = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public Databases(string folder, string schema)
        {
            this.folder = folder;
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
            Directory.CreateDirectory(folder);
            foreach (string batch in Regex.Split(Regex.Replace(schema, "--[^\n]*", ""), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                Match procedure = Regex.Match(batch, @"^\s*CREATE\s+PROC(?:EDURE)?\s+(\w+)\b.*?\bAS\b(.*)$", Options);
                if (procedure.Success)
                {
                    this.procedures[procedure.Groups[1].Value] = procedure.Groups[2].Value;
                }
                else if (batch.Trim().Length > 0)
                {
                    this.tables.Add(Translate(batch));
                }
            }
        }

        // Opens a connection to the named database, making it from the schema on its first use.
        public SqliteConnection Open(string name)
        {
            lock (this.made)
            {
                SqliteConnection connection = new SqliteConnection(string.Format("Data Source={0};Journal Mode=WAL", Path.Combine(this.folder, name + ".db")));
                connection.Open();
                Execute(connection, "PRAGMA busy_timeout = 10000");
                if (this.made.Add(name))
                {
                    this.tables.ForEach(sql => Execute(connection, sql));
                }
                return connection;
            }
        }

        // The SELECT of a stored procedure, null for an unknown one; it sets its output parameters as "@name = expression".
        public string Procedure(string name)
        {
            string body;
            return this.procedures.TryGetValue(name, out body) ? body : null;
        }

        // Rewrites the T-SQL forms that the module uses into SQLite's SQL. [bracketed] names SQLite takes as they are.
        public static string Translate(string sql)
        {
            sql = Regex.Replace(sql, @"\bwith\s*\(\s*nolock\s*\)", " ", Options);
            sql = Regex.Replace(sql, @"\bIsNull\s*\(", "ifnull(", Options);
            sql = Regex.Replace(sql, @"\bGetDate\s*\(\s*\)", "datetime('now', 'localtime')", Options);
            sql = Regex.Replace(sql, @"\bsubstring\s*\(", "substr(", Options);
            sql = Regex.Replace(sql, @"\bint\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)", "INTEGER", Options);
            Match top = Regex.Match(sql, @"^\s*select\s+top\s+(\d+)\s", Options);
            if (top.Success)
            {
                sql = string.Format("select {0} limit {1}", sql.Substring(top.Length), top.Groups[1].Value);
            }
            return Aliases(sql);
        }

        // "alias = expression" in the select list becomes "expression as alias" ("@name = expression" too, for procedures).
        private static string Aliases(string sql)
        {
            Match select = Regex.Match(sql, @"^\s*select\s+(distinct\s+)?", Options);
            if (!select.Success)
            {
                return sql;
            }
            List<string> items = new List<string>();
            int start = select.Length, end = sql.Length, depth = 0;
            bool quoted = false;
            for (int i = start; i < end; i++)
            {
                char c = sql[i];
                if (c == '\'')
                {
                    quoted = !quoted;
                }
                else if (!quoted && (c == '(' || c == ')'))
                {
                    depth += c == '(' ? 1 : -1;
                }
                else if (!quoted && depth == 0 && c == ',')
                {
                    items.Add(sql.Substring(start, i - start));
                    start = i + 1;
                }
                else if (!quoted && depth == 0 && Regex.IsMatch(sql.Substring(i), @"^from\b", Options) && !char.IsLetterOrDigit(sql[i - 1]))
                {
                    end = i;
                }
            }
            items.Add(sql.Substring(start, end - start));
            IEnumerable<string> rewritten = items.Select(item => Regex.Replace(item, @"^\s*(@?\w+)\s*=(.*)$", "$2 as \"$1\"", Options));
            return sql.Substring(0, select.Length) + string.Join(",", rewritten) + " " + sql.Substring(end);
        }

        private static void Execute(SqliteConnection connection, string sql)
        {
            using (SqliteCommand command = new SqliteCommand(sql, connection))
            {
                command.ExecuteNonQuery();
            }
        }
    }
}
