// SQL Server stand-in (a replacement for the real server that runs T-SQL on SQLite): DDL (CREATE /
// ALTER / DROP of tables, indexes and views), the catalogue views sys.objects,
// sys.columns, ... (temp tables filled from SQLite's schema), and the logins kept in master.db.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    internal sealed class ColDef { public string Name, Type, Default, Collation; public bool NotNull, Identity; public long Seed = 1; }

    internal sealed class TableDef
    {
        public string Name, PkName;
        public List<ColDef> Cols = new List<ColDef>();
        public List<string> PkCols = new List<string>(), IndexSql = new List<string>();
        public ColDef Col(string name) => Cols.FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                                          ?? throw new SqlServerStandInException("Invalid column name '" + name + "'.", 207, null);
    }

    /// <summary>
    /// Tables keep SQL Server's declared types (nvarchar(MAX) as nvarchar(-1)); an int IDENTITY column becomes
    /// INTEGER PRIMARY KEY AUTOINCREMENT. Each database's table __standin_collations keeps the declared collation
    /// of text columns (row ('', '') is the database default); SQL Server's index names live as "table.index".
    /// </summary>
    internal static class Schema
    {
        public const string DefaultCollation = "SQL_Latin1_General_CP1_CI_AS";
        public static string Q(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";
        /// <summary>
        /// Any collation naming _CS or _BIN maps to BINARY and every other one to NOCASE, so accent
        /// sensitivity and other collation options have no effect here; SQLite's NOCASE folds ASCII
        /// letters only, while SQL Server's case-insensitive collations also fold letters outside
        /// ASCII.
        /// </summary>
        public static string SqliteCollation(string tsql) => Regex.IsMatch(tsql, "_CS|_BIN", RegexOptions.IgnoreCase) ? "BINARY" : "NOCASE";
        private static bool HasCollation(string decl) => TSql.IsTextType(decl) && TSql.BaseType(decl) != "uniqueidentifier";
        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>A type as written ([varchar](255), nvarchar(MAX), decimal(18, 2)) as "varchar(255)", "nvarchar(-1)", ...</summary>
        public static string TypeText(List<Tok> t, ref int i)
        {
            string type = t[i++].Text.ToLowerInvariant();
            if (i >= t.Count || !t[i].IsOp("(")) return type;
            int m = Lexer.Match(t, i);
            type += "(" + string.Join(",", t.Skip(i + 1).Take(m - i - 1).Where(x => !x.IsOp(",")).Select(x => x.Is("MAX") ? "-1" : x.Text)) + ")";
            i = m + 1;
            return type;
        }

        private static readonly (string Name, int Id, int Len, int Prec)[] Types =
        {
            ("image", 34, 16, 0), ("text", 35, 16, 0), ("uniqueidentifier", 36, 16, 0), ("date", 40, 3, 10), ("time", 41, 5, 16), ("datetime2", 42, 8, 27),
            ("tinyint", 48, 1, 3), ("smallint", 52, 2, 5), ("int", 56, 4, 10), ("smalldatetime", 58, 4, 16), ("real", 59, 4, 24), ("money", 60, 8, 19),
            ("datetime", 61, 8, 23), ("float", 62, 8, 53), ("sql_variant", 98, 8016, 0), ("ntext", 99, 16, 0), ("bit", 104, 1, 1), ("decimal", 106, 17, 38),
            ("numeric", 108, 17, 38), ("smallmoney", 122, 4, 10), ("bigint", 127, 8, 19), ("varbinary", 165, 8000, 0), ("varchar", 167, 8000, 0),
            ("binary", 173, 8000, 0), ("char", 175, 8000, 0), ("nvarchar", 231, 8000, 0), ("nchar", 239, 8000, 0), ("xml", 241, -1, 0),
        };

        /// <summary>sys.columns' view of a declared type: name, system_type_id, max_length in bytes, precision, scale.</summary>
        private static (string Name, int Id, int Len, int Prec, int Scale) ColumnType(string decl)
        {
            string bt = TSql.BaseType(decl) == "integer" ? "int" : TSql.BaseType(decl);
            var ty = Types.FirstOrDefault(x => x.Name == bt);
            // A type not in the table is reported in sys.columns as sql_variant, where SQL Server
            // would report the declared type.
            if (ty.Name == null) ty = Types.First(x => x.Name == "sql_variant");
            var args = Regex.Matches(decl, @"-?\d+").Cast<Match>().Select(m => int.Parse(m.Value)).ToArray();
            int a0 = args.Length > 0 ? args[0] : -2, prec = bt == "decimal" || bt == "numeric" ? (a0 > 0 ? a0 : 18) : ty.Prec;
            int len = bt switch
            {
                "varchar" or "char" or "binary" or "varbinary" => a0 == -2 ? 1 : a0,
                "nvarchar" or "nchar" => a0 == -2 ? 2 : a0 < 0 ? -1 : a0 * 2,
                "decimal" or "numeric" => prec <= 9 ? 5 : prec <= 19 ? 9 : prec <= 28 ? 13 : 17,
                _ => ty.Len,
            };
            return (ty.Name, ty.Id, len, prec, bt == "money" || bt == "smallmoney" ? 4 : args.Length > 1 ? args[1] : 0);
        }

        private static void SetCollation(SqliteConnection c, string table, string col, string collation) =>
            Db.Exec(c, "INSERT OR REPLACE INTO __standin_collations VALUES (@t, @c, @v)", "@t", table, "@c", col, "@v", collation);

        // ---- DDL ----

        /// <summary>Runs the CREATE/ALTER/DROP statements the stand-in handles; false for others.</summary>
        public static bool Ddl(Batch b, List<Tok> t)
        {
            var c = b.Conn;
            int i = 1;
            bool unique = false;
            while (t[i].Is("UNIQUE") || t[i].Is("CLUSTERED") || t[i].Is("NONCLUSTERED")) unique |= t[i++].Is("UNIQUE");
            string what = t[0].Upper + " " + t[i++].Upper;
            bool ifExists = t[i].Is("IF") && t[i + 1].Is("EXISTS");
            if (ifExists) i += 2;
            c.CatalogVersion = -1;
            switch (what)
            {
                case "CREATE TABLE": CreateTable(b, t, i); return true;
                case "ALTER TABLE": AlterTable(b, t, i); return true;
                case "CREATE INDEX":
                    string index = t[i].Text, table = ObjectName(b, t, ref i, 2);
                    int m = Lexer.Match(t, i);
                    var cols = Lexer.SplitCommas(t, i + 1, m).Select(x => Q(x[0].Text) + (x.Count > 1 && x[1].Is("DESC") ? " DESC" : ""));
                    Db.Exec(c.Inner, "CREATE " + (unique ? "UNIQUE " : "") + "INDEX " + Q(table + "." + index) + " ON " + Q(table) + " (" + string.Join(", ", cols) + ")");
                    return true;
                case "CREATE VIEW":
                    string view = ObjectName(b, t, ref i);
                    while (!t[i].Is("AS")) i = t[i].IsOp("(") ? Lexer.Match(t, i) + 1 : i + 1;
                    Db.Exec(c.Inner, "CREATE VIEW " + Q(view) + " AS " + Lexer.Render(new Translator(b).Statement(t.GetRange(i + 1, t.Count - i - 1))));
                    return true;
                case "DROP TABLE": case "DROP VIEW":
                    foreach (var part in Lexer.SplitCommas(t, i, t.Count))
                    {
                        int p = 0;
                        string name = ObjectName(b, part, ref p);
                        Db.Exec(c.Inner, t[0].Text + " " + t[1].Text + (ifExists ? " IF EXISTS " : " ") + Q(name));
                        Db.Exec(c.Inner, "DELETE FROM __standin_collations WHERE tbl = @t", "@t", name);
                    }
                    return true;
                case "DROP INDEX": // DROP INDEX [t].[i], [dbo].[t].[i], i ON t
                    foreach (var part in Lexer.SplitCommas(t, i, t.Count))
                    {
                        var names = part.Where(x => x.IsName && !x.Is("ON") && !x.NameIs("dbo")).Select(x => x.Text).ToList();
                        if (part.Any(x => x.Is("ON"))) names.Reverse();
                        string name = names.Count > 1 ? names[names.Count - 2] + "." + names[names.Count - 1]
                            : Db.Rows(c.Inner, "SELECT name FROM sqlite_master WHERE type = 'index'").Select(r => (string)r[0]).FirstOrDefault(n => n.EndsWith("." + names[0], StringComparison.OrdinalIgnoreCase)) ?? names[0];
                        Db.Exec(c.Inner, "DROP INDEX " + (ifExists ? "IF EXISTS " : "") + Q(name));
                    }
                    return true;
                default: return false;
            }
        }

        /// <summary>[db].[dbo].[name], dbo.name or name at t[i] (DDL runs in the current database only); skip: parts to step over.</summary>
        private static string ObjectName(Batch b, List<Tok> t, ref int i, int skip = 0)
        {
            i += skip;
            var parts = new List<string> { t[i++].Text };
            for (; i + 1 < t.Count && t[i].IsOp("."); i += 2) parts.Add(t[i + 1].IsOp(".") ? "" : t[i + 1].Text);
            if (parts.Count >= 3 && !Same(parts[0], b.Conn.Database))
                throw new SqlServerStandInException("The stand-in runs DDL in the current database only; USE [" + parts[0] + "] first.", 50000, null);
            return parts[parts.Count - 1];
        }

        private static List<string> ColumnList(List<Tok> t, int i)
        {
            while (!t[i].IsOp("(")) i++;
            return Lexer.SplitCommas(t, i + 1, Lexer.Match(t, i)).Select(x => x[0].Text).ToList();
        }

        /// <summary>name type [IDENTITY(s,i)] [COLLATE x] [NULL | NOT NULL] [[CONSTRAINT n] DEFAULT v | PRIMARY KEY | UNIQUE] ...</summary>
        private static ColDef ParseColumn(Batch b, List<Tok> t, out string pkName, out bool pk, out string uniqueName)
        {
            var c = new ColDef { Name = t[0].Text };
            int i = 1;
            c.Type = TypeText(t, ref i);
            string constraint = pkName = uniqueName = null;
            pk = false;
            while (i < t.Count)
            {
                var k = t[i++];
                if (k.Is("NOT") && i < t.Count && t[i].Is("NULL")) { c.NotNull = true; i++; }
                else if (k.Is("NULL")) c.NotNull = false;
                else if (k.Is("CONSTRAINT")) constraint = t[i++].Text;
                else if (k.Is("COLLATE")) c.Collation = t[i++].Text;
                else if (k.Is("PRIMARY")) { pk = true; pkName = constraint; }
                else if (k.Is("UNIQUE")) uniqueName = constraint ?? "";
                else if (k.Is("IDENTITY"))
                {
                    c.Identity = true;
                    // Only the seed is read from IDENTITY(seed, increment); the increment is
                    // ignored, so new values always step by SQLite's 1, unlike SQL Server, which
                    // honours the increment.
                    if (i < t.Count && t[i].IsOp("(")) { long.TryParse(t[i + 1].Text, out c.Seed); i = Lexer.Match(t, i) + 1; }
                }
                else if (k.Is("DEFAULT"))
                {
                    int s = i;
                    if (t[i].IsOp("-")) i++;
                    if (t[i].IsOp("(") || (++i < t.Count && t[i].IsOp("("))) i = Lexer.Match(t, i) + 1;
                    c.Default = "(" + Lexer.Render(new Translator(b).Expr(t, s, i)) + ")";
                }
                else if (k.IsOp("(")) i = Lexer.Match(t, i - 1) + 1; // CHECK (..), REFERENCES t (..)
            }
            if (HasCollation(c.Type) && c.Collation == null) c.Collation = DefaultCollation;
            return c;
        }

        private static string ColumnSql(ColDef c, TableDef d) => c.Identity
            ? Q(c.Name) + " INTEGER" + (d.PkName != null ? " CONSTRAINT " + Q(d.PkName) : "") + " PRIMARY KEY AUTOINCREMENT NOT NULL"
            : Q(c.Name) + " " + c.Type + (TSql.IsTextType(c.Type) ? " COLLATE " + SqliteCollation(c.Collation ?? DefaultCollation) : "")
              + (c.NotNull ? " NOT NULL" : "") + (c.Default != null ? " DEFAULT " + c.Default : "");

        private static string TableSql(TableDef d, string name) => "CREATE TABLE " + Q(name) + " (" + string.Join(", ", d.Cols.Select(c => ColumnSql(c, d))
            .Concat(d.PkCols.Count > 0 && !d.Cols.Any(c => c.Identity) ? new[] { "CONSTRAINT " + Q(d.PkName) + " PRIMARY KEY (" + string.Join(", ", d.PkCols.Select(Q)) + ")" } : new string[0])) + ")";

        private static void CreateTable(Batch b, List<Tok> t, int i)
        {
            var d = new TableDef { Name = ObjectName(b, t, ref i) };
            var uniques = new List<(string Name, List<string> Cols)>();
            foreach (var item in Lexer.SplitCommas(t, i + 1, Lexer.Match(t, i)))
            {
                int j = item[0].Is("CONSTRAINT") ? 2 : 0;
                string name = j == 2 ? item[1].Text : null;
                if (item[j].Is("PRIMARY")) { d.PkName = name; d.PkCols = ColumnList(item, j); }
                else if (item[j].Is("UNIQUE")) uniques.Add((name, ColumnList(item, j)));
                else if (!item[j].Is("FOREIGN") && !item[j].Is("CHECK"))
                {
                    var c = ParseColumn(b, item, out string pkName, out bool pk, out string uniqueName);
                    d.Cols.Add(c);
                    if (pk) { d.PkName = pkName ?? d.PkName; d.PkCols = new List<string> { c.Name }; }
                    if (uniqueName != null) uniques.Add((uniqueName.Length > 0 ? uniqueName : null, new List<string> { c.Name }));
                }
            }
            var identity = d.Cols.FirstOrDefault(c => c.Identity);
            if (identity != null && d.PkCols.Count > 0 && !(d.PkCols.Count == 1 && Same(d.PkCols[0], identity.Name)))
                uniques.Add((d.PkName, d.PkCols)); // SQLite's AUTOINCREMENT makes the identity column the key
            if (d.PkCols.Count > 0 || identity != null) d.PkName = d.PkName ?? "PK_" + d.Name;
            Db.Exec(b.Conn.Inner, TableSql(d, d.Name));
            foreach (var u in uniques)
                Db.Exec(b.Conn.Inner, "CREATE UNIQUE INDEX " + Q(d.Name + "." + (u.Name ?? "UQ_" + d.Name + "_" + string.Join("_", u.Cols))) + " ON " + Q(d.Name) + " (" + string.Join(", ", u.Cols.Select(Q)) + ")");
            SaveCollations(b.Conn, d);
            if (identity != null && identity.Seed != 1) Db.Exec(b.Conn.Inner, "INSERT INTO sqlite_sequence(name, seq) VALUES (@t, @s)", "@t", d.Name, "@s", identity.Seed - 1);
        }

        private static void SaveCollations(SqlServerStandInConnection c, TableDef d)
        {
            Db.Exec(c.Inner, "DELETE FROM __standin_collations WHERE tbl = @t", "@t", d.Name);
            foreach (var col in d.Cols.Where(x => HasCollation(x.Type))) SetCollation(c.Inner, d.Name, col.Name, col.Collation ?? DefaultCollation);
        }

        /// <summary>The table as it stands: columns, key, identity, collations and index statements.</summary>
        private static TableDef LoadTable(SqlServerStandInConnection c, string table)
        {
            var row = Db.Rows(c.Inner, "SELECT name, sql FROM sqlite_master WHERE type = 'table' AND name = @n COLLATE NOCASE", "@n", table).FirstOrDefault()
                      ?? throw new SqlServerStandInException("Cannot find the object \"" + table + "\" because it does not exist or you do not have permissions.", 4902, null);
            var d = new TableDef { Name = (string)row[0] };
            string sql = (string)row[1];
            var pk = Regex.Match(sql, "CONSTRAINT\\s+\"((?:[^\"]|\"\")+)\"\\s+PRIMARY\\s+KEY", RegexOptions.IgnoreCase);
            var colls = Db.Rows(c.Inner, "SELECT col, collation FROM __standin_collations WHERE tbl = @t", "@t", d.Name).ToDictionary(r => (string)r[0], r => (string)r[1], StringComparer.OrdinalIgnoreCase);
            var info = Db.Rows(c.Inner, "PRAGMA table_info(" + Q(d.Name) + ")");
            foreach (var r in info)
            {
                var col = new ColDef { Name = (string)r[1], Type = r[2] as string ?? "", NotNull = Convert.ToInt64(r[3]) != 0, Default = r[4] as string };
                col.Collation = colls.TryGetValue(col.Name, out string cl) ? cl : HasCollation(col.Type) ? DefaultCollation : null;
                col.Identity = col.Type == "INTEGER" && Convert.ToInt64(r[5]) == 1 && sql.IndexOf("AUTOINCREMENT", StringComparison.OrdinalIgnoreCase) >= 0;
                d.Cols.Add(col);
            }
            d.PkCols = info.Where(r => Convert.ToInt64(r[5]) > 0).OrderBy(r => Convert.ToInt64(r[5])).Select(r => (string)r[1]).ToList();
            d.PkName = pk.Success ? pk.Groups[1].Value.Replace("\"\"", "\"") : d.PkCols.Count > 0 ? "PK_" + d.Name : null;
            d.IndexSql = Db.Rows(c.Inner, "SELECT sql FROM sqlite_master WHERE type = 'index' AND tbl_name = @n AND sql IS NOT NULL", "@n", d.Name).Select(r => (string)r[0]).ToList();
            return d;
        }

        /// <summary>Re-creates a table from its new definition, keeping its rows and indexes.</summary>
        private static void Rebuild(Batch b, TableDef d)
        {
            var c = b.Conn.Inner;
            var old = LoadTable(b.Conn, d.Name);
            var cols = string.Join(", ", d.Cols.Where(x => old.Cols.Any(o => Same(o.Name, x.Name))).Select(x => Q(x.Name)));
            Db.Exec(c, "PRAGMA legacy_alter_table=ON"); // views naming the table are left alone
            try
            {
                Db.Atomic(c, () =>
                {
                    Db.Exec(c, TableSql(d, "__standin_new"));
                    Db.Exec(c, "INSERT INTO \"__standin_new\" (" + cols + ") SELECT " + cols + " FROM " + Q(d.Name));
                    Db.Exec(c, "DROP TABLE " + Q(d.Name));
                    Db.Exec(c, "ALTER TABLE \"__standin_new\" RENAME TO " + Q(d.Name));
                    foreach (var sql in d.IndexSql) Db.Exec(c, sql);
                    SaveCollations(b.Conn, d);
                });
            }
            finally { Db.Exec(c, "PRAGMA legacy_alter_table=OFF"); }
        }

        /// <summary>ADD columns / CONSTRAINT .. PRIMARY KEY | UNIQUE, DROP CONSTRAINT | COLUMN, ALTER COLUMN (the key and column changes rebuild the table).</summary>
        private static void AlterTable(Batch b, List<Tok> t, int i)
        {
            var c = b.Conn;
            var d = LoadTable(c, ObjectName(b, t, ref i));
            if (t[i].Is("WITH")) i += 2; // WITH [NO]CHECK
            string verb = t[i++].Upper;
            // WITH CHECK or NOCHECK CONSTRAINT does nothing here, since no constraints are
            // enforced to switch on or off.
            if (verb == "NOCHECK" || verb == "CHECK") return;
            if (verb == "ALTER" && t[i].Is("COLUMN"))
            {
                var nc = ParseColumn(b, t.GetRange(i + 1, t.Count - i - 1), out _, out _, out _);
                var col = d.Col(nc.Name);
                if (!col.Identity) col.Type = nc.Type;
                col.Collation = nc.Collation;
                // An identity column keeps its type and is always NOT NULL, whatever ALTER COLUMN
                // asks for.
                col.NotNull = nc.NotNull || col.Identity;
                Rebuild(b, d);
            }
            else if (verb == "DROP")
            {
                bool column = t[i].Is("COLUMN");
                if (column || t[i].Is("CONSTRAINT")) i++;
                if (t[i].Is("IF") && t[i + 1].Is("EXISTS")) i += 2;
                foreach (var name in Lexer.SplitCommas(t, i, t.Count).Select(x => x[x.Count - 1].Text))
                {
                    if (column)
                    {
                        Db.Exec(c.Inner, "ALTER TABLE " + Q(d.Name) + " DROP COLUMN " + Q(name));
                        Db.Exec(c.Inner, "DELETE FROM __standin_collations WHERE tbl = @t AND col = @c", "@t", d.Name, "@c", name);
                    }
                    else if (Same(name, d.PkName) && !d.Cols.Any(x => x.Identity)) // an identity column stays SQLite's key
                    {
                        d.PkCols.Clear();
                        Rebuild(b, d);
                    }
                    else if (Db.Scalar(c.Inner, "SELECT 1 FROM sqlite_master WHERE type = 'index' AND name = @n COLLATE NOCASE", "@n", d.Name + "." + name) != null)
                        Db.Exec(c.Inner, "DROP INDEX " + Q(d.Name + "." + name));
                }
            }
            else if (verb == "ADD")
                foreach (var item in Lexer.SplitCommas(t, i, t.Count))
                {
                    int j = item[0].Is("CONSTRAINT") ? 2 : 0;
                    string name = j == 2 ? item[1].Text : null;
                    var identity = d.Cols.FirstOrDefault(x => x.Identity);
                    if (item[j].Is("UNIQUE"))
                        Db.Exec(c.Inner, "CREATE UNIQUE INDEX " + Q(d.Name + "." + (name ?? "UQ_" + d.Name)) + " ON " + Q(d.Name) + " (" + string.Join(", ", ColumnList(item, j).Select(Q)) + ")");
                    else if (item[j].Is("PRIMARY"))
                    {
                        d.PkName = name ?? "PK_" + d.Name;
                        d.PkCols = ColumnList(item, j);
                        if (identity == null || d.PkCols.Count != 1 || !Same(d.PkCols[0], identity.Name)) Rebuild(b, d);
                    }
                    else if (!item[j].Is("FOREIGN") && !item[j].Is("CHECK") && !item[j].Is("DEFAULT"))
                    {
                        var col = ParseColumn(b, item, out _, out bool pk, out _);
                        if (col.Identity || pk || (col.NotNull && col.Default == null))
                        {
                            d.Cols.Add(col);
                            if (pk || col.Identity) d.PkCols = new List<string> { col.Name };
                            Rebuild(b, d);
                            continue;
                        }
                        Db.Exec(c.Inner, "ALTER TABLE " + Q(d.Name) + " ADD COLUMN " + ColumnSql(col, d));
                        d.Cols.Add(col);
                        if (HasCollation(col.Type)) SetCollation(c.Inner, d.Name, col.Name, col.Collation);
                    }
                }
            else throw new SqlServerStandInException("The stand-in does not support ALTER TABLE .. " + verb + ".", 50000, null);
        }

        // ---- catalogue views (temp tables sys_objects, ... of each connection) ----

        private static readonly string[] CatalogDdl =
        {
            "CREATE TEMP TABLE sys_objects(object_id int, name nvarchar(128) COLLATE NOCASE, schema_id int, parent_object_id int, type char(2) COLLATE NOCASE, type_desc nvarchar(60) COLLATE NOCASE, create_date datetime, modify_date datetime)",
            "CREATE TEMP VIEW sys_views AS SELECT * FROM sys_objects WHERE type = 'V'",
            "CREATE TEMP TABLE sys_columns(object_id int, name nvarchar(128) COLLATE NOCASE, column_id int, system_type_id tinyint, user_type_id int, max_length smallint, precision tinyint, scale tinyint, collation_name nvarchar(128) COLLATE NOCASE, is_nullable bit, is_identity bit)",
            "CREATE TEMP TABLE sys_types(name nvarchar(128) COLLATE NOCASE, system_type_id tinyint, user_type_id int, schema_id int, max_length smallint, precision tinyint, scale tinyint, collation_name nvarchar(128) COLLATE NOCASE, is_nullable bit, is_user_defined bit)",
            "CREATE TEMP TABLE sys_indexes(object_id int, name nvarchar(128) COLLATE NOCASE, index_id int, type tinyint, type_desc nvarchar(60) COLLATE NOCASE, is_unique bit, is_primary_key bit)",
            "CREATE TEMP TABLE sys_index_columns(object_id int, index_id int, index_column_id int, column_id int, key_ordinal tinyint, is_descending_key bit, is_included_column bit)",
        };

        /// <summary>A stable object_id per name.</summary>
        public static int ObjectId(string name) => (int)(name.ToLowerInvariant().Aggregate(2166136261u, (h, ch) => (h ^ ch) * 16777619) % 2000000000) + 1000;

        /// <summary>Fills the temp tables behind the sys.* views named (objects, columns, ...) from the current database.</summary>
        public static void RefreshCatalog(SqlServerStandInConnection c, ICollection<string> views)
        {
            var s = c.Inner;
            if (Db.Scalar(s, "SELECT 1 FROM sqlite_temp_master WHERE name = 'sys_objects'") == null)
            {
                // These temp tables carry only a subset of the columns of SQL Server's
                // sys.objects, sys.columns, sys.types, sys.indexes and sys.index_columns views.
                foreach (var sql in CatalogDdl) Db.Exec(s, sql);
                foreach (var ty in Types) Insert(s, "sys_types", ty.Name, ty.Id, ty.Id, 4, ty.Len, ty.Prec, 0, HasCollation(ty.Name) ? DefaultCollation : null, 1, 0);
                c.CatalogVersion = -1;
            }
            long version = Convert.ToInt64(Db.Scalar(s, "PRAGMA main.schema_version")), before = c.CatalogVersion;
            c.CatalogVersion = -1;
            Db.Atomic(s, () =>
            {
                if (version != before && views.Any(v => v != "types"))
                {
                    foreach (var table in new[] { "sys_objects", "sys_columns", "sys_indexes", "sys_index_columns" }) Db.Exec(s, "DELETE FROM " + table);
                    foreach (var r in Db.Rows(s, "SELECT name, type FROM main.sqlite_master WHERE type IN ('table', 'view') ORDER BY rowid"))
                        if (!((string)r[0]).StartsWith("sqlite_", StringComparison.OrdinalIgnoreCase) && !((string)r[0]).StartsWith("__standin", StringComparison.OrdinalIgnoreCase))
                            AddObject(c, (string)r[0], (string)r[1] == "table");
                    before = version;
                }
            });
            c.CatalogVersion = before;
        }

        private static void AddObject(SqlServerStandInConnection c, string name, bool isTable)
        {
            var s = c.Inner;
            int id = ObjectId(name);
            // create_date and modify_date are one fixed value for every object, unlike SQL Server,
            // which records when each object was created and last changed.
            const string date = "2000-01-01 00:00:00";
            Insert(s, "sys_objects", id, name, 1, 0, isTable ? "U" : "V", isTable ? "USER_TABLE" : "VIEW", date, date);
            TableDef d = isTable ? LoadTable(c, name) : null;
            List<object[]> info;
            try { info = Db.Rows(s, "PRAGMA main.table_info(" + Q(name) + ")"); }
            catch (SqlServerStandInException) { return; } // a view whose tables are gone
            foreach (var r in info)
            {
                var col = d?.Col((string)r[1]);
                bool identity = col?.Identity ?? false;
                string decl = identity ? "int" : r[2] as string ?? "";
                var ty = ColumnType(decl);
                Insert(s, "sys_columns", id, r[1], Convert.ToInt32(r[0]) + 1, ty.Id, ty.Id, ty.Len, ty.Prec, ty.Scale,
                    HasCollation(decl) ? col?.Collation ?? DefaultCollation : null, Convert.ToInt64(r[3]) == 0 && !identity, identity);
            }
            if (d == null) return;
            if (d.PkCols.Count > 0)
            {
                Insert(s, "sys_objects", ObjectId(d.PkName), d.PkName, 1, id, "PK", "PRIMARY_KEY_CONSTRAINT", date, date);
                Insert(s, "sys_indexes", id, d.PkName, 1, 1, "CLUSTERED", 1, 1);
                for (int n = 0; n < d.PkCols.Count; n++) Insert(s, "sys_index_columns", id, 1, n + 1, d.Cols.IndexOf(d.Col(d.PkCols[n])) + 1, n + 1, 0, 0);
            }
            else Insert(s, "sys_indexes", id, null, 0, 0, "HEAP", 0, 0);
            int indexId = 2;
            foreach (var ix in Db.Rows(s, "PRAGMA main.index_list(" + Q(name) + ")").Where(x => (string)x[3] != "pk").OrderBy(x => (string)x[1]))
            {
                string ixName = (string)ix[1];
                Insert(s, "sys_indexes", id, ixName.StartsWith(d.Name + ".", StringComparison.OrdinalIgnoreCase) ? ixName.Substring(d.Name.Length + 1) : ixName, indexId, 2, "NONCLUSTERED", ix[2], 0);
                var keys = Db.Rows(s, "PRAGMA main.index_xinfo(" + Q(ixName) + ")").Where(x => Convert.ToInt64(x[5]) == 1).ToList();
                for (int n = 0; n < keys.Count; n++) Insert(s, "sys_index_columns", id, indexId, n + 1, Convert.ToInt32(keys[n][1]) + 1, n + 1, keys[n][3], 0);
                indexId++;
            }
        }

        private static void Insert(SqliteConnection s, string table, params object[] values) =>
            Db.Exec(s, "INSERT INTO " + table + " VALUES (" + string.Join(", ", values.Select((_, n) => "@p" + n)) + ")", values.SelectMany((v, n) => new[] { "@p" + n, v }).ToArray());

        // ---- logins (master.db, table __standin_logins) ----

        private static T WithMaster<T>(SqlServerStandInConnection c, Func<SqliteConnection, T> f)
        {
            const string logins = "CREATE TABLE IF NOT EXISTS __standin_logins(name TEXT PRIMARY KEY COLLATE NOCASE, password TEXT, sysadmin INTEGER NOT NULL DEFAULT 0)";
            if (c.Inner != null && Same(c.Database, "master")) { Db.Exec(c.Inner, logins); return f(c.Inner); }
            using (var m = Db.Open(c.DatabaseFile("master"))) { Db.Exec(m, logins); return f(m); }
        }

        public static string LoginPassword(SqlServerStandInConnection c, string login) =>
            WithMaster(c, m => Db.Scalar(m, "SELECT password FROM __standin_logins WHERE name = @n", "@n", login) as string);

        /// <summary>sp_addlogin login, password / sp_password old, new, login / sp_addsrvrolemember login, role (positional or @name = value).</summary>
        public static void Procedure(Batch b, List<Tok> t, int i)
        {
            string proc = t[i].Text.ToLowerInvariant();
            // @defdb is accepted but never used, so no default database is set for the new login,
            // unlike SQL Server.
            var names = proc == "sp_addlogin" ? new[] { "@loginame", "@passwd", "@defdb" } : proc == "sp_password" ? new[] { "@old", "@new", "@loginame" }
                : proc == "sp_addsrvrolemember" ? new[] { "@loginame", "@rolename" } : throw new SqlServerStandInException("Could not find stored procedure '" + t[i].Text + "'.", 2812, null);
            var args = new string[names.Length];
            var parts = Lexer.SplitCommas(t, i + 1, t.Count);
            for (int n = 0; n < parts.Count; n++)
            {
                var p = parts[n];
                var v = p[p.Count - 1];
                int slot = p.Count > 2 && p[0].Kind == TK.Var && p[1].IsOp("=") ? Array.IndexOf(names, p[0].Text.ToLowerInvariant()) : n;
                if (slot >= 0 && slot < names.Length) args[slot] = v.Is("NULL") ? null : v.Kind == TK.Var ? TSql.Str(b.Lookup(v.Text)) : v.Text;
            }
            string login = proc == "sp_password" ? args[2] ?? b.Conn.Login : args[0];
            WithMaster(b.Conn, m =>
            {
                var pw = Db.Rows(m, "SELECT password FROM __standin_logins WHERE name = @n", "@n", login).FirstOrDefault();
                if (proc == "sp_addlogin")
                {
                    if (pw != null || Same(login, "sa")) throw new SqlServerStandInException("The server principal '" + login + "' already exists.", 15025, null);
                    Db.Exec(m, "INSERT INTO __standin_logins(name, password) VALUES (@n, @p)", "@n", login, "@p", args[1] ?? "");
                }
                else if (Same(login, "sa")) { }
                else if (pw == null) throw new SqlServerStandInException("Cannot alter the login '" + login + "', because it does not exist or you do not have permission.", 15151, null);
                else if (proc == "sp_password")
                {
                    if (args[0] != null && args[0] != (string)pw[0]) throw new SqlServerStandInException("Old (current) password incorrect for user. The password was not changed.", 15211, null);
                    Db.Exec(m, "UPDATE __standin_logins SET password = @p WHERE name = @n", "@n", login, "@p", args[1] ?? "");
                }
                else if (Same(args[1], "sysadmin")) Db.Exec(m, "UPDATE __standin_logins SET sysadmin = 1 WHERE name = @n", "@n", login);
                return 0;
            });
        }
    }
}
