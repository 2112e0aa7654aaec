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
  SELECT rowid AS id, name, CASE type WHEN 'table' THEN 'U' ELSE 'V' END AS type FROM main.sqlite_master
    WHERE type IN ('table', 'view') AND name NOT LIKE 'sqlite_%'
  UNION ALL SELECT -rowid, name, 'U' FROM temp.sqlite_temp_master WHERE type = 'table';
CREATE TEMP VIEW information_schema_tables AS
  SELECT 'main' AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, name AS TABLE_NAME,
    CASE type WHEN 'U' THEN 'BASE TABLE' ELSE 'VIEW' END AS TABLE_TYPE FROM sysobjects WHERE id > 0;
CREATE TEMP VIEW sysindexes AS
  SELECT m.rowid AS id, 1 AS indid, 'PK_' || m.name AS name, 1 AS keycnt FROM main.sqlite_master m
    WHERE m.type = 'table' AND EXISTS (SELECT 1 FROM pragma_table_info(m.name) p WHERE p.pk = 1 AND lower(p.type) = 'integer')
  UNION ALL SELECT m.rowid, 2 + il.seq, il.name, (SELECT count(*) FROM pragma_index_info(il.name)) FROM main.sqlite_master m, pragma_index_list(m.name) il
    WHERE m.type = 'table';
CREATE TEMP VIEW sysindexkeys AS
  SELECT m.rowid AS id, 1 AS indid, p.cid + 1 AS colid, 1 AS keyno FROM main.sqlite_master m, pragma_table_info(m.name) p
    WHERE m.type = 'table' AND p.pk = 1 AND lower(p.type) = 'integer'
  UNION ALL SELECT m.rowid, 2 + il.seq, ii.cid + 1, ii.seqno + 1 FROM main.sqlite_master m, pragma_index_list(m.name) il, pragma_index_info(il.name) ii
    WHERE m.type = 'table';";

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
            c.CreateFunction("current_user", () => IsOwner ? "dbo" : login, false);
            c.CreateFunction<string, long>("is_rolemember", role =>
                string.Equals(role, "public", StringComparison.OrdinalIgnoreCase) || (IsOwner && string.Equals(role, "db_owner", StringComparison.OrdinalIgnoreCase)) ? 1 : 0, false);
            c.CreateFunction<string, object>("serverproperty", name =>
            {
                Version v = server.Options.Version;
                return string.Equals(name, "productversion", StringComparison.OrdinalIgnoreCase)
                    ? string.Format(CultureInfo.InvariantCulture, "{0}.{1:00}.{2}.{3:00}", v.Major, v.Minor, v.Build, v.Revision) : (object)DBNull.Value;
            }, false);
            c.CreateFunction<string, string>("quotename", s => s == null ? null : "[" + s.Replace("]", "]]") + "]", true);
            c.CreateFunction<string, object>("object_id", name => CatalogValue(c, "SELECT id FROM sysobjects WHERE name = @p", ObjectName(name)), false);
            c.CreateFunction<object, string, object>("objectproperty", (id, property) =>
                string.Equals(property, "IsUserTable", StringComparison.OrdinalIgnoreCase)
                    ? CatalogValue(c, "SELECT count(*) FROM sysobjects WHERE type = 'U' AND id = @p", id) : DBNull.Value, false);
            c.CreateFunction<object, long, object>("col_name", (id, colid) =>
                CatalogValue(c, "SELECT p.name FROM sysobjects o, pragma_table_info(o.name) p WHERE o.id = @p AND p.cid = " + (colid - 1), id), false);
            c.CreateFunction<object, string, string, long>("indexproperty", (id, index, property) => 0, true);
            c.CreateFunction<string, string, string, object>("xml_value", XmlValue, true);
        }

        /// <summary>The last part of a name such as [dbo].[x] or tempdb..#x.</summary>
        private static string ObjectName(string name)
        {
            if (name == null) return null;
            string[] parts = name.Split('.');
            return parts[parts.Length - 1].Trim().TrimStart('[').TrimEnd(']');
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
            if (value == null) return DBNull.Value;
            if (type.StartsWith("int", StringComparison.OrdinalIgnoreCase) || type.StartsWith("bigint", StringComparison.OrdinalIgnoreCase)) return long.Parse(value, CultureInfo.InvariantCulture);
            return value;
        }

        private void CreateProcedure(List<Tok> t)
        {
            throw new SqlError(50000, "CREATE PROCEDURE is not supported by the stand-in.");
        }

        private void ExecStatement(List<Tok> t, List<StatementResult> results)
        {
            throw new SqlError(2812, "Could not find stored procedure '" + (t.Count > 1 ? t[1].Text : "") + "'.");
        }

        public int ExecuteProcedure(string name, List<SqlParam> parameters, List<StatementResult> results)
        {
            throw new SqlError(2812, "Could not find stored procedure '" + name + "'.");
        }
    }
}
