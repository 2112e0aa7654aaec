// SQL Server stand-in (see Program.cs): T-SQL rewritten into SQLite's dialect, CREATE TABLE, functions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public sealed partial class SqlSession
    {
        private static readonly HashSet<string> TextTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "nvarchar", "varchar", "nchar", "char", "ntext", "text", "xml", "sysname", "uniqueidentifier"
        };
        private static readonly HashSet<string> StringFunctions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "QUOTENAME" };
        private static readonly HashSet<string> TableHints = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "SERIALIZABLE", "INDEX" };

        /// <summary>T-SQL tokens as SQLite text.</summary>
        private string Rewrite(List<Tok> source)
        {
            List<Tok> t = new List<Tok>(source);
            for (int i = 0; i < t.Count; i++)
            {
                Tok k = t[i];
                bool dotNext = i + 1 < t.Count && t[i + 1].IsSym(".");
                if (dotNext && (k.Kind == TokKind.Word || k.Kind == TokKind.Name) && IsPrefix(k.Text))
                {
                    // dbo.x, [dbo].x, master..x, tempdb..#x
                    t.RemoveRange(i, i + 2 < t.Count && t[i + 2].IsSym(".") ? 3 : 2);
                    i--;
                    continue;
                }
                if (k.Is("INFORMATION_SCHEMA") && dotNext && i + 2 < t.Count && t[i + 2].Is("TABLES"))
                {
                    t.RemoveRange(i, 3);
                    t.Insert(i, new Tok(TokKind.Word, "information_schema_tables"));
                    continue;
                }
                if (k.Is("WITH") && i + 1 < t.Count && t[i + 1].IsSym("(") && i + 2 < t.Count && TableHints.Contains(t[i + 2].Text))
                {
                    t.RemoveRange(i, SqlText.Close(t, i + 1) - i + 1);
                    i--;
                    continue;
                }
                if (k.Is("TOP") && i > 0 && (t[i - 1].Is("SELECT") || t[i - 1].Is("DISTINCT")))
                {
                    MoveTop(t, i);
                    i--;
                    continue;
                }
                // A '+' becomes concatenation only when it sits beside a string literal or a
                // QUOTENAME call. Between two text columns or variables it stays '+', which SQLite
                // evaluates as numeric addition, whereas SQL Server concatenates the strings.
                if (k.Is("ISNULL")) t[i] = new Tok(TokKind.Word, "IFNULL");
                else if (k.Is("SCOPE_IDENTITY")) t[i] = new Tok(TokKind.Word, "last_insert_rowid");
                else if (k.Is("CURRENT_USER") && !(i + 1 < t.Count && t[i + 1].IsSym("(")))
                    t.InsertRange(i + 1, new[] { new Tok(TokKind.Sym, "("), new Tok(TokKind.Sym, ")") });
                else if (k.Is("DATEDIFF") && i + 2 < t.Count && t[i + 1].IsSym("(") && t[i + 2].Kind == TokKind.Word)
                    t[i + 2] = new Tok(TokKind.Str, t[i + 2].Text.ToLowerInvariant());
                else if (k.IsSym("+") && (IsString(t, i - 1, false) || IsString(t, i + 1, true)))
                    t[i] = new Tok(TokKind.Sym, "||");
                else if (k.Kind == TokKind.Sym && k.Text == "." && i + 2 < t.Count && t[i + 1].Is("value") && t[i + 2].IsSym("("))
                {
                    // x.value('xpath', 'type') on XML text becomes xml_value(x, 'xpath', 'type')
                    int start = i - 1;
                    while (start > 0 && t[start - 1].IsSym(".")) start -= 2;
                    List<Tok> target = t.GetRange(start, i - start);
                    t.RemoveRange(start, i - start + 3);
                    List<Tok> call = new List<Tok> { new Tok(TokKind.Word, "xml_value"), new Tok(TokKind.Sym, "(") };
                    call.AddRange(target);
                    call.Add(new Tok(TokKind.Sym, ","));
                    t.InsertRange(start, call);
                    i = start + call.Count - 1;
                }
            }
            return SqlText.Join(t);
        }

        /// <summary>
        /// Statement forms SQLite writes otherwise: INSERT INTO t (cols) (SELECT ...) loses the parentheses
        /// around its SELECT; UPDATE t SET ... FROM t a INNER JOIN s ON c becomes
        /// UPDATE t AS a SET ... FROM s WHERE c.
        /// </summary>
        private static List<Tok> Reshape(List<Tok> t)
        {
            if (t[0].Is("INSERT"))
            {
                int open = t.FindIndex(k => k.IsSym("("));
                int body = open < 0 ? -1 : SqlText.Close(t, open) + 1;
                if (body > 0 && body + 1 < t.Count && t[body].IsSym("(") && t[body + 1].Is("SELECT") && SqlText.Close(t, body) == t.Count - 1)
                    return t.Take(body).Concat(t.Skip(body + 1).Take(t.Count - body - 2)).ToList();
                return t;
            }
            if (!t[0].Is("UPDATE") || t.Count < 3 || !t[2].Is("SET")) return t;
            int from = Top(t, "FROM", 3), join = Top(t, "JOIN", from), on = Top(t, "ON", join);
            if (on < 0 || join != from + 4 || !t[join - 1].Is("INNER") || !t[1].Text.Equals(t[from + 1].Text, StringComparison.OrdinalIgnoreCase))
                return t;

            List<Tok> r = new List<Tok> { t[0], t[from + 1], new Tok(TokKind.Word, "AS"), t[from + 2] };
            r.AddRange(t.GetRange(2, from - 1));
            r.AddRange(t.GetRange(join + 1, on - join - 1));
            r.Add(new Tok(TokKind.Word, "WHERE"));
            r.AddRange(t.GetRange(on + 1, t.Count - on - 1));
            return r;
        }

        /// <summary>Index of the first depth-0 word from start on, or -1.</summary>
        private static int Top(List<Tok> t, string word, int start)
        {
            if (start < 0) return -1;
            int depth = 0;
            for (int i = start; i < t.Count; i++)
            {
                if (t[i].IsSym("(")) depth++;
                else if (t[i].IsSym(")")) depth--;
                else if (depth == 0 && t[i].Is(word)) return i;
            }
            return -1;
        }

        private static bool IsPrefix(string name)
        {
            return name.Equals("dbo", StringComparison.OrdinalIgnoreCase) || name.Equals("master", StringComparison.OrdinalIgnoreCase)
                || name.Equals("tempdb", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Whether the operand of a '+' at i is a string literal or a string function's call.</summary>
        private static bool IsString(List<Tok> t, int i, bool after)
        {
            if (i < 0 || i >= t.Count) return false;
            if (t[i].Kind == TokKind.Str) return true;
            if (after) return StringFunctions.Contains(t[i].Text) && i + 1 < t.Count && t[i + 1].IsSym("(");
            if (!t[i].IsSym(")")) return false;
            int depth = 0;
            for (int j = i; j >= 0; j--)
            {
                if (t[j].IsSym(")")) depth++;
                if (t[j].IsSym("(") && --depth == 0) return j > 0 && StringFunctions.Contains(t[j - 1].Text);
            }
            return false;
        }

        /// <summary>SELECT TOP n ... becomes SELECT ... LIMIT n at the end of that SELECT.</summary>
        private static void MoveTop(List<Tok> t, int at)
        {
            List<Tok> count;
            int length;
            if (t[at + 1].IsSym("("))
            {
                int close = SqlText.Close(t, at + 1);
                count = t.GetRange(at + 2, close - at - 2);
                length = close - at + 1;
            }
            else
            {
                count = new List<Tok> { t[at + 1] };
                length = 2;
            }
            t.RemoveRange(at, length);

            int end = t.Count, depth = 0;
            for (int i = at; i < t.Count; i++)
            {
                if (t[i].IsSym("(")) depth++;
                else if (t[i].IsSym(")") && depth-- == 0) { end = i; break; }
                else if (depth == 0 && (t[i].Is("UNION") || t[i].Is("EXCEPT") || t[i].Is("INTERSECT") || t[i].IsSym(";"))) { end = i; break; }
            }
            List<Tok> limit = new List<Tok> { new Tok(TokKind.Word, "LIMIT") };
            limit.AddRange(count);
            t.InsertRange(end, limit);
        }

        /// <summary>
        /// CREATE TABLE: an IDENTITY column becomes SQLite's auto-increment key, text columns compare
        /// without regard to case, a timestamp/rowversion column gets a fresh value on insert and update.
        /// </summary>
        private void CreateTable(List<Tok> t)
        {
            int open = t.FindIndex(k => k.IsSym("("));
            List<Tok> nameToks = t.GetRange(2, open - 2);
            bool temp = nameToks.Any(k => k.Kind == TokKind.Temp);
            string table = Rewrite(nameToks);
            List<List<Tok>> parts = SqlText.SplitCommas(t.GetRange(open + 1, SqlText.Close(t, open) - open - 1));
            bool identity = parts.Any(p => p.Any(k => k.Is("IDENTITY")));

            List<string> defs = new List<string>();
            List<string> versions = new List<string>();
            foreach (List<Tok> part in parts)
            {
                List<Tok> p = part.Where(k => !k.Is("CLUSTERED") && !k.Is("NONCLUSTERED")).ToList();
                int w = p.FindIndex(k => k.Is("WITH"));
                if (w >= 0 && w + 1 < p.Count && p[w + 1].IsSym("(")) p.RemoveRange(w, SqlText.Close(p, w + 1) - w + 1);
                Tok head = p[0];
                if (head.Is("CONSTRAINT") || head.Is("PRIMARY") || head.Is("UNIQUE") || head.Is("FOREIGN") || head.Is("CHECK"))
                {
                    int pk = p.FindIndex(k => k.Is("PRIMARY"));
                    if (identity && pk >= 0) { p[pk] = new Tok(TokKind.Word, "UNIQUE"); p.RemoveAt(pk + 1); }
                    defs.Add(SqlText.Join(p));
                    continue;
                }

                string type = p[1].Text.ToLowerInvariant();
                int rest = 2;
                if (p.Count > 2 && p[2].IsSym("(")) rest = SqlText.Close(p, 2) + 1;
                List<Tok> constraints = p.GetRange(rest, p.Count - rest);
                int c = constraints.FindIndex(k => k.Is("COLLATE"));
                if (c >= 0) constraints.RemoveRange(c, 2);

                string def;
                if (constraints.Any(k => k.Is("IDENTITY")))
                {
                    int id = constraints.FindIndex(k => k.Is("IDENTITY"));
                    // The seed and increment of IDENTITY(seed, increment) are dropped, so
                    // numbering here starts at 1 and steps by 1. SQL Server starts at the seed and
                    // steps by the increment.
                    constraints.RemoveRange(id, id + 1 < constraints.Count && constraints[id + 1].IsSym("(") ? SqlText.Close(constraints, id + 1) - id + 1 : 1);
                    int pk = constraints.FindIndex(k => k.Is("PRIMARY"));
                    if (pk >= 0) constraints.RemoveRange(pk, 2);
                    def = head.Emit() + " integer PRIMARY KEY AUTOINCREMENT " + SqlText.Join(constraints);
                }
                else
                {
                    def = head.Emit() + " " + type + (rest > 2 ? SqlText.Join(p.GetRange(2, rest - 2)) : "") + " " + SqlText.Join(constraints);
                    if (TextTypes.Contains(type)) def += " COLLATE NOCASE";
                    if (type == "timestamp" || type == "rowversion")
                    {
                        // A rowversion here is 8 random bytes, replaced by the trigger below after
                        // each update. Later values therefore don't compare greater than earlier
                        // ones, as SQL Server's database-wide increasing rowversion values do.
                        def += " DEFAULT (randomblob(8))";
                        versions.Add(head.Emit());
                    }
                }
                defs.Add(def);
            }

            Query("CREATE " + (temp ? "TEMP " : "") + "TABLE " + table + " (" + string.Join(", ", defs) + ")", false);
            foreach (string v in versions)
            {
                string trigger = "\"rv_" + table.Trim('"') + "_" + v.Trim('"') + "\"";
                Query("CREATE " + (temp ? "TEMP " : "") + "TRIGGER " + trigger + " AFTER UPDATE ON " + table
                    + " BEGIN UPDATE " + table + " SET " + v + " = randomblob(8) WHERE rowid = NEW.rowid; END", false);
            }
        }

        private void RegisterFunctions(SqliteConnection c)
        {
            c.CreateFunction("getdate", () => TdsReader.DateText(DateTime.Now), false);
            c.CreateFunction<string, object, object, object>("datediff", (part, a, b) =>
                a == null || a is DBNull || b == null || b is DBNull ? (object)DBNull.Value : DateDiff(part, TdsWriter.ToDateTime(a), TdsWriter.ToDateTime(b)), false);
            RegisterCatalogFunctions(c);
        }

        /// <summary>DATEDIFF: the number of the part's boundaries crossed from a to b.</summary>
        private static long DateDiff(string part, DateTime a, DateTime b)
        {
            // Only the parts listed below are known, and they are matched case-sensitively, which
            // is why Rewrite lower-cases a bare DATEDIFF part. Any other part, such as quarter or
            // week, falls to the default and counts milliseconds, whereas SQL Server counts that
            // part's boundaries or rejects an unknown part.
            switch (part)
            {
                case "year": case "yy": case "yyyy": return b.Year - a.Year;
                case "month": case "mm": case "m": return (b.Year - a.Year) * 12 + b.Month - a.Month;
                case "day": case "dd": case "d": return (long)(b.Date - a.Date).TotalDays;
                case "hour": case "hh": return Floor(b, TimeSpan.TicksPerHour) - Floor(a, TimeSpan.TicksPerHour);
                case "minute": case "mi": case "n": return Floor(b, TimeSpan.TicksPerMinute) - Floor(a, TimeSpan.TicksPerMinute);
                case "second": case "ss": case "s": return Floor(b, TimeSpan.TicksPerSecond) - Floor(a, TimeSpan.TicksPerSecond);
                default: return Floor(b, TimeSpan.TicksPerMillisecond) - Floor(a, TimeSpan.TicksPerMillisecond);
            }
        }

        private static long Floor(DateTime d, long unit)
        {
            return d.Ticks / unit;
        }
    }
}
