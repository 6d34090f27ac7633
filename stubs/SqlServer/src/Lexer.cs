// SQL Server stand-in (a replacement for the real server that runs T-SQL on SQLite): the T-SQL
// tokenizer. Comments are dropped, N'..' and ODBC {ts '..'} literals become plain strings, [x] and
// "x" become identifiers, and a GO line becomes a batch separator.
using System;
using System.Collections.Generic;
using System.Text;

namespace SqlServerStandIn
{
    internal enum TK { Word, Ident, Str, Num, Var, Op, Go }

    internal sealed class Tok
    {
        public readonly TK Kind;
        public readonly string Text; // Word/Num/Op: as written; Ident/Str: unescaped; Var: "@x" or "@@x"

        public Tok(TK kind, string text) { Kind = kind; Text = text; }
        public bool Is(string word) => Kind == TK.Word && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
        public bool IsOp(string op) => Kind == TK.Op && Text == op;
        public bool IsName => Kind == TK.Word || Kind == TK.Ident;
        public bool NameIs(string name) => IsName && string.Equals(Text, name, StringComparison.OrdinalIgnoreCase);
        public string Upper => Text.ToUpperInvariant();

        /// <summary>The token as SQLite text (variables in lower case: T-SQL names them case-insensitively).</summary>
        public string Sql => Kind == TK.Ident ? "\"" + Text.Replace("\"", "\"\"") + "\"" : Kind == TK.Str ? "'" + Text.Replace("'", "''") + "'" : Kind == TK.Var ? Text.ToLowerInvariant() : Text;
        public override string ToString() => Sql;
        public static Tok W(string w) => new Tok(TK.Word, w);
        public static Tok O(string o) => new Tok(TK.Op, o);
        public static Tok S(string s) => new Tok(TK.Str, s);
        public static Tok I(string s) => new Tok(TK.Ident, s);
        public static Tok N(long n) => new Tok(TK.Num, n.ToString());
    }

