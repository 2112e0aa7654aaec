// SQL Server stand-in (see Program.cs): T-SQL text as tokens, split into statements.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
    public enum TokKind { Word, Name, Str, Num, Var, Temp, Sym }

    public class Tok
    {
        public TokKind Kind;
        public string Text;
        /// <summary>Where the token starts in the request's text.</summary>
        public int Pos;

        public Tok(TokKind kind, string text)
        {
            Kind = kind;
            Text = text;
        }

        public bool Is(string word)
        {
            return Kind == TokKind.Word && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
        }

        public bool IsSym(string sym)
        {
            return Kind == TokKind.Sym && Text == sym;
        }

        /// <summary>The token as SQLite reads it.</summary>
        public string Emit()
        {
            switch (Kind)
            {
                case TokKind.Name: return "\"" + Text.Replace("\"", "\"\"") + "\"";
                case TokKind.Temp: return "\"" + Text + "\"";
                case TokKind.Str: return "'" + Text.Replace("'", "''") + "'";
                case TokKind.Var: return Text.ToLowerInvariant();
                default: return Text;
            }
        }
    }

    /// <summary>A statement: plain tokens, an IF with its branches, or a BEGIN ... END block.</summary>
    public class Stmt
    {
        public List<Tok> Toks;
        public List<Tok> Cond;
        public Stmt Then, Else;
        public List<Stmt> Block;
    }

    public static class SqlText
    {
        private static readonly HashSet<string> Starts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SELECT", "INSERT", "UPDATE", "DELETE", "DECLARE", "SET", "IF", "BEGIN", "CREATE", "DROP", "TRUNCATE", "RETURN"
        };

        public static List<Tok> Tokenize(string s)
        {
            List<Tok> list = new List<Tok>();
            int i = 0, n = s.Length;
            while (i < n)
            {
                int count = list.Count, at = i;
                Step();
                if (list.Count > count) list[count].Pos = at;
            }
            return list;

            void Step()
            {
                char c = s[i];
                if (char.IsWhiteSpace(c)) { i++; return; }
                if (c == '-' && i + 1 < n && s[i + 1] == '-')
                {
                    while (i < n && s[i] != '\n') i++;
                    return;
                }
                if (c == '/' && i + 1 < n && s[i + 1] == '*')
                {
                    int end = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? n : end + 2;
                    return;
                }
                if ((c == 'N' || c == 'n') && i + 1 < n && s[i + 1] == '\'') { i++; c = '\''; }
                if (c == '\'')
                {
                    StringBuilder sb = new StringBuilder();
                    i++;
                    // Text that never closes its quote still becomes a string token running to the
                    // end of the request, whereas SQL Server stops with an unclosed quotation mark
                    // error.
                    while (i < n)
                    {
                        if (s[i] == '\'')
                        {
                            if (i + 1 < n && s[i + 1] == '\'') { sb.Append('\''); i += 2; continue; }
                            i++;
                            break;
                        }
                        sb.Append(s[i++]);
                    }
                    list.Add(new Tok(TokKind.Str, sb.ToString()));
                    return;
                }
                if (c == '[' || c == '"')
                {
                    char close = c == '[' ? ']' : '"';
                    StringBuilder sb = new StringBuilder();
                    i++;
                    while (i < n)
                    {
                        if (s[i] == close)
                        {
                            if (i + 1 < n && s[i + 1] == close) { sb.Append(close); i += 2; continue; }
                            i++;
                            break;
                        }
                        sb.Append(s[i++]);
                    }
                    list.Add(new Tok(TokKind.Name, sb.ToString()));
                    return;
                }
                // Only digits and dots make up a number here, so a binary constant such as 0x1F or
                // an exponent as in 1E5 splits into a number token and a word token, while SQL
                // Server reads each as one constant.
                if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(s[i + 1])))
                {
                    int start = i;
                    while (i < n && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                    list.Add(new Tok(TokKind.Num, s.Substring(start, i - start)));
                    return;
                }
                if (c == '@' || c == '#' || char.IsLetter(c) || c == '_')
                {
                    int start = i++;
                    while (i < n && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '@' || s[i] == '#' || s[i] == '$')) i++;
                    string word = s.Substring(start, i - start);
                    list.Add(new Tok(c == '@' ? TokKind.Var : c == '#' ? TokKind.Temp : TokKind.Word, word));
                    return;
                }
                string two = i + 1 < n ? s.Substring(i, 2) : null;
                if (two == "<>" || two == "<=" || two == ">=" || two == "!=" || two == "||" || two == "!<" || two == "!>")
                {
                    list.Add(new Tok(TokKind.Sym, two));
                    i += 2;
                    return;
                }
                list.Add(new Tok(TokKind.Sym, c.ToString()));
                i++;
                        }
        }

        public static List<Stmt> Parse(List<Tok> t)
        {
            List<Stmt> list = new List<Stmt>();
            int i = 0;
            while (true)
            {
                while (i < t.Count && t[i].IsSym(";")) i++;
                if (i >= t.Count) return list;
                list.Add(ParseStatement(t, ref i));
            }
        }

        private static Stmt ParseStatement(List<Tok> t, ref int i)
        {
            while (i < t.Count && t[i].IsSym(";")) i++;
            if (i >= t.Count) return new Stmt { Block = new List<Stmt>() };

            if (t[i].Is("IF"))
            {
                i++;
                Stmt s = new Stmt { Cond = Collect(t, ref i, false) };
                s.Then = ParseStatement(t, ref i);
                int j = i;
                while (j < t.Count && t[j].IsSym(";")) j++;
                if (j < t.Count && t[j].Is("ELSE"))
                {
                    i = j + 1;
                    s.Else = ParseStatement(t, ref i);
                }
                return s;
            }
            if (t[i].Is("BEGIN") && !(i + 1 < t.Count && (t[i + 1].Is("TRAN") || t[i + 1].Is("TRANSACTION"))))
            {
                i++;
                Stmt block = new Stmt { Block = new List<Stmt>() };
                while (true)
                {
                    while (i < t.Count && t[i].IsSym(";")) i++;
                    if (i >= t.Count) return block;
                    if (t[i].Is("END")) { i++; return block; }
                    block.Block.Add(ParseStatement(t, ref i));
                }
            }
            if (t[i].Is("CREATE") && i + 1 < t.Count && (t[i + 1].Is("PROC") || t[i + 1].Is("PROCEDURE")))
            {
                Stmt proc = new Stmt { Toks = t.GetRange(i, t.Count - i) };
                i = t.Count;
                return proc;
            }
            return new Stmt { Toks = Collect(t, ref i, true) };
        }

        /// <summary>Tokens up to where the next statement starts (T-SQL needs no ';').</summary>
        private static List<Tok> Collect(List<Tok> t, ref int i, bool takeFirst)
        {
            int start = i;
            if (takeFirst) i++;
            int depth = 0, caseDepth = 0;
            string first = t[start].Text.ToUpperInvariant();
            bool insertBody = false, updateSet = false;
            for (; i < t.Count; i++)
            {
                Tok k = t[i];
                if (k.IsSym("(")) { depth++; continue; }
                if (k.IsSym(")")) { depth--; continue; }
                if (depth > 0) continue;
                if (k.IsSym(";")) break;
                if (k.Is("CASE")) { caseDepth++; continue; }
                if (k.Is("END"))
                {
                    if (caseDepth == 0) break;
                    caseDepth--;
                    continue;
                }
                if (caseDepth > 0) continue;
                if (k.Is("ELSE")) break;
                if (k.Is("VALUES")) insertBody = true;
                if (k.Kind != TokKind.Word || !Starts.Contains(k.Text)) continue;

                Tok prev = i > start ? t[i - 1] : null;
                if (prev != null && (prev.Is("ON") || prev.Is("UNION") || prev.Is("ALL") || prev.Is("EXCEPT") || prev.Is("INTERSECT"))) continue;
                if (k.Is("SELECT") && first == "INSERT" && !insertBody && i > start) { insertBody = true; continue; }
                if (k.Is("SET") && first == "UPDATE" && !updateSet) { updateSet = true; continue; }
                if (i == start) continue;
                break;
            }
            return t.GetRange(start, i - start);
        }

        /// <summary>Splits tokens at depth-0 commas.</summary>
        public static List<List<Tok>> SplitCommas(List<Tok> t)
        {
            List<List<Tok>> parts = new List<List<Tok>> { new List<Tok>() };
            int depth = 0;
            foreach (Tok k in t)
            {
                if (k.IsSym("(")) depth++;
                if (k.IsSym(")")) depth--;
                if (depth == 0 && k.IsSym(",")) { parts.Add(new List<Tok>()); continue; }
                parts[parts.Count - 1].Add(k);
            }
            return parts;
        }

        /// <summary>Index of the ')' that closes the '(' at open.</summary>
        public static int Close(List<Tok> t, int open)
        {
            int depth = 0;
            for (int i = open; i < t.Count; i++)
            {
                if (t[i].IsSym("(")) depth++;
                if (t[i].IsSym(")") && --depth == 0) return i;
            }
            return t.Count - 1;
        }

        public static string Join(IEnumerable<Tok> toks)
        {
            StringBuilder sb = new StringBuilder();
            Tok prev = null;
            foreach (Tok k in toks)
            {
                if (prev != null && !k.IsSym(".") && !prev.IsSym(".")) sb.Append(' ');
                sb.Append(k.Emit());
                prev = k;
            }
            return sb.ToString();
        }
    }
}
