// SQL Server stand-in (a replacement for the real server that runs T-SQL on SQLite): the T-SQL
// functions SQLite lacks, registered as SQLite user functions (LIKE with T-SQL patterns, LEN,
// PATINDEX, NEWID, CONVERT, ...), and the value conversions the stand-in shares.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    internal static class TSql
    {
        public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static readonly ConcurrentDictionary<string, Regex> Patterns = new ConcurrentDictionary<string, Regex>();
        private static bool registered;

        /// <summary>Registers the functions below with Mono.Data.Sqlite (process-wide, for connections opened afterwards).</summary>
        public static void Register()
        {
            lock (Patterns)
            {
                if (registered) return;
                foreach (var t in typeof(TSql).Assembly.GetTypes())
                    if (t.IsDefined(typeof(SqliteFunctionAttribute), false)) SqliteFunction.RegisterFunction(t);
                registered = true;
            }
        }

        /// <summary>A T-SQL LIKE pattern (%, _, [a-z], [^0], escape) as a case-insensitive regex. search: for PATINDEX.</summary>
        public static Regex Pattern(string p, string esc, bool search) => Patterns.GetOrAdd((search ? "s" : "m") + esc + "\u0001" + p, _ =>
        {
            var sb = new StringBuilder();
            int a = 0, b = p.Length;
            if (search && p.StartsWith("%")) a = 1; else sb.Append('^');
            bool anchorEnd = !(search && b > a && p[b - 1] == '%');
            if (!anchorEnd) b--;
            for (int i = a; i < b; i++)
            {
                char c = p[i];
                int close = c == '[' ? p.IndexOf(']', Math.Min(i + 2, b)) : -1;
                if (!string.IsNullOrEmpty(esc) && c == esc[0] && i + 1 < b) sb.Append(Regex.Escape(p[++i].ToString()));
                else if (c == '%') sb.Append(".*");
                else if (c == '_') sb.Append('.');
                else if (close > 0 && close < b)
                {
                    string body = p.Substring(i + 1, close - i - 1);
                    sb.Append(body.StartsWith("^") ? "[^" : "[");
                    foreach (char ch in body.StartsWith("^") ? body.Substring(1) : body) sb.Append("\\[]^".IndexOf(ch) >= 0 ? "\\" + ch : ch.ToString());
                    sb.Append(']');
                    i = close;
                }
                else sb.Append(Regex.Escape(c.ToString()));
            }
            return new Regex(sb + (anchorEnd ? "$" : ""), RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
        });

        public static bool Null(object o) => o == null || o is DBNull;
        public static string Str(object o) => Null(o) ? null : o is double d ? d.ToString("R", Inv) : Convert.ToString(o, Inv);

        /// <summary>Dates are stored as text that sorts like the date: yyyy-MM-dd HH:mm:ss[.fff].</summary>
        public static string FormatDate(DateTime d) => d.ToString(d.Millisecond != 0 ? "yyyy-MM-dd HH:mm:ss.fff" : "yyyy-MM-dd HH:mm:ss", Inv);

        private static readonly string[] DateFormats =
        {
            "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss.FFFFFFFK", "yyyy-MM-dd", "yyyyMMdd", "yyyyMMdd HH:mm:ss",
            "MMM d yyyy hh:mm:ss:ffftt", // style 109
        };
        private static readonly string[] TimeFormats = { "HH:mm:ss.FFFFFFF", "HH:mm", "h:mmtt", "h:mm:sstt" };

        public static bool TryDate(object v, int style, out DateTime d)
        {
            d = new DateTime(1900, 1, 1);
            if (Null(v)) return false;
            if (v is DateTime dt) { d = dt; return true; }
            if (v is long || v is double) { d = d.AddDays(Convert.ToDouble(v)); return true; }
            string s = Str(v).Trim();
            if (s.Length == 0) return true;
            if (DateTime.TryParseExact(s, DateFormats, Inv, DateTimeStyles.AllowWhiteSpaces, out d)) return true;
            if (DateTime.TryParseExact(s, TimeFormats, Inv, DateTimeStyles.NoCurrentDateDefault, out d)) { d = new DateTime(1900, 1, 1) + d.TimeOfDay; return true; }
            bool dayFirst = style == 3 || style == 103 || style == 4 || style == 104 || style == 5 || style == 105;
            return DateTime.TryParse(s, dayFirst ? CultureInfo.GetCultureInfo("en-GB") : Inv, DateTimeStyles.AllowWhiteSpaces, out d);
        }

        /// <summary>
        /// smallint and tinyint map to int, real to double and time to string here, whereas
        /// SqlClient returns Int16, Byte, Single and TimeSpan for those types.
        /// </summary>
        private static readonly Dictionary<string, Type> ClrTypes = new Dictionary<string, Type>
        {
            ["int"] = typeof(int), ["integer"] = typeof(int), ["smallint"] = typeof(int), ["tinyint"] = typeof(int), ["bigint"] = typeof(long),
            ["bit"] = typeof(bool), ["datetime"] = typeof(DateTime), ["date"] = typeof(DateTime), ["smalldatetime"] = typeof(DateTime), ["datetime2"] = typeof(DateTime),
            ["decimal"] = typeof(decimal), ["numeric"] = typeof(decimal), ["money"] = typeof(decimal), ["smallmoney"] = typeof(decimal),
            ["float"] = typeof(double), ["real"] = typeof(double), ["uniqueidentifier"] = typeof(Guid), ["image"] = typeof(byte[]), ["varbinary"] = typeof(byte[]), ["binary"] = typeof(byte[]),
            ["char"] = typeof(string), ["varchar"] = typeof(string), ["nchar"] = typeof(string), ["nvarchar"] = typeof(string), ["text"] = typeof(string),
            ["ntext"] = typeof(string), ["sysname"] = typeof(string), ["xml"] = typeof(string), ["time"] = typeof(string),
        };

        /// <summary>The .NET type SQL Server returns for a declared type (null: undeclared or unknown).</summary>
        public static Type ClrType(string decl) => ClrTypes.TryGetValue(BaseType(decl), out var t) ? t : null;
        public static bool IsTextType(string decl) => ClrType(decl) == typeof(string) && BaseType(decl) != "time" || BaseType(decl) == "uniqueidentifier";

        public static string BaseType(string decl)
        {
            int p = (decl ?? "").IndexOf('(');
            return (p >= 0 ? decl.Substring(0, p) : decl ?? "").Trim().ToLowerInvariant();
        }

        /// <summary>A value read from SQLite as <paramref name="target"/>; throws when it cannot be.</summary>
        public static object To(object v, Type target)
        {
            if (Null(v)) return DBNull.Value;
            if (target == null || target.IsInstanceOfType(v)) return v;
            if (target == typeof(string)) return v is DateTime dt ? FormatDate(dt) : Str(v);
            if (target == typeof(DateTime)) return TryDate(v, 0, out DateTime d) ? d : throw new FormatException("Conversion failed when converting date and/or time from character string.");
            if (target == typeof(Guid)) return v is byte[] b ? new Guid(b) : Guid.Parse(Str(v));
            if (v is string s)
            {
                s = s.Trim();
                if (s.Length == 0) v = 0L; // SQL Server reads '' as 0 in numeric columns
                else if (target == typeof(bool)) return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) || (s == "0" || s.Equals("false", StringComparison.OrdinalIgnoreCase) ? false : throw new FormatException("Conversion failed for bit value '" + s + "'."));
            }
            if ((target == typeof(int) || target == typeof(long)) && v is double dd) v = Math.Truncate(dd);
            return Convert.ChangeType(v, target, Inv);
        }

        /// <summary>A .NET value as SQLite stores it (dates as sortable text, GUIDs as text, bools as 0/1).</summary>
        public static object ToSqlite(object v) => v switch
        {
            null => DBNull.Value,
            DateTime d => FormatDate(d),
            DateTimeOffset o => FormatDate(o.DateTime),
            TimeSpan ts => ts.ToString(ts.Milliseconds != 0 ? @"hh\:mm\:ss\.fff" : @"hh\:mm\:ss", Inv),
            Guid g => g.ToString().ToUpperInvariant(),
            bool b => b ? 1L : 0L,
            Enum e => Convert.ToInt64(e, Inv),
            decimal or float => Convert.ToDouble(v, Inv),
            char c => c.ToString(),
            sbyte or byte or short or ushort or int or uint or ulong => Convert.ToInt64(v, Inv),
            _ => v,
        };

        /// <summary>CAST/CONVERT to dates, time, bit and sized text (numbers and plain text use SQLite's CAST).</summary>
        public static object ConvertTo(string type, object v, int style)
        {
            if (Null(v)) return DBNull.Value;
            string bt = BaseType(type);
            int len = int.TryParse(type.Substring(bt.Length).Trim('(', ')', ' '), NumberStyles.Integer, Inv, out int n) ? n : style > 0 ? 30 : -1;
            // Any string other than 0 or false becomes 1, where SQL Server raises a conversion
            // error for text that is neither a number nor true or false.
            if (bt == "bit") return v is string s1 ? (s1.Trim() == "0" || s1.Trim().Equals("false", StringComparison.OrdinalIgnoreCase) ? 0L : 1L) : Convert.ToDouble(v, Inv) != 0 ? 1L : 0L;
            // A value that cannot be read as a date gives NULL, as TRY_CONVERT would, where CAST
            // and CONVERT in SQL Server raise an error; time also loses its fractional seconds
            // here.
            if (ClrType(bt) == typeof(DateTime) || bt == "time")
                return !TryDate(v, style, out DateTime d) ? DBNull.Value : bt == "date" ? d.ToString("yyyy-MM-dd", Inv) : bt == "time" ? d.ToString("HH:mm:ss", Inv) : (object)FormatDate(d);
            if (ClrType(bt) != typeof(string)) return v;
            string s = Str(v);
            return len > 0 && s.Length > len ? s.Substring(0, len) : s;
        }
    }

    /// <summary>
    /// This function always matches case-insensitively, while in SQL Server LIKE follows the
    /// collation, so a case-sensitive collation makes it case-sensitive.
    /// </summary>
    [SqliteFunction(Name = "like", Arguments = -1, FuncType = FunctionType.Scalar)]
    public sealed class LikeFunction : SqliteFunction
    {
        public override object Invoke(object[] a) => TSql.Null(a[0]) || TSql.Null(a[1]) ? DBNull.Value
            : (object)(TSql.Pattern(TSql.Str(a[0]), a.Length > 2 ? TSql.Str(a[2]) : null, false).IsMatch(TSql.Str(a[1])) ? 1L : 0L);
    }

    [SqliteFunction(Name = "len", Arguments = 1, FuncType = FunctionType.Scalar)]
    public sealed class LenFunction : SqliteFunction { public override object Invoke(object[] a) => TSql.Null(a[0]) ? DBNull.Value : (object)(long)TSql.Str(a[0]).TrimEnd(' ').Length; }

    [SqliteFunction(Name = "patindex", Arguments = 2, FuncType = FunctionType.Scalar)]
    public sealed class PatIndexFunction : SqliteFunction
    {
        public override object Invoke(object[] a) => TSql.Null(a[0]) || TSql.Null(a[1]) ? DBNull.Value
            : (object)(long)(TSql.Pattern(TSql.Str(a[0]), null, true).Match(TSql.Str(a[1])) is var m && m.Success ? m.Index + 1 : 0);
    }

    /// <summary>REPLACE compares case-insensitively, as under SQL Server's default collation.</summary>
    [SqliteFunction(Name = "replace", Arguments = 3, FuncType = FunctionType.Scalar)]
    public sealed class ReplaceFunction : SqliteFunction
    {
        public override object Invoke(object[] a) => TSql.Null(a[0]) || TSql.Null(a[1]) || TSql.Null(a[2]) ? DBNull.Value
            : TSql.Str(a[1]).Length == 0 ? TSql.Str(a[0]) : (object)Regex.Replace(TSql.Str(a[0]), Regex.Escape(TSql.Str(a[1])), TSql.Str(a[2]).Replace("$", "$$"), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// The new GUID comes back as upper-case text, not as the uniqueidentifier value NEWID gives in
    /// SQL Server.
    /// </summary>
    [SqliteFunction(Name = "newid", Arguments = 0, FuncType = FunctionType.Scalar)]
    public sealed class NewIdFunction : SqliteFunction { public override object Invoke(object[] a) => Guid.NewGuid().ToString().ToUpperInvariant(); }

    /// <summary>__convert('type', value, style): CAST/CONVERT to date, time, bit and sized text types.</summary>
    [SqliteFunction(Name = "__convert", Arguments = 3, FuncType = FunctionType.Scalar)]
    public sealed class ConvertFunction : SqliteFunction { public override object Invoke(object[] a) => TSql.ConvertTo(TSql.Str(a[0]), a[1], TSql.Null(a[2]) ? -1 : Convert.ToInt32(a[2], TSql.Inv)); }

    /// <summary>__objname('[dbo].[name]') = 'name': the object part of an OBJECT_ID argument.</summary>
    [SqliteFunction(Name = "__objname", Arguments = 1, FuncType = FunctionType.Scalar)]
    public sealed class ObjNameFunction : SqliteFunction { public override object Invoke(object[] a) => TSql.Null(a[0]) ? DBNull.Value : (object)(Lexer.Lex(TSql.Str(a[0])) is var t && t.Count > 0 ? t[t.Count - 1].Text : ""); }
}
