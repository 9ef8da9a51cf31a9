// Part of the SQL Server stand-in (see TdsServer.cs): runs T-SQL on SQLite, translating only what this library
// and its callers send: [names], N'...' and 0x... literals, TOP n, GetDate(), SCOPE_IDENTITY(), @@ROWCOUNT, ISNULL,
// SELECT @p = ..., SET @p = ..., INSERT ... OUTPUT INSERTED.col, INSERT without INTO, WITH (TABLOCK), DECLARE @t TABLE,
// DECLARE @v type, SET NOCOUNT, MERGE, CREATE TABLE with IDENTITY(1,1) (bit columns store 'True'/'False' as 1/0)
// and CREATE PROCEDURE, its body in BEGIN ... END or not. Procedures are kept in the table __procedures.
// Like SQL Server, it refuses an INSERT ... VALUES of more than 1000 rows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    class Column
    {
        public string Name;
        public string Type;
        public bool Identity;
        public byte? Scale;
    }

    class StatementResult
    {
        public List<Column> Columns;
        public List<object[]> Rows = new List<object[]>();
        public long Count;
    }

    class SqlEngine : IDisposable
    {
        const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        static readonly Regex StatementStart = new Regex(@"\G(UPDATE|INSERT|DELETE)\s", RegexOptions.IgnoreCase);
        readonly SqliteConnection connection;
        SqliteTransaction transaction;
        long rowCount;
        object scopeIdentity;
        Dictionary<string, string> tableVariables;

        public static void Initialize(string connectionString)
        {
            using (var engine = new SqlEngine(connectionString))
                engine.NonQuery("CREATE TABLE IF NOT EXISTS __procedures (name TEXT PRIMARY KEY, parameters TEXT, body TEXT)", null);
        }

        public SqlEngine(string connectionString)
        {
            connection = new SqliteConnection(connectionString);
            connection.Open();
        }

        public void Dispose()
        {
            connection.Dispose();
        }

        public void Begin()
        {
            transaction = connection.BeginTransaction();
        }

        public void Commit()
        {
            transaction?.Commit();
            transaction = null;
        }

        public void Rollback()
        {
            transaction?.Rollback();
            transaction = null;
        }

        /// <summary>Runs a batch; the variables are its parameters and come back with the values it set.</summary>
        public IEnumerable<StatementResult> Execute(string sql, Dictionary<string, object> variables)
        {
            var results = new List<StatementResult>();
            scopeIdentity = null;
            tableVariables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (Regex.IsMatch(sql, @"^\s*CREATE\s+PROC", Options))
                {
                    results.Add(CreateProcedure(sql));
                    return results;
                }
                if (Regex.IsMatch(sql, @"SET\s+FMTONLY\s+ON", Options))
                    return DescribeForBulkCopy(sql);
                var block = Regex.Match(sql, @"^\s*BEGIN\s(?!\s*TRAN)(.*)\bEND\s*;?\s*$", Options);
                if (block.Success)
                    sql = block.Groups[1].Value;
                // A failing statement ends the batch here, keeping what ran before it; SQL Server
                // goes on to the next statement after a statement-level error such as a key
                // violation.
                foreach (var statement in SplitStatements(sql))
                {
                    var result = ExecuteStatement(statement, variables);
                    if (result != null)
                        results.Add(result);
                }
            }
            finally
            {
                foreach (var table in tableVariables.Values)
                    NonQuery("DROP TABLE IF EXISTS temp." + table, null);
            }
            return results;
        }

        public IEnumerable<StatementResult> ExecuteProcedure(string name, Dictionary<string, object> variables)
        {
            var found = Query("SELECT body FROM __procedures WHERE name = @name", new Dictionary<string, object> { { "name", ProcedureName(name) } });
            if (found.Rows.Count == 0)
                throw new InvalidOperationException("Could not find stored procedure '" + name + "'.");
            // The stored parameter list is never read: a parameter the caller leaves out binds as
            // NULL and its declared default is not applied, where SQL Server applies the default
            // or refuses the call.
            return Execute((string)found.Rows[0][0], variables);
        }

        static string ProcedureName(string name)
        {
            // Schema and case are dropped, so dbo.Save and other.save name one procedure here,
            // where SQL Server keeps procedures per schema.
            return name.Split('.').Last().Trim('[', ']').ToLowerInvariant();
        }

        StatementResult CreateProcedure(string sql)
        {
            var m = Regex.Match(sql, @"^\s*CREATE\s+PROC(?:EDURE)?\s+([\[\]\w.]+)(.*?)\bAS\s(.*)$", Options);
            if (!m.Success)
                throw new InvalidOperationException("Incorrect syntax in CREATE PROCEDURE.");
            NonQuery("INSERT OR REPLACE INTO __procedures (name, parameters, body) VALUES (@name, @parameters, @body)",
                new Dictionary<string, object> { { "name", ProcedureName(m.Groups[1].Value) }, { "parameters", m.Groups[2].Value.Trim() }, { "body", m.Groups[3].Value } });
            return new StatementResult();
        }

        /// <summary>Splits a batch at the semicolons outside literals, and after a DECLARE @t TABLE (...).</summary>
        static List<string> SplitStatements(string sql)
        {
            var statements = new List<string>();
            var current = new StringBuilder();
            char last = ' ';
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '\'' || c == '[' || c == '"')
                {
                    char end = c == '[' ? ']' : c;
                    int close = sql.IndexOf(end, i + 1);
                    while (close >= 0 && close + 1 < sql.Length && sql[close + 1] == end)
                        close = sql.IndexOf(end, close + 2);
                    if (close < 0)
                        close = sql.Length - 1;
                    current.Append(sql, i, close - i + 1);
                    i = close;
                }
                else if (c == ';')
                {
                    statements.Add(current.ToString());
                    current.Clear();
                }
                else
                {
                    // statements may follow each other with no separator: ...WHERE ID='1'UPDATE ...
                    if (char.IsLetter(c) && last == '\'' && StatementStart.IsMatch(sql, i))
                    {
                        statements.Add(current.ToString());
                        current.Clear();
                    }
                    current.Append(c);
                }
                if (!char.IsWhiteSpace(c))
                    last = sql[i];
            }
            statements.Add(current.ToString());
            var result = new List<string>();
            foreach (var statement in statements.Where(s => s.Trim().Length > 0))
            {
                var declare = Regex.Match(statement, @"^\s*DECLARE\s+@\w+\s+TABLE\s*\(", Options);
                if (declare.Success)
                {
                    int depth = 1, i = declare.Length;
                    for (; i < statement.Length && depth > 0; i++)
                        depth += statement[i] == '(' ? 1 : statement[i] == ')' ? -1 : 0;
                    result.Add(statement.Substring(0, i));
                    if (statement.Substring(i).Trim().Length > 0)
                        result.Add(statement.Substring(i));
                }
                else
                    result.Add(statement);
            }
            return result;
        }

        StatementResult ExecuteStatement(string statement, Dictionary<string, object> variables)
        {
            statement = statement.Trim();
            var declare = Regex.Match(statement, @"^DECLARE\s+@(\w+)\s+TABLE\s*\((.*)\)$", Options);
            if (declare.Success)
            {
                string table = "__tv_" + declare.Groups[1].Value;
                tableVariables[declare.Groups[1].Value] = table;
                NonQuery("DROP TABLE IF EXISTS temp." + table, null);
                NonQuery("CREATE TEMP TABLE " + table + " (" + declare.Groups[2].Value + ")", null);
                return null;
            }
            var scalar = Regex.Match(statement, @"^DECLARE\s+@(\w+)\s+\w+\s*(\([^)]*\))?$", Options);
            if (scalar.Success)
                variables[scalar.Groups[1].Value] = null;
            // SET NOCOUNT is ignored: TdsSession.Run still reports a row count for each statement,
            // which SQL Server leaves out while NOCOUNT is ON.
            if (scalar.Success || Regex.IsMatch(statement, @"^SET\s+NOCOUNT\s+(ON|OFF)$", Options))
                return null;
            foreach (var table in tableVariables)
                statement = Regex.Replace(statement, "@" + table.Key + @"\b", table.Value, RegexOptions.IgnoreCase);
            statement = Translate(statement);

            if (Regex.IsMatch(statement, @"^MERGE\s", Options))
                return Merge(statement, variables);

            var assign = Regex.Match(statement, @"^(?:SELECT|SET)\s+@(\w+)\s*=\s*(.*)$", Options);
            if (assign.Success)
            {
                var selected = Query("SELECT " + assign.Groups[2].Value, variables);
                if (selected.Rows.Count > 0)
                    variables[assign.Groups[1].Value] = selected.Rows[selected.Rows.Count - 1][0];
                rowCount = selected.Rows.Count;
                return new StatementResult { Count = rowCount };
            }

            var result = Query(statement, variables);
            var created = Regex.Match(statement, @"^CREATE\s+TABLE\s+(?:\[?dbo\]?\.)?\[?(\w+)", Options);
            if (created.Success)
                StoreBitsAsNumbers(created.Groups[1].Value);
            if (Regex.IsMatch(statement, @"^INSERT\s", Options) && !Regex.IsMatch(statement, @"^INSERT\s+INTO\s+__tv_", Options))
                scopeIdentity = Query("SELECT last_insert_rowid()", null).Rows[0][0];
            rowCount = result.Count;
            return result;
        }

        /// <summary>T-SQL to SQLite, outside the string literals: N'..', 0x.., TOP, GetDate(), SCOPE_IDENTITY() and the rest.</summary>
        string Translate(string sql)
        {
            var text = new StringBuilder();
            var literals = new List<string>();
            for (int i = 0; i < sql.Length; i++)
            {
                if (sql[i] != '\'')
                {
                    text.Append(sql[i]);
                    continue;
                }
                int close = i + 1;
                while (true)
                {
                    close = sql.IndexOf('\'', close);
                    if (close < 0 || close + 1 >= sql.Length || sql[close + 1] != '\'')
                        break;
                    close += 2;
                }
                if (close < 0)
                    close = sql.Length - 1;
                if (text.Length > 0 && (text[text.Length - 1] == 'N' || text[text.Length - 1] == 'n') && (text.Length == 1 || !char.IsLetterOrDigit(text[text.Length - 2])))
                    text.Length--;
                text.Append("\u0001" + literals.Count + "\u0001");
                literals.Add(sql.Substring(i, close - i + 1));
                i = close;
            }
            string s = text.ToString();
            s = Regex.Replace(s, @"\b0x([0-9a-f]*)", m => "X'" + m.Groups[1].Value + "'", RegexOptions.IgnoreCase);
            // GETDATE() becomes local time as text with milliseconds, so it compares and sorts as
            // a string, where SQL Server returns a datetime value.
            s = Regex.Replace(s, @"\bGetDate\s*\(\s*\)", "strftime('%Y-%m-%d %H:%M:%f','now','localtime')", RegexOptions.IgnoreCase);
            // This is the rowid of the last INSERT in this Execute call, and it is set even by an
            // insert into a table without an IDENTITY column, which SQL Server's SCOPE_IDENTITY()
            // would not count.
            s = Regex.Replace(s, @"\bSCOPE_IDENTITY\s*\(\s*\)", Literal(scopeIdentity), RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"@@ROWCOUNT\b", rowCount.ToString(CultureInfo.InvariantCulture), RegexOptions.IgnoreCase);
            // Only 0 or 1 here, where SQL Server counts nested BEGIN TRANSACTION levels.
            s = Regex.Replace(s, @"@@TRANCOUNT\b", transaction == null ? "0" : "1", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"\s*WITH\s*\(\s*TABLOCK\s*\)", "", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"\bISNULL\s*\(", "IFNULL(", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"^INSERT\s+(?!INTO\b)", "INSERT INTO ", RegexOptions.IgnoreCase);
            var top = Regex.Match(s, @"^SELECT\s+TOP\s*\(?\s*(\d+)\s*\)?", RegexOptions.IgnoreCase);
            if (top.Success)
                s = "SELECT " + s.Substring(top.Length) + " LIMIT " + top.Groups[1].Value;
            var output = Regex.Match(s, @"\s+OUTPUT\s+(INSERTED\.\w+(?:\s*,\s*INSERTED\.\w+)*)", RegexOptions.IgnoreCase);
            if (output.Success && Regex.IsMatch(s, @"^INSERT\s", RegexOptions.IgnoreCase))
                s = s.Remove(output.Index, output.Length) + " RETURNING " + Regex.Replace(output.Groups[1].Value, @"INSERTED\.", "", RegexOptions.IgnoreCase);
            var rows = Regex.Match(s, @"^INSERT\s[^(]*\([^)]*\)\s*VALUES\s*(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (rows.Success && Regex.Matches(rows.Groups[1].Value, @"\)\s*,\s*\(").Count >= 1000)
                throw new InvalidOperationException("The number of row value expressions in the INSERT statement exceeds the maximum allowed number of 1000 row values.");
            if (Regex.IsMatch(s, @"^CREATE\s+TABLE", RegexOptions.IgnoreCase))
            {
                // The seed and increment are dropped, so ids start at 1 and step by 1 whatever
                // IDENTITY(s, i) asks.
                s = Regex.Replace(s, @"\b(?:big)?int\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)(\s+NOT\s+NULL)?(\s+PRIMARY\s+KEY)?", "INTEGER PRIMARY KEY AUTOINCREMENT", RegexOptions.IgnoreCase);
                // SQLite enforces no declared length, so an nvarchar(50) column takes longer text
                // that SQL Server would refuse as truncated.
                s = Regex.Replace(s, @"\(\s*max\s*\)", "", RegexOptions.IgnoreCase);
            }
            return Regex.Replace(s, "\u0001(\\d+)\u0001", m => literals[int.Parse(m.Groups[1].Value)]);
        }

        /// <summary>SQL Server stores the text 'True'/'False' (or '1'/'0') in a bit column as 1/0: triggers do it here.</summary>
        void StoreBitsAsNumbers(string table)
        {
            var columns = Query("SELECT name, type FROM pragma_table_info(@table)", new Dictionary<string, object> { { "table", table } }).Rows;
            foreach (var column in columns.Where(r => DeclaredType((string)r[1]) == "bit").Select(r => (string)r[0]))
                foreach (var action in new[] { "INSERT", "UPDATE" })
                    NonQuery("CREATE TRIGGER [__bit_" + table + "_" + column + "_" + action + "] AFTER " + action + " ON [" + table + "] WHEN typeof(NEW.[" + column + "]) = 'text' BEGIN UPDATE [" + table + "] SET [" + column + "] = lower(NEW.[" + column + "]) IN ('true', '1') WHERE rowid = NEW.rowid; END", null);
        }

        static string Literal(object value)
        {
            if (value == null)
                return "NULL";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>MERGE INTO t AS Target USING (VALUES ...) AS Source (cols) ON ... WHEN [NOT] MATCHED ... [OUTPUT ... INTO table], row by row.</summary>
        StatementResult Merge(string sql, Dictionary<string, object> variables)
        {
            var m = Regex.Match(sql, @"^MERGE\s+(?:INTO\s+)?(?<target>\S+)\s+(?:AS\s+)?(?<talias>\w+)\s+USING\s*\(\s*VALUES\s*(?<values>.*)\)\s*(?:AS\s+)?(?<salias>\w+)\s*\((?<columns>[^)]*)\)\s*ON\s+(?<on>.*?)\s+(?<whens>WHEN\s.*?)(?:\s*\bOUTPUT\s+(?<output>.*?)\s+INTO\s+(?<into>\w+))?\s*$", Options);
            if (!m.Success)
                throw new InvalidOperationException("Incorrect syntax in MERGE.");
            string target = m.Groups["target"].Value, talias = m.Groups["talias"].Value, salias = m.Groups["salias"].Value;
            NonQuery("DROP TABLE IF EXISTS temp.__source", null);
            NonQuery("CREATE TEMP TABLE __source (" + m.Groups["columns"].Value + ")", null);
            NonQuery("INSERT INTO __source (" + m.Groups["columns"].Value + ") VALUES " + m.Groups["values"].Value, variables);

            string insert = null, update = null, insertCondition = null, updateCondition = null;
            // Only the last WHEN MATCHED clause and the last WHEN NOT MATCHED clause take effect;
            // WHEN NOT MATCHED BY SOURCE is skipped and a DELETE action does not delete, all of
            // which SQL Server supports.
            foreach (Match when in Regex.Matches(m.Groups["whens"].Value, @"WHEN\s+(?<not>NOT\s+)?MATCHED(?:\s+BY\s+TARGET)?(?:\s+AND\s+(?<condition>.*?))?\s+THEN\s+(?<action>.*?)(?=\s+WHEN\s|$)", Options))
            {
                if (when.Groups["not"].Success)
                {
                    insert = when.Groups["action"].Value;
                    insertCondition = when.Groups["condition"].Success ? when.Groups["condition"].Value : null;
                }
                else
                {
                    update = when.Groups["action"].Value;
                    updateCondition = when.Groups["condition"].Success ? when.Groups["condition"].Value : null;
                }
            }

            var output = m.Groups["output"].Success ? m.Groups["output"].Value.Split(',').Select(x => Regex.Replace(x.Trim(), @"\s+AS\s+\w+$", "", RegexOptions.IgnoreCase)).ToList() : null;
            var source = "(SELECT * FROM __source WHERE rowid = @__row) AS " + salias;
            long count = 0;
            // Each source row is matched against the target as changed by the rows before it, so a
            // later row can update a row an earlier one inserted, or update one target row twice;
            // SQL Server matches against the target as it was and refuses to change a row twice.
            foreach (long row in Query("SELECT rowid FROM __source", null).Rows.Select(r => (long)r[0]).ToList())
            {
                variables["__row"] = row;
                var matched = Query("SELECT " + talias + ".rowid FROM " + target + " AS " + talias + ", " + source + " WHERE " + m.Groups["on"].Value, variables).Rows.Select(r => (long)r[0]).ToList();
                var changed = new List<long>();
                string action;
                if (matched.Count > 0)
                {
                    action = "UPDATE";
                    if (update == null)
                        continue;
                    foreach (long targetRow in matched)
                    {
                        variables["__target"] = targetRow;
                        string condition = updateCondition == null ? "" : " AND (" + updateCondition + ")";
                        var set = Regex.Match(update, @"^UPDATE\s+SET\s+(.*)$", Options).Groups[1].Value;
                        if (NonQuery("UPDATE " + target + " AS " + talias + " SET " + set + " FROM " + source + " WHERE " + talias + ".rowid = @__target" + condition, variables) > 0)
                            changed.Add(targetRow);
                    }
                }
                else
                {
                    action = "INSERT";
                    var values = insert == null ? null : Regex.Match(insert, @"^INSERT\s*(\(.*?\))\s*VALUES\s*\((.*)\)$", Options);
                    if (values == null)
                        continue;
                    string condition = insertCondition == null ? "" : " WHERE " + Regex.Replace(insertCondition, @"^AND\s+", "", RegexOptions.IgnoreCase);
                    if (NonQuery("INSERT INTO " + target + " " + values.Groups[1].Value + " SELECT " + values.Groups[2].Value + " FROM " + source + condition, variables) > 0)
                    {
                        scopeIdentity = Query("SELECT last_insert_rowid()", null).Rows[0][0];
                        changed.Add((long)scopeIdentity);
                    }
                }
                count += changed.Count;
                if (output == null)
                    continue;
                foreach (long targetRow in changed)
                {
                    variables["__target"] = targetRow;
                    // Both inserted. and deleted. read the target row after the change, so
                    // deleted.col gives the new value, where SQL Server gives the value from
                    // before the UPDATE.
                    var columns = output.Select(o => o.Equals("$action", StringComparison.OrdinalIgnoreCase) ? "'" + action + "'"
                        : Regex.Replace(o, @"^(inserted|deleted)\.", "", RegexOptions.IgnoreCase));
                    NonQuery("INSERT INTO " + m.Groups["into"].Value + " SELECT " + string.Join(",", columns) + " FROM " + target + " WHERE rowid = @__target", variables);
                }
            }
            variables.Remove("__row");
            variables.Remove("__target");
            NonQuery("DROP TABLE IF EXISTS temp.__source", null);
            rowCount = count;
            return new StatementResult { Count = count };
        }

        /// <summary>What SqlBulkCopy asks first: @@trancount, the table's columns with no rows, and their collations.</summary>
        List<StatementResult> DescribeForBulkCopy(string sql)
        {
            string table = Regex.Match(sql, @"select\s+\*\s+from\s+(.+?)\s+SET\s+FMTONLY", Options).Groups[1].Value;
            table = Regex.Replace(table, @"^\[?dbo\]?\.", "", RegexOptions.IgnoreCase);
            var columns = Query("SELECT * FROM " + table + " LIMIT 0", null);
            var declared = Query("SELECT name, type, pk FROM pragma_table_info(@table)", new Dictionary<string, object> { { "table", table.Trim('[', ']') } });
            foreach (var column in columns.Columns)
            {
                var row = declared.Rows.First(r => ((string)r[0]).Equals(column.Name, StringComparison.OrdinalIgnoreCase));
                column.Identity = (long)row[2] == 1 && ((string)row[1]).Equals("INTEGER", StringComparison.OrdinalIgnoreCase);
                var scale = Regex.Match((string)row[1], @",\s*(\d+)\s*\)");
                if (scale.Success)
                    column.Scale = byte.Parse(scale.Groups[1].Value);
            }
            var collations = new StatementResult
            {
                Columns = new List<Column> { new Column { Name = "colid", Type = "int" }, new Column { Name = "name", Type = "nvarchar" }, new Column { Name = "tds_collation", Type = "varbinary" }, new Column { Name = "collation", Type = "nvarchar" } }
            };
            for (int i = 0; i < columns.Columns.Count; i++)
            {
                bool text = columns.Columns[i].Type == "nvarchar";
                // Text columns report SQL Server's case-insensitive default collation, but SQLite
                // compares text with BINARY unless a column says otherwise, so 'a' = 'A' is false
                // here.
                collations.Rows.Add(new object[] { (long)(i + 1), columns.Columns[i].Name, text ? TdsType.DefaultCollation : null, text ? "SQL_Latin1_General_CP1_CI_AS" : null });
            }
            var trancount = new StatementResult { Columns = new List<Column> { new Column { Name = "", Type = "int" } } };
            trancount.Rows.Add(new object[] { transaction == null ? 0L : 1L });
            return new List<StatementResult> { trancount, columns, collations };
        }

        public StatementResult BulkInsert(string table, List<string> names, List<object[]> rows)
        {
            table = Regex.Replace(table, @"^\[?dbo\]?\.", "", RegexOptions.IgnoreCase);
            string sql = "INSERT INTO " + table + " (" + string.Join(",", names.Select(n => "[" + n + "]")) + ") VALUES (" + string.Join(",", names.Select((n, i) => "@p" + i)) + ")";
            bool own = transaction == null;
            if (own)
                Begin();
            try
            {
                foreach (var row in rows)
                    NonQuery(sql, Enumerable.Range(0, names.Count).ToDictionary(i => "p" + i, i => row[i]));
            }
            catch
            {
                if (own)
                    Rollback();
                throw;
            }
            if (own)
                Commit();
            rowCount = rows.Count;
            return new StatementResult { Count = rows.Count };
        }

        int NonQuery(string sql, Dictionary<string, object> variables)
        {
            using (var command = Command(sql, variables))
                return command.ExecuteNonQuery();
        }

        StatementResult Query(string sql, Dictionary<string, object> variables)
        {
            using (var command = Command(sql, variables))
            using (var reader = command.ExecuteReader())
            {
                var result = new StatementResult();
                if (reader.FieldCount > 0)
                {
                    result.Columns = Enumerable.Range(0, reader.FieldCount).Select(i => new Column { Name = reader.GetName(i), Type = DeclaredType(reader.GetDataTypeName(i)) }).ToList();
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        for (int i = 0; i < row.Length; i++)
                            row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                        result.Rows.Add(row);
                    }
                }
                bool rows = reader.FieldCount > 0;
                reader.Close();
                result.Count = rows ? result.Rows.Count : Math.Max(reader.RecordsAffected, 0);
                return result;
            }
        }

        /// <summary>The SQL Server type of a declared column type; null where SQLite only knows the value's storage class.</summary>
        static string DeclaredType(string declared)
        {
            if (declared == null || declared == "INTEGER" || declared == "REAL" || declared == "TEXT" || declared == "BLOB")
                return null;
            string d = declared.ToLowerInvariant();
            if (d.Contains("bigint")) return "bigint";
            if (d.Contains("int")) return "int";
            if (d.Contains("bit") || d.Contains("bool")) return "bit";
            if (d.Contains("float") || d.Contains("real") || d.Contains("double")) return "float";
            if (d.Contains("decimal") || d.Contains("numeric") || d.Contains("money")) return "decimal";
            if (Regex.IsMatch(d, @"^time\b")) return "time";
            if (d.Contains("date")) return "datetime";
            if (d.Contains("binary") || d.Contains("blob") || d.Contains("image")) return "varbinary";
            return "nvarchar";
        }

        SqliteCommand Command(string sql, Dictionary<string, object> variables)
        {
            var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = sql;
            if (variables != null)
            {
                // Any @name not among the variables binds as NULL, where SQL Server refuses a
                // variable that was never declared or passed.
                foreach (Match name in Regex.Matches(Regex.Replace(sql, @"'(?:[^']|'')*'", ""), @"(?<![@\w])@(\w+)"))
                {
                    if (command.Parameters.Contains("@" + name.Groups[1].Value))
                        continue;
                    object value;
                    variables.TryGetValue(name.Groups[1].Value, out value);
                    // A decimal goes in as a double and keeps only about 15 to 17 significant
                    // digits, where SQL Server stores it exactly.
                    if (value is DateTime date)
                        value = date.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                    else if (value is bool b)
                        value = b ? 1 : 0;
                    else if (value is decimal dec)
                        value = (double)dec;
                    command.Parameters.AddWithValue("@" + name.Groups[1].Value, value ?? DBNull.Value);
                }
            }
            return command;
        }
    }
}
