// SQL Server stand-in (a replacement for the real server that runs T-SQL on SQLite): translation of
// one T-SQL query or expression into SQLite: TOP / OFFSET-FETCH to LIMIT, dbo. and three-part names,
// table hints, ISNULL, CAST/CONVERT, OBJECT_ID, catalogue views (sys.x -> temp table sys_x), @@TRANCOUNT
// and '+' string concatenation to '||'.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SqlServerStandIn
{
    internal sealed class Translator
    {
        private readonly Batch b;
        /// <summary>The catalogue views (objects, columns, ...) the statement reads.</summary>
        public readonly HashSet<string> Catalog = new HashSet<string>();

        public Translator(Batch batch) { b = batch; }

        /// <summary>
        /// Only these two hints are removed by Scope. Other table hints that SQL Server accepts,
        /// such as NOLOCK, are left in the output unchanged.
        /// </summary>
        private static readonly HashSet<string> Hints = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "UPDLOCK", "HOLDLOCK",
        };

        private static readonly HashSet<string> TextFunctions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SUBSTRING", "SUBSTR", "LTRIM", "RTRIM", "TRIM", "UPPER", "LOWER", "REPLACE", "LEFT", "RIGHT", "CHAR", "NCHAR", "SPACE", "REPLICATE", "NEWID", "CONCAT", "STR",
        };

        /// <summary>Tokens from SQLite text (strings) and token lists, in order.</summary>
        private static List<Tok> Join(params object[] parts) => parts.SelectMany(p => p as IEnumerable<Tok> ?? (p is Tok k ? new[] { k } : Lexer.Lex((string)p ?? ""))).ToList();

        /// <summary>A whole INSERT / UPDATE / DELETE / SELECT statement.</summary>
        public List<Tok> Statement(List<Tok> t)
        {
            t = new List<Tok>(t);
            if (t[0].Is("INSERT") && t.Count > 1 && !t[1].Is("INTO")) t.Insert(1, Tok.W("INTO"));
            if (t[0].Is("DELETE") && t.Count > 1 && !t[1].Is("FROM")) t.Insert(1, Tok.W("FROM"));
            return Finish(Scope(t, 0, t.Count));
        }

        /// <summary>An expression (IF condition, SET value, DEFAULT).</summary>
        public List<Tok> Expr(List<Tok> t, int a, int e) => Finish(Scope(t, a, e));

        private static int Depth0(List<Tok> t, int from, string word)
        {
            for (int i = from; i < t.Count; i++)
                if (t[i].IsOp("(")) i = Lexer.Match(t, i);
                else if (t[i].Is(word)) return i;
            return t.Count;
        }

        /// <summary>Translates t[a..e); parentheses recurse, so each subquery gets its own LIMIT.</summary>
        private List<Tok> Scope(List<Tok> t, int a, int e)
        {
            var o = new List<Tok>();
            List<Tok> limit = null, offset = null;
            for (int i = a; i < e; i++)
            {
                Tok k = t[i], next = i + 1 < e ? t[i + 1] : Tok.O(""), last = o.Count > 0 ? o[o.Count - 1] : Tok.O("");
                if (k.Is("TOP") && (last.Is("SELECT") || last.Is("DISTINCT") || last.Is("ALL")))
                {
                    if (next.IsOp("(")) { int m = Lexer.Match(t, i + 1); limit = Scope(t, i + 2, m); i = m; }
                    else limit = new List<Tok> { t[++i] };
                }
                else if (k.Is("OFFSET") && i + 2 < e && (t[i + 2].Is("ROWS") || t[i + 2].Is("ROW"))) // OFFSET a ROWS [FETCH NEXT b ROWS ONLY]
                {
                    offset = Scope(t, i + 1, i + 2);
                    i += 2;
                    if (i + 5 < e && t[i + 1].Is("FETCH"))
                    {
                        int j = t[i + 3].IsOp("(") ? Lexer.Match(t, i + 3) : i + 3;
                        limit = Scope(t, i + 3, j + 1);
                        i = j + 2;
                    }
                }
                else if (k.Is("WITH") && next.IsOp("(") && i + 2 < e && Hints.Contains(t[i + 2].Text)) i = Lexer.Match(t, i + 1);
                else if (k.Is("COLLATE") && next.IsName) o.AddRange(new[] { k, Tok.W(Schema.SqliteCollation(t[++i].Text)) });
                else if (k.Is("AS") && next.Kind == TK.Str) o.AddRange(new[] { k, Tok.I(t[++i].Text) }); // AS 'alias'
                else if (k.Kind == TK.Var && k.Upper == "@@TRANCOUNT") o.Add(Tok.N(b.Conn.TranCount));
                else if (k.IsName && next.IsOp(".")) i = Name(t, i, e, o);
                else if (k.Kind == TK.Word && next.IsOp("(") && Function(t, ref i, o)) { }
                else if (k.IsOp("("))
                {
                    int m = Lexer.Match(t, i);
                    o.AddRange(Join(k, Scope(t, i + 1, m), t[m]));
                    i = m;
                }
                else o.Add(k);
            }
            if (limit != null || offset != null) o.AddRange(Join("LIMIT", limit ?? Lexer.Lex("-1"), offset != null ? "OFFSET" : "", offset ?? new List<Tok>()));
            return o;
        }

        /// <summary>dbo.t -> t, db.dbo.t -> "db".t (attached), dbo.t.c -> t.c, sys.objects(.c) -> sys_objects(.c).</summary>
        private int Name(List<Tok> t, int i, int e, List<Tok> o)
        {
            var parts = new List<Tok> { t[i] };
            int j = i;
            for (; j + 2 < e && t[j + 1].IsOp(".") && (t[j + 2].IsName || t[j + 2].IsOp("*") || t[j + 2].IsOp(".")); j += parts[parts.Count - 1] == null ? 1 : 2)
                parts.Add(t[j + 2].IsOp(".") ? null : t[j + 2]); // null: the empty schema of db..t
            bool IsSchema(Tok p) => p == null || p.NameIs("dbo");
            IEnumerable<Tok> rest = parts;
            if (parts[0].NameIs("sys") && parts.Count >= 2 && parts[1] != null)
            {
                Catalog.Add(parts[1].Text.ToLowerInvariant());
                rest = new[] { Tok.I("sys_" + parts[1].Text.ToLowerInvariant()) }.Concat(parts.Skip(2));
            }
            else if (IsSchema(parts[0]) && parts.Count >= 2) rest = parts.Skip(1);
            else if (parts.Count >= 3 && IsSchema(parts[1]))
            {
                rest = parts.Skip(2);
                if (!parts[0].NameIs(b.Conn.Database))
                {
                    b.Conn.Attach(parts[0].Text);
                    rest = new[] { Tok.I(parts[0].Text) }.Concat(rest);
                }
            }
            o.AddRange(rest.SelectMany((p, n) => n == 0 ? new[] { p } : new[] { Tok.O("."), p }));
            return j;
        }

        /// <summary>Functions rewritten here; LEN, PATINDEX, NEWID, ... are SQLite user functions.</summary>
        private bool Function(List<Tok> t, ref int i, List<Tok> o)
        {
            int m = Lexer.Match(t, i + 1);
            var args = Lexer.SplitCommas(t, i + 2, m);
            List<Tok> Arg(int n) => Scope(args[n], 0, args[n].Count);
            string Literal(int n) => args.Count <= n || args[n].Count != 1 ? null : args[n][0].Kind == TK.Str ? args[n][0].Text : args[n][0].Kind == TK.Var ? TSql.Str(b.Lookup(args[n][0].Text)) : null;
            switch (t[i].Upper)
            {
                case "ISNULL": o.AddRange(Join("IFNULL(", Arg(0), ",", Arg(1), ")")); break;
                case "CAST":
                    int asAt = Depth0(t.GetRange(0, m), i + 2, "AS");
                    o.AddRange(Cast(Scope(t, i + 2, asAt), t.GetRange(asAt + 1, m - asAt - 1), null));
                    break;
                case "CONVERT": o.AddRange(Cast(Arg(1), args[0], args.Count > 2 ? Arg(2) : null)); break;
                // Any argument to DB_NAME is ignored here, so DB_NAME(id) still gives the current
                // database, whereas SQL Server returns the name of the database with that id.
                case "DB_NAME": o.Add(Tok.S(b.Conn.Database)); break;
                case "OBJECT_ID": // OBJECT_ID(N'[dbo].[name]'[, type])
                    Catalog.Add("objects");
                    o.AddRange(Join("(SELECT object_id FROM sys_objects WHERE name = __objname(", Arg(0), ")", args.Count > 1 ? Join("AND type =", Arg(1)) : null, ")"));
                    break;
                case "DATABASEPROPERTYEX":
                    // Only the Collation property gets a value. Every other property gives NULL
                    // here, while SQL Server returns values for properties such as Status or
                    // Recovery.
                    o.Add(string.Equals(Literal(1), "Collation", StringComparison.OrdinalIgnoreCase) ? Tok.S(Schema.DefaultCollation) : Tok.W("NULL"));
                    break;
                default: return false;
            }
            i = m;
            return true;
        }

        /// <summary>CAST/CONVERT: SQLite's CAST for numbers and plain text; __convert for dates, time, bit and sized text.</summary>
        private static List<Tok> Cast(List<Tok> expr, List<Tok> typeTokens, List<Tok> style)
        {
            int p = 0;
            string type = Schema.TypeText(typeTokens, ref p), bt = TSql.BaseType(type);
            Type clr = TSql.ClrType(type);
            string sqlite = clr == typeof(int) || clr == typeof(long) ? "INTEGER" : clr == typeof(decimal) || clr == typeof(double) ? "REAL"
                : TSql.IsTextType(type) && style == null && (!type.Contains("(") || type.Contains("(-1)")) ? "TEXT" : null;
            return sqlite != null ? Join("CAST(", expr, "AS " + sqlite + ")") : Join("__convert(", Tok.S(type), ",", expr, ",", style ?? Lexer.Lex("NULL"), ")");
        }

        /// <summary>'+' becomes '||' in every chain of '+' where one operand is plainly text.</summary>
        private List<Tok> Finish(List<Tok> o)
        {
            int[] close = new int[o.Count], open = new int[o.Count];
            var stack = new Stack<int>();
            for (int i = 0; i < o.Count; i++)
                if (o[i].IsOp("(")) stack.Push(i);
                else if (o[i].IsOp(")") && stack.Count > 0) open[close[stack.Peek()] = i] = stack.Pop();
            var plus = new List<(int At, int RightEnd, bool Text)>();
            for (int i = 1; i + 1 < o.Count; i++)
            {
                if (!o[i].IsOp("+")) continue;
                int l = i - 1, r = i + 1;
                if (o[l].IsOp(")")) l = open[l] > 0 && o[open[l] - 1].Kind == TK.Word ? open[l] - 1 : open[l];
                while (l >= 2 && o[l - 1].IsOp(".")) l -= 2;
                if (o[r].IsOp("-") && r + 1 < o.Count) r++;
                if (o[r].Kind == TK.Word && r + 1 < o.Count && o[r + 1].IsOp("(")) r = close[r + 1];
                else if (o[r].IsOp("(")) r = close[r];
                while (r + 2 < o.Count && o[r + 1].IsOp(".")) r += 2;
                plus.Add((i, r, IsText(o, l, i - 1, close) || IsText(o, i + 1, r, close)));
            }
            for (int s = 0, e; s < plus.Count; s = e + 1)
            {
                for (e = s; e + 1 < plus.Count && plus[e + 1].At == plus[e].RightEnd + 1; e++) { }
                if (plus.Skip(s).Take(e - s + 1).Any(x => x.Text))
                    for (int k = s; k <= e; k++) o[plus[k].At] = Tok.O("||");
            }
            return o;
        }

        /// <summary>Is o[a..e] plainly text: a string literal, a text variable, a text function, a cast to text, ISNULL(.., 'x')?</summary>
        private bool IsText(List<Tok> o, int a, int e, int[] close)
        {
            var k = o[a];
            if (a == e) return k.Kind == TK.Str || (k.Kind == TK.Var && b.IsTextVariable(k.Text));
            if (k.IsOp("(") && close[a] == e) return Enumerable.Range(a + 1, e - a - 1).Any(x => o[x].IsOp("||")) || (e - a == 2 && o[a + 1].Kind == TK.Str);
            if (k.Kind != TK.Word || !o[a + 1].IsOp("(") || close[a + 1] != e) return false;
            if (TextFunctions.Contains(k.Text) || (k.Is("CAST") && o[e - 1].Is("TEXT")) || (k.Is("__convert") && TSql.ClrType(o[a + 2].Text) == typeof(string))) return true;
            if (!k.Is("IFNULL") && !k.Is("COALESCE")) return false;
            for (int x = a + 2; x < e; x = o[x].IsOp("(") ? close[x] + 1 : x + 1)
                if (o[x].Kind == TK.Str && (o[x - 1].IsOp(",") || o[x - 1].IsOp("(")) && (o[x + 1].IsOp(",") || o[x + 1].IsOp(")"))) return true;
            return false;
        }
    }
}
