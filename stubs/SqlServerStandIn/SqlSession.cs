// SQL Server stand-in (see Program.cs): runs a connection's T-SQL on its SQLite database.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>What one statement sends back: a result set and/or a DONE count.</summary>
    public class StatementResult
    {
        public Column[] Columns;
        public List<object[]> Rows;
        public bool HasCount;
        public int Command;
        public long Count;
    }

    /// <summary>A T-SQL variable (or request parameter) with its declared type.</summary>
    public class Variable
    {
        public string Type;
        public object Value = DBNull.Value;
    }

    public sealed partial class SqlSession : IDisposable
    {
        private const int CmdSelect = 0xC1, CmdInsert = 0xC3, CmdDelete = 0xC4, CmdUpdate = 0xC5;
        private static readonly Regex DateText = new Regex(@"^\d{4}-\d{2}-\d{2}([ T]\d{2}:\d{2}(:\d{2}(\.\d+)?)?)?$");

        private readonly StandInServer server;
        private readonly string login;
        private readonly string database;
        private SqliteConnection conn;
        private long transactionNumber;
        private byte[] descriptor = new byte[0];
        private int rowCount;
        private Dictionary<string, Variable> vars = new Dictionary<string, Variable>();
        /// <summary>The text of the request (or procedure body) being run.</summary>
        private string text;

        public SqlSession(StandInServer server, string login, string database)
        {
            this.server = server;
            this.login = login;
            this.database = database;
            conn = Open(server.DatabaseFile(database));
        }

        private SqliteConnection Open(string file)
        {
            SqliteConnection c = new SqliteConnection("Data Source=" + file + ";Pooling=False;Default Timeout=10");
            c.Open();
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.CommandText = "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=10000;";
                cmd.ExecuteNonQuery();
            }
            RegisterFunctions(c);
            return c;
        }

        private bool InTransaction
        {
            get { return SQLitePCL.raw.sqlite3_get_autocommit(conn.Handle) == 0; }
        }

        /// <summary>A pooled connection is reused: back to the state of a new login.</summary>
        public void Reset()
        {
            if (InTransaction) Run("ROLLBACK");
            descriptor = new byte[0];
            rowCount = 0;
            List<string> temps = new List<string>();
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT name FROM sqlite_temp_master WHERE type = 'table'";
                using (SqliteDataReader r = cmd.ExecuteReader())
                    while (r.Read()) temps.Add(r.GetString(0));
            }
            foreach (string t in temps) Run("DROP TABLE temp.\"" + t.Replace("\"", "\"\"") + "\"");
        }

        public byte[] Begin()
        {
            if (!InTransaction) Run("BEGIN");
            descriptor = BitConverter.GetBytes(++transactionNumber);
            return descriptor;
        }

        public byte[] End(bool commit)
        {
            if (InTransaction) Run(commit ? "COMMIT" : "ROLLBACK");
            byte[] old = descriptor;
            descriptor = new byte[0];
            return old;
        }

        private void Run(string sql)
        {
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            if (conn != null) conn.Dispose();
            conn = null;
        }

        /// <summary>Runs a batch; its parameters are its first variables.</summary>
        public void Execute(string text, List<SqlParam> parameters, List<StatementResult> results)
        {
            this.text = text;
            vars = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
            foreach (SqlParam p in parameters)
                vars[p.Name] = new Variable { Type = p.Kind.ToString(), Value = p.Value };
            RunText(results);
        }

        /// <summary>Runs the statements of text; SQLite's errors become SQL errors.</summary>
        private void RunText(List<StatementResult> results)
        {
            try
            {
                foreach (Stmt s in SqlText.Parse(SqlText.Tokenize(text)))
                    Run(s, results);
            }
            catch (SqliteException e)
            {
                // Every SQLite error with code 1, including a missing table or column, surfaces as
                // 102, SQL Server's syntax-error number, where SQL Server would give, for example,
                // 208 for an unknown object. Other codes become 50000 plus the SQLite code.
                throw new SqlError(e.SqliteErrorCode == 1 ? 102 : 50000 + e.SqliteErrorCode, e.Message);
            }
        }

        public object OutputValue(SqlParam p)
        {
            Variable v;
            return vars.TryGetValue(p.Name, out v) ? v.Value : DBNull.Value;
        }

        private void Run(Stmt s, List<StatementResult> results)
        {
            if (s.Block != null)
            {
                foreach (Stmt b in s.Block) Run(b, results);
                return;
            }
            if (s.Cond != null)
            {
                if (Convert.ToInt64(Scalar("CASE WHEN " + Rewrite(s.Cond) + " THEN 1 ELSE 0 END")) == 1)
                    Run(s.Then, results);
                else if (s.Else != null)
                    Run(s.Else, results);
                return;
            }
            RunSimple(s.Toks, results);
        }

        private void RunSimple(List<Tok> t, List<StatementResult> results)
        {
            Tok first = t[0];
            if (first.Is("DECLARE"))
            {
                foreach (List<Tok> part in SqlText.SplitCommas(t.GetRange(1, t.Count - 1)))
                {
                    int eq = part.FindIndex(k => k.IsSym("="));
                    Variable v = new Variable { Type = part[1].Text.ToLowerInvariant() };
                    if (eq > 0) v.Value = Scalar(Rewrite(part.GetRange(eq + 1, part.Count - eq - 1)));
                    vars[part[0].Text] = v;
                }
                return;
            }
            if (first.Is("SET"))
            {
                if (t.Count > 2 && t[1].Kind == TokKind.Var && t[2].IsSym("="))
                    Assign(t[1].Text, Scalar(Rewrite(t.GetRange(3, t.Count - 3))));
                else if (t.Count > 2 && t[1].Is("ROWCOUNT"))
                    rowCount = Convert.ToInt32(Scalar(Rewrite(t.GetRange(2, t.Count - 2))), CultureInfo.InvariantCulture);
                return;
            }
            if (first.Is("TRUNCATE"))
            {
                // TRUNCATE runs here as a plain DELETE, so an AUTOINCREMENT column keeps counting
                // on from its highest earlier value. SQL Server's TRUNCATE TABLE resets the
                // identity to its seed.
                Query("DELETE FROM " + Rewrite(t.GetRange(2, t.Count - 2)), false);
                return;
            }
            if (first.Is("CREATE") && t.Count > 1 && t[1].Is("TABLE"))
            {
                CreateTable(t);
                return;
            }
            if (first.Is("CREATE") && t.Count > 1 && (t[1].Is("PROC") || t[1].Is("PROCEDURE")))
            {
                CreateProcedure(t);
                return;
            }
            if (first.Is("RETURN"))
            {
                throw new ReturnSignal(t.Count > 1 ? Convert.ToInt32(Scalar(Rewrite(t.GetRange(1, t.Count - 1)))) : 0);
            }
            if (first.Is("SELECT") && t.Count > 2 && t[1].Kind == TokKind.Var && t[2].IsSym("="))
            {
                SelectAssign(t);
                return;
            }

            if (t.Any(k => k.Is("sysdatabases"))) ListDatabases();
            StatementResult r = Query(Rewrite(Reshape(t)), true, SelectVariableTypes(t));
            if (r.Columns != null || first.Is("INSERT") || first.Is("UPDATE") || first.Is("DELETE"))
            {
                r.HasCount = true;
                r.Command = first.Is("SELECT") ? CmdSelect : first.Is("INSERT") ? CmdInsert : first.Is("UPDATE") ? CmdUpdate : first.Is("DELETE") ? CmdDelete : CmdSelect;
                results.Add(r);
            }
        }

        private void Assign(string name, object value)
        {
            Variable v;
            if (!vars.TryGetValue(name, out v))
                throw new SqlError(137, "Must declare the scalar variable \"" + name + "\".");
            v.Value = value;
        }

        /// <summary>SELECT @a = x, @b = y FROM ...: the last row's values are kept.</summary>
        private void SelectAssign(List<Tok> t)
        {
            int from = t.FindIndex(k => k.Is("FROM"));
            List<Tok> list = t.GetRange(1, (from < 0 ? t.Count : from) - 1);
            List<string> names = new List<string>();
            List<Tok> select = new List<Tok> { t[0] };
            foreach (List<Tok> item in SqlText.SplitCommas(list))
            {
                if (select.Count > 1) select.Add(new Tok(TokKind.Sym, ","));
                names.Add(item[0].Text);
                select.AddRange(item.GetRange(2, item.Count - 2));
            }
            if (from >= 0) select.AddRange(t.GetRange(from, t.Count - from));

            StatementResult r = Query(Rewrite(select), true);
            if (r.Rows.Count == 0) return;
            object[] last = r.Rows[r.Rows.Count - 1];
            for (int i = 0; i < names.Count; i++) Assign(names[i], last[i]);
        }

        /// <summary>Declared types of select items that are a lone variable, by position.</summary>
        private string[] SelectVariableTypes(List<Tok> t)
        {
            if (!t[0].Is("SELECT")) return null;
            int from = t.FindIndex(k => k.Is("FROM"));
            List<List<Tok>> items = SqlText.SplitCommas(t.GetRange(1, (from < 0 ? t.Count : from) - 1));
            string[] types = new string[items.Count];
            for (int i = 0; i < items.Count; i++)
            {
                Variable v;
                List<Tok> item = items[i];
                if (item.Count > 0 && item[0].Kind == TokKind.Var && (item.Count == 1 || item[1].Is("AS") || item.Count == 2)
                    && vars.TryGetValue(item[0].Text, out v))
                    types[i] = v.Type;
            }
            return types;
        }

        private object Scalar(string expression)
        {
            StatementResult r = Query("SELECT " + expression, true);
            return r.Rows.Count == 0 ? DBNull.Value : r.Rows[0][0];
        }

        /// <summary>Runs one SQLite statement with the variables bound.</summary>
        private StatementResult Query(string sql, bool capRows, string[] varTypes = null)
        {
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = sql;
                foreach (KeyValuePair<string, Variable> v in vars)
                    cmd.Parameters.AddWithValue(v.Key.ToLowerInvariant(), v.Value.Value ?? DBNull.Value);

                StatementResult r = new StatementResult();
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    if (reader.FieldCount == 0)
                    {
                        r.Count = reader.RecordsAffected;
                        return r;
                    }

                    string[] declared = DeclaredTypes(sql, reader.FieldCount);

                    r.Rows = new List<object[]>();
                    while (reader.Read())
                    {
                        // SET ROWCOUNT only trims the rows a query returns here: every row is
                        // still read, and INSERT, UPDATE and DELETE still touch all matching rows.
                        // In SQL Server, ROWCOUNT also stops those statements after n rows.
                        if (capRows && rowCount > 0 && r.Rows.Count >= rowCount) continue;
                        object[] row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        r.Rows.Add(row);
                    }
                    r.Count = r.Rows.Count;
                    r.Columns = new Column[reader.FieldCount];
                    for (int i = 0; i < r.Columns.Length; i++)
                    {
                        string type = varTypes != null && i < varTypes.Length && varTypes[i] != null ? varTypes[i] : declared[i];
                        r.Columns[i] = new Column(reader.GetName(i), KindOf(type, r.Rows, i));
                        if (r.Columns[i].Kind == ColumnKind.Decimal) r.Columns[i].Scale = ScaleOf(type, r.Rows, i);
                    }
                }
                return r;
            }
        }

        /// <summary>Column type from the declared type; an expression takes the type of its values.</summary>
        private static ColumnKind KindOf(string declared, List<object[]> rows, int i)
        {
            ColumnKind kind;
            if (Enum.TryParse(declared, false, out kind)) return kind;

            switch (declared == null ? null : declared.Split('(')[0].Trim().ToLowerInvariant())
            {
                case "int": return ColumnKind.Int;
                case "bigint": return ColumnKind.BigInt;
                case "smallint": return ColumnKind.SmallInt;
                case "tinyint": return ColumnKind.TinyInt;
                case "bit": return ColumnKind.Bit;
                case "float": case "double": return ColumnKind.Float;
                case "datetime": case "smalldatetime": case "date": case "datetime2": return ColumnKind.DateTime;
                case "decimal": case "numeric": case "money": case "smallmoney": return ColumnKind.Decimal;
                case "timestamp": case "rowversion": case "binary": case "varbinary": case "image": return ColumnKind.Binary;
                case "integer": case "real": case "text": case "blob": case null: case "": break;
                default: return ColumnKind.Text;
            }

            // With no usable declared type, the kind comes from the returned values, so the same
            // expression can report different types in different results. An empty result reports
            // text, or int for SQLite's integer. SQL Server reports an expression's type
            // regardless of its rows.
            ColumnKind result = string.Equals(declared, "integer", StringComparison.OrdinalIgnoreCase) ? ColumnKind.Int : ColumnKind.Text;
            bool seen = false;
            foreach (object[] row in rows)
            {
                object v = row[i];
                if (v == null || v is DBNull) continue;
                ColumnKind k = v is long ? ((long)v >= int.MinValue && (long)v <= int.MaxValue ? ColumnKind.Int : ColumnKind.BigInt)
                    : v is double ? ColumnKind.Float
                    : v is byte[] ? ColumnKind.Binary
                    : DateText.IsMatch((string)v) ? ColumnKind.DateTime : ColumnKind.Text;
                if (!seen) result = k;
                else if (result != k) result = (result == ColumnKind.Int && k == ColumnKind.BigInt) || (result == ColumnKind.BigInt && k == ColumnKind.Int) ? ColumnKind.BigInt
                    : (result == ColumnKind.Float || k == ColumnKind.Float) && result != ColumnKind.Text && k != ColumnKind.Text ? ColumnKind.Float : ColumnKind.Text;
                seen = true;
            }
            return result;
        }

        /// <summary>The declared types of a statement's columns as written, such as decimal(10,2); null for an expression.</summary>
        private string[] DeclaredTypes(string sql, int count)
        {
            string[] types = new string[count];
            SQLitePCL.sqlite3_stmt stmt;
            if (SQLitePCL.raw.sqlite3_prepare_v2(conn.Handle, sql, out stmt) != SQLitePCL.raw.SQLITE_OK) return types;
            using (stmt)
            {
                for (int i = 0; i < count && i < SQLitePCL.raw.sqlite3_column_count(stmt); i++)
                    types[i] = SQLitePCL.raw.sqlite3_column_decltype(stmt, i).utf8_to_string();
            }
            return types;
        }

        /// <summary>A decimal column's scale: the declared one, as in decimal(10,2), else the largest among its values.</summary>
        private static int ScaleOf(string declared, List<object[]> rows, int i)
        {
            Match m = Regex.Match(declared ?? "", @"\(\s*\d+\s*(,\s*(\d+)\s*)?\)");
            if (m.Success) return m.Groups[2].Success ? int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) : 0;
            // A decimal with no declared scale takes the largest scale among the returned values,
            // where SQL Server fixes the scale from the expression's type.
            int scale = 0;
            foreach (object[] row in rows)
            {
                if (row[i] == null || row[i] is DBNull) continue;
                scale = Math.Max(scale, (decimal.GetBits(Convert.ToDecimal(row[i], CultureInfo.InvariantCulture))[3] >> 16) & 0xFF);
            }
            return scale;
        }
    }

    /// <summary>RETURN inside a procedure body.</summary>
    public class ReturnSignal : Exception
    {
        public readonly int Status;

        public ReturnSignal(int status)
        {
            Status = status;
        }
    }
}
