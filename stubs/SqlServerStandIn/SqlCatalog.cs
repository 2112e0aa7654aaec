// SQL Server stand-in (see Program.cs): catalog views and functions, read from SQLite's own catalog.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public sealed partial class SqlSession
    {
        private const string CatalogViews = @"
CREATE TEMP VIEW sysobjects AS
  SELECT rowid AS id, name COLLATE NOCASE AS name, CASE type WHEN 'table' THEN 'U' ELSE 'V' END AS type FROM main.sqlite_master
    WHERE type IN ('table', 'view') AND name NOT LIKE 'sqlite_%' AND name <> 'standin_procedures'
  UNION ALL SELECT -rowid, name COLLATE NOCASE, 'U' FROM temp.sqlite_temp_master WHERE type = 'table';
CREATE TEMP VIEW information_schema_tables AS
  SELECT 'main' AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, name AS TABLE_NAME,
    CASE type WHEN 'U' THEN 'BASE TABLE' ELSE 'VIEW' END AS TABLE_TYPE FROM sysobjects WHERE id > 0;
CREATE TEMP VIEW sysindexes AS
  SELECT m.rowid AS id, 1 AS indid, 'PK_' || m.name AS name, 1 AS keycnt FROM main.sqlite_master m
    WHERE m.type = 'table' AND EXISTS (SELECT 1 FROM pragma_table_info(m.name) p WHERE p.pk = 1 AND lower(p.type) = 'integer')
  UNION ALL SELECT m.rowid, 1 + (SELECT count(*) FROM pragma_index_list(m.name)) - il.seq, il.name, (SELECT count(*) FROM pragma_index_info(il.name)) FROM main.sqlite_master m, pragma_index_list(m.name) il
    WHERE m.type = 'table';
CREATE TEMP VIEW sysindexkeys AS
  SELECT m.rowid AS id, 1 AS indid, p.cid + 1 AS colid, 1 AS keyno FROM main.sqlite_master m, pragma_table_info(m.name) p
    WHERE m.type = 'table' AND p.pk = 1 AND lower(p.type) = 'integer'
  UNION ALL SELECT m.rowid, 1 + (SELECT count(*) FROM pragma_index_list(m.name)) - il.seq, ii.cid + 1, ii.seqno + 1 FROM main.sqlite_master m, pragma_index_list(m.name) il, pragma_index_info(il.name) ii
    WHERE m.type = 'table';";

        /// <summary>master..sysdatabases: the database files of the data folder, as a temp table.</summary>
        private void ListDatabases()
        {
            // Databases are the .db files sorted by name, with dbid 1, 2 and so on; master,
            // tempdb, model and msdb appear only as files, unlike SQL Server, where they always
            // exist.
            Query("CREATE TEMP TABLE IF NOT EXISTS sysdatabases (name nvarchar COLLATE NOCASE, dbid int, crdate datetime)", false);
            Query("DELETE FROM temp.sysdatabases", false);
            string[] files = System.IO.Directory.GetFiles(server.Options.DataFolder, "*.db");
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < files.Length; i++)
            {
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "INSERT INTO temp.sysdatabases VALUES (@n, @i, @d)";
                    cmd.Parameters.AddWithValue("@n", System.IO.Path.GetFileNameWithoutExtension(files[i]));
                    cmd.Parameters.AddWithValue("@i", i + 1);
                    cmd.Parameters.AddWithValue("@d", TdsReader.DateText(System.IO.File.GetCreationTime(files[i])));
                    cmd.ExecuteNonQuery();
                }
            }
        }

        private bool IsOwner
        {
            get { return server.Options.Owners.Contains(login, StringComparer.OrdinalIgnoreCase); }
        }

        private void RegisterCatalogFunctions(SqliteConnection c)
        {
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.CommandText = CatalogViews;
                cmd.ExecuteNonQuery();
            }
            // For non-owners this gives the login name, whereas SQL Server gives the database user
            // that the login maps to.
            c.CreateFunction("current_user", () => IsOwner ? "dbo" : login, false);
            // Any role other than db_owner gives 0, and an unknown role also gives 0, where SQL
            // Server returns NULL.
            c.CreateFunction<string, long>("is_rolemember", role => IsOwner && string.Equals(role, "db_owner", StringComparison.OrdinalIgnoreCase) ? 1 : 0, false);
            // Only ProductVersion is answered here; SQL Server also answers properties such as
            // Edition, which give NULL here.
            c.CreateFunction<string, object>("serverproperty", name =>
            {
                return string.Equals(name, "productversion", StringComparison.OrdinalIgnoreCase)
                    ? server.Options.VersionText : (object)DBNull.Value;
            }, false);
            c.CreateFunction<string, string>("quotename", s => s == null ? null : "[" + s.Replace("]", "]]") + "]", true);
            // Only the last name part is matched, and only tables and views are listed, so a
            // procedure gives NULL, unlike SQL Server.
            c.CreateFunction<string, object>("object_id", name => CatalogValue(c, "SELECT id FROM sysobjects WHERE name = @p", ObjectName(name)), false);
            // Only IsUserTable is answered; SQL Server also answers properties such as IsView or
            // IsProcedure.
            c.CreateFunction<object, string, object>("objectproperty", (id, property) =>
                string.Equals(property, "IsUserTable", StringComparison.OrdinalIgnoreCase)
                    ? CatalogValue(c, "SELECT count(*) FROM sysobjects WHERE type = 'U' AND id = @p", id) : DBNull.Value, false);
            c.CreateFunction<object, long, object>("col_name", (id, colid) =>
                CatalogValue(c, "SELECT p.name FROM sysobjects o, pragma_table_info(o.name) p WHERE o.id = @p AND p.cid = " + (colid - 1), id), false);
            // Gives 0 for every index and property, where SQL Server reports the real value, such
            // as IsUnique.
            c.CreateFunction<object, string, string, long>("indexproperty", (id, index, property) => 0, true);
            c.CreateFunction<string, string, string, object>("xml_value", XmlValue, true);
        }

        /// <summary>The last part of a name such as [dbo].[x] or tempdb..#x.</summary>
        private static string ObjectName(string name)
        {
            if (name == null) return null;
            List<Tok> parts = SqlText.Tokenize(name);
            return parts.Count == 0 ? name : parts[parts.Count - 1].Text;
        }

        private static object CatalogValue(SqliteConnection c, string sql, object p)
        {
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.Parameters.AddWithValue("@p", p ?? DBNull.Value);
                return cmd.ExecuteScalar() ?? DBNull.Value;
            }
        }

        /// <summary>x.value('xpath', 'type') on XML text: the first node's value, NULL when none.</summary>
        private static object XmlValue(string xml, string xpath, string type)
        {
            if (string.IsNullOrEmpty(xml)) return DBNull.Value;
            object found = XDocument.Parse(xml).XPathEvaluate(xpath);
            object node = found is IEnumerable<object> ? ((IEnumerable<object>)found).FirstOrDefault() : found;
            string value = node is XElement ? ((XElement)node).Value : node is XAttribute ? ((XAttribute)node).Value : node == null ? null : Convert.ToString(node, CultureInfo.InvariantCulture);
            return value ?? (object)DBNull.Value;
        }

        private const string ProcedureTable = "standin_procedures";
        private const string CreateProcedureTable = "CREATE TABLE IF NOT EXISTS " + ProcedureTable + " (name TEXT PRIMARY KEY COLLATE NOCASE, parameters TEXT, body TEXT)";

        /// <summary>CREATE PROCEDURE name @p type [= default] [OUTPUT], ... AS body: kept in the database.</summary>
        private void CreateProcedure(List<Tok> t)
        {
            int i = 2;
            while (i + 1 < t.Count && t[i + 1].IsSym(".")) i += 2;
            string name = t[i].Text;
            int body = t.FindIndex(i, k => k.Is("AS"));
            if (body < 0) throw new SqlError(156, "Incorrect syntax near the keyword 'PROCEDURE'.");
            int first = i + 1, last = body;
            if (first < last && t[first].IsSym("(")) { first++; last--; }

            Query(CreateProcedureTable, false);
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = "INSERT INTO " + ProcedureTable + " VALUES (@n, @p, @b)";
                cmd.Parameters.AddWithValue("@n", name);
                cmd.Parameters.AddWithValue("@p", first < last ? text.Substring(t[first].Pos, (last < t.Count ? t[last].Pos : text.Length) - t[first].Pos) : "");
                cmd.Parameters.AddWithValue("@b", body + 1 < t.Count ? text.Substring(t[body + 1].Pos) : "");
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>A declared parameter: name, type tokens, default tokens, OUTPUT.</summary>
        private class ProcParam
        {
            public string Name;
            public List<Tok> Type = new List<Tok>();
            public List<Tok> Default;
            public bool Output;
        }

        private static List<ProcParam> ParseParameters(string declaration)
        {
            List<ProcParam> list = new List<ProcParam>();
            List<Tok> toks = SqlText.Tokenize(declaration);
            if (toks.Count > 0 && toks[0].IsSym("(")) toks = toks.GetRange(1, SqlText.Close(toks, 0) - 1);
            foreach (List<Tok> part in SqlText.SplitCommas(toks))
            {
                if (part.Count == 0) continue;
                ProcParam p = new ProcParam { Name = part[0].Text };
                int k = 1;
                if (k < part.Count && part[k].Is("AS")) k++;
                for (; k < part.Count && !part[k].IsSym("=") && !part[k].Is("OUTPUT") && !part[k].Is("OUT"); k++) p.Type.Add(part[k]);
                if (k < part.Count && part[k].IsSym("="))
                {
                    int end = part.FindIndex(k, x => x.Is("OUTPUT") || x.Is("OUT"));
                    p.Default = part.GetRange(k + 1, (end < 0 ? part.Count : end) - k - 1);
                }
                p.Output = part.Any(x => x.Is("OUTPUT") || x.Is("OUT"));
                list.Add(p);
            }
            return list;
        }

        private string[] FindProcedure(string name)
        {
            Query(CreateProcedureTable, false);
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT parameters, body FROM " + ProcedureTable + " WHERE name = @n";
                cmd.Parameters.AddWithValue("@n", name);
                using (SqliteDataReader r = cmd.ExecuteReader())
                    return r.Read() ? new[] { r.GetString(0), r.GetString(1) } : null;
            }
        }

        /// <summary>Runs a procedure called by name (RPC); returns its RETURN status.</summary>
        public int ExecuteProcedure(string name, List<SqlParam> parameters, List<StatementResult> results)
        {
            string proc = ObjectName(name);
            if (proc.Equals("sp_procedure_params_100_managed", StringComparison.OrdinalIgnoreCase))
            {
                SqlParam p = parameters.FirstOrDefault(x => x.Name.Equals("@procedure_name", StringComparison.OrdinalIgnoreCase));
                results.Add(DescribeProcedure(p == null ? "" : Convert.ToString(p.Value)));
                return 0;
            }

            string[] found = FindProcedure(proc);
            if (found == null) throw new SqlError(2812, "Could not find stored procedure '" + name + "'.");

            text = found[1];
            vars = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
            foreach (ProcParam d in ParseParameters(found[0]))
            {
                SqlParam given = parameters.FirstOrDefault(x => x.Name.Equals(d.Name, StringComparison.OrdinalIgnoreCase));
                Variable v = new Variable { Type = d.Type[0].Text.ToLowerInvariant() };
                if (given != null) v.Value = given.Value;
                else if (d.Default != null) v.Value = Scalar(Rewrite(d.Default));
                else if (!d.Output) throw new SqlError(201, "Procedure or function '" + proc + "' expects parameter '" + d.Name + "', which was not supplied.");
                vars[d.Name] = v;
            }
            try
            {
                RunText(results);
            }
            catch (ReturnSignal r)
            {
                return r.Status;
            }
            return 0;
        }

        /// <summary>The parameter description SqlCommandBuilder.DeriveParameters reads.</summary>
        private StatementResult DescribeProcedure(string name)
        {
            StatementResult r = new StatementResult { Rows = new List<object[]>(), HasCount = true, Command = 0xC1 };
            r.Columns = new[]
            {
                new Column("PARAMETER_NAME", ColumnKind.Text), new Column("PARAMETER_TYPE", ColumnKind.SmallInt),
                new Column("MANAGED_DATA_TYPE", ColumnKind.SmallInt), new Column("CHARACTER_MAXIMUM_LENGTH", ColumnKind.Int),
                new Column("NUMERIC_PRECISION", ColumnKind.SmallInt), new Column("NUMERIC_SCALE", ColumnKind.SmallInt),
                new Column("SS_DATETIME_PRECISION", ColumnKind.SmallInt)
            };
            string[] found = FindProcedure(ObjectName(name));
            if (found == null) return r;

            r.Rows.Add(new object[] { "@RETURN_VALUE", 4L, 8L, DBNull.Value, 10L, 0L, DBNull.Value });
            foreach (ProcParam p in ParseParameters(found[0]))
            {
                string type = p.Type[0].Text.ToLowerInvariant();
                List<Tok> args = p.Type.Where(k => k.Kind == TokKind.Num || k.Is("max")).ToList();
                // SqlDbType numbers 0 to 22 by name; 23 (Variant) for others
                string[] names = { "bigint", "binary", "bit", "char", "datetime", "decimal", "float", "image", "int", "money", "nchar", "ntext",
                    "nvarchar", "real", "uniqueidentifier", "smalldatetime", "smallint", "smallmoney", "text", "timestamp", "tinyint", "varbinary", "varchar" };
                // Types outside this list, such as date or xml, are reported as Variant (23),
                // where SQL Server gives their own SqlDbType numbers.
                int index = Array.IndexOf(names, type == "numeric" ? "decimal" : type == "rowversion" ? "timestamp" : type);
                bool sized = index >= 0 && (type.Contains("char") || type.Contains("binary"));
                object length = !sized ? (object)DBNull.Value : args.Count == 0 ? 1L : args[0].Is("max") ? 0L : long.Parse(args[0].Text, CultureInfo.InvariantCulture);
                bool dec = type == "decimal" || type == "numeric";
                r.Rows.Add(new object[] { p.Name, p.Output ? 2L : 1L, (long)(index < 0 ? 23 : index), length,
                    dec ? (args.Count > 0 ? long.Parse(args[0].Text, CultureInfo.InvariantCulture) : 18L) : (object)DBNull.Value,
                    dec ? (args.Count > 1 ? long.Parse(args[1].Text, CultureInfo.InvariantCulture) : 0L) : (object)DBNull.Value, DBNull.Value });
            }
            r.Count = r.Rows.Count;
            return r;
        }
    }
}