    internal static class Lexer
    {
        public static List<Tok> Lex(string s)
        {
            var list = new List<Tok>();
            int i = 0, n = s.Length;
            bool lineStart = true;
            char At(int k) => k < n ? s[k] : '\0';
            bool WordChar(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '#' || c == '@' || c == '$';
            while (i < n)
            {
                char c = s[i];
                bool atLineStart = lineStart;
                lineStart = c == '\n' || (lineStart && char.IsWhiteSpace(c));
                int st = i;
                if (char.IsWhiteSpace(c)) i++;
                else if (c == '-' && At(i + 1) == '-') while (i < n && s[i] != '\n') i++;
                else if (c == '/' && At(i + 1) == '*')
                    for (int depth = 0; i < n && (depth > 0 || i == st); )
                    {
                        if (s[i] == '/' && At(i + 1) == '*') { depth++; i += 2; }
                        else if (s[i] == '*' && At(i + 1) == '/') { depth--; i += 2; }
                        else i++;
                    }
                else if (c == '\'' || ((c == 'N' || c == 'n') && At(i + 1) == '\'')) { i += c == '\'' ? 0 : 1; list.Add(new Tok(TK.Str, Quoted(s, ref i, '\''))); }
                else if (c == '[' || c == '"') list.Add(new Tok(TK.Ident, Quoted(s, ref i, c == '[' ? ']' : '"')));
                else if (c == '{' && Odbc(s, ref i) is string lit) list.Add(new Tok(TK.Str, lit));
                else if (char.IsDigit(c) || (c == '.' && char.IsDigit(At(i + 1))))
                {
                    bool hex = c == '0' && (At(i + 1) == 'x' || At(i + 1) == 'X');
                    for (i += hex ? 2 : 0; i < n && (char.IsDigit(s[i]) || s[i] == '.' || (hex && Uri.IsHexDigit(s[i]))); i++) { }
                    if (!hex && (At(i) == 'e' || At(i) == 'E') && (char.IsDigit(At(i + 1)) || ("+-".IndexOf(At(i + 1)) >= 0 && char.IsDigit(At(i + 2)))))
                        for (i += 2; i < n && char.IsDigit(s[i]); i++) { }
                    list.Add(new Tok(TK.Num, s.Substring(st, i - st)));
                }
                else if (c == '@' || char.IsLetter(c) || c == '_' || c == '#')
                {
                    for (i++; i < n && WordChar(s[i]); i++) { }
                    string w = s.Substring(st, i - st);
                    int end = i;
                    if (atLineStart && w.Equals("GO", StringComparison.OrdinalIgnoreCase))
                        while (end < n && s[end] != '\n' && (char.IsWhiteSpace(s[end]) || char.IsDigit(s[end]) || s[end] == ';')) end++;
                    if (atLineStart && w.Equals("GO", StringComparison.OrdinalIgnoreCase) && (end >= n || s[end] == '\n')) { list.Add(new Tok(TK.Go, w)); i = end; }
                    else list.Add(new Tok(c == '@' ? TK.Var : TK.Word, w));
                }
                else
                {
                    // A currency sign before a number, which T-SQL reads as a money constant such
                    // as $12.50, becomes a separate operator token here.
                    string two = i + 1 < n ? s.Substring(i, 2) : "";
                    bool pair = two == "<>" || two == "!=" || two == "<=" || two == ">=" || two == "||" || two == "!<" || two == "!>";
                    list.Add(Tok.O(two == "!<" ? ">=" : two == "!>" ? "<=" : pair ? two : c.ToString()));
                    i += pair ? 2 : 1;
                }
            }
            return list;
        }

        /// <summary>Reads the quoted run opening at s[i]; a doubled closer stands for one.</summary>
        private static string Quoted(string s, ref int i, char close)
        {
            var sb = new StringBuilder();
            for (i++; i < s.Length; i++)
            {
                if (s[i] != close) sb.Append(s[i]);
                else if (i + 1 < s.Length && s[i + 1] == close) sb.Append(s[++i]);
                else { i++; return sb.ToString(); }
            }
            throw new SqlServerStandInException("Unclosed quotation mark after the character string '" + sb + "'.", 105, s);
        }

        /// <summary>ODBC escapes {ts '...'}, {d '...'}, {t '...'} as their string; null for other braces.</summary>
        private static string Odbc(string s, ref int i)
        {
            var m = System.Text.RegularExpressions.Regex.Match(s.Substring(i), @"^\{\s*(ts|d|t)\s*'((?:[^']|'')*)'\s*\}", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Other ODBC escapes, such as {fn ...} or {guid '...'}, are not translated: the brace
            // then lexes as a plain operator token, while SQL Server accepts them.
            if (!m.Success) return null;
            i += m.Length;
            return m.Groups[2].Value.Replace("''", "'");
        }

        /// <summary>Index of the ")" matching the "(" at t[i].</summary>
        public static int Match(List<Tok> t, int i)
        {
            for (int j = i, depth = 0; j < t.Count; j++)
                if (t[j].IsOp("(")) depth++;
                else if (t[j].IsOp(")") && --depth == 0) return j;
            throw new SqlServerStandInException("Incorrect syntax: missing ')'.", 102, Render(t));
        }

        /// <summary>Splits t[a..b) at top-level commas.</summary>
        public static List<List<Tok>> SplitCommas(List<Tok> t, int a, int b)
        {
            var res = new List<List<Tok>> { new List<Tok>() };
            for (int i = a; i < b; i++)
            {
                if (t[i].IsOp(",")) { res.Add(new List<Tok>()); continue; }
                int e = t[i].IsOp("(") ? Match(t, i) : i;
                res[res.Count - 1].AddRange(t.GetRange(i, e - i + 1));
                i = e;
            }
            return res.Count == 1 && res[0].Count == 0 ? new List<List<Tok>>() : res;
        }

        public static string Render(IList<Tok> t)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < t.Count; i++)
            {
                Tok prev = i > 0 ? t[i - 1] : null, k = t[i];
                if (prev != null && !prev.IsOp("(") && !prev.IsOp(".") && !k.IsOp(".") && !k.IsOp(",") && !k.IsOp(")") && !(k.IsOp("(") && prev.Kind == TK.Word)) sb.Append(' ');
                sb.Append(k.Sql);
            }
            return sb.ToString();
        }
    }
}
