// SQL Server stand-in (a replacement for the real server that runs T-SQL on SQLite): the batch
// interpreter. A command text is split into GO batches and statements; control flow (IF/ELSE,
// BEGIN..END, TRY/CATCH, DECLARE/SET variables, transactions, THROW) runs here, and every other
// statement is translated and run on SQLite with the variables bound as parameters.
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    internal sealed class Node
    {
        public string Kind; // "stmt", "block", "if", "try"
        public List<Tok> T;  // the statement, or the IF condition
        public List<Node> Body, Catch;
        public Node Then, Else;
    }

    internal sealed class Batch
    {
        private sealed class Variable { public string Type; public Type Clr; public object Value = DBNull.Value; }

        internal readonly SqlServerStandInConnection Conn;
        private readonly SqlServerStandInParameterCollection parameters;
        private readonly Dictionary<string, Variable> vars = new Dictionary<string, Variable>();
        internal readonly List<ResultSet> Sets = new List<ResultSet>();
        internal int Affected = -1;
        private bool xactAbort;
        private SqlServerStandInException caught;

        public Batch(SqlServerStandInConnection conn, SqlServerStandInParameterCollection parameters) { Conn = conn; this.parameters = parameters; }

        public static SqlServerStandInException Wrap(SqliteException e, string sql)
        {
            string msg = e.Message.Contains("\n") ? e.Message.Substring(e.Message.IndexOf('\n') + 1).Trim() : e.Message; // drop Mono's "SQLite error" line
            // Only these SQLite messages are mapped to SQL Server error numbers, and the message
            // text stays SQLite's; anything else gets 50000, where SQL Server would raise its own
            // number and wording.
            int number = msg.Contains("UNIQUE constraint") ? 2627 : msg.Contains("NOT NULL constraint") ? 515 : msg.StartsWith("no such table") ? 208
                : msg.StartsWith("no such column") ? 207 : msg.Contains("syntax error") ? 102 : 50000;
            return new SqlServerStandInException(msg, number, sql, e);
        }

        public Batch Run(string text)
        {
            var all = Lexer.Lex(text);
            // SQLite refuses ATTACH inside a transaction, so databases named by three-part names are attached first.
            for (int i = 0; i + 3 < all.Count && Conn.TranCount == 0; i++)
                if (all[i].IsName && !all[i].NameIs("dbo") && !all[i].NameIs("sys") && all[i + 1].IsOp(".") && (all[i + 2].IsOp(".") || (all[i + 2].NameIs("dbo") && all[i + 3].IsOp(".")))
                    && !(i > 0 && all[i - 1].IsOp(".")))
                    Conn.Attach(all[i].Text);
            // GO is split out here, whereas SQL Server itself rejects GO in command text with a
            // syntax error, since only client tools treat it as a batch separator.
            for (int start = 0, i = 0; i <= all.Count; i++)
            {
                if (i < all.Count && all[i].Kind != TK.Go) continue;
                var tokens = all.GetRange(start, i - start);
                start = i + 1;
                vars.Clear();
                // Any error ends the whole command here. In SQL Server many errors, such as
                // constraint violations, end only the failing statement, and the batch goes on
                // unless XACT_ABORT is ON.
                try { Exec(new Parser(tokens).All()); }
                catch (SqlServerStandInException)
                {
                    if (xactAbort && Conn.TranCount > 0) Conn.RollbackTran();
                    throw;
                }
            }
            return this;
        }

        private void Exec(List<Node> nodes) { foreach (var n in nodes) Exec(n); }

        private void Exec(Node n)
        {
            if (n.Kind == "block") Exec(n.Body);
            else if (n.Kind == "if") { if (Truth(n.T)) Exec(n.Then); else if (n.Else != null) Exec(n.Else); }
            else if (n.Kind == "try")
            {
                try { Exec(n.Body); }
                catch (SqlServerStandInException e)
                {
                    // With XACT_ABORT ON, SQL Server dooms an open transaction when an error
                    // reaches CATCH, so that it can only be rolled back; here the transaction
                    // stays open and can still be committed.
                    var saved = caught;
                    caught = e;
                    try { Exec(n.Catch); } finally { caught = saved; }
                }
            }
            else Statement(n.T);
        }

        private void Statement(List<Tok> t)
        {
            string w = t[0].Kind == TK.Word ? t[0].Upper : "";
            switch (w)
            {
                case "DECLARE": Declare(t); return;
                case "SET": Set(t); return;
                case "BEGIN": Conn.BeginTran(); return; // BEGIN TRAN[SACTION]
                case "COMMIT": Conn.CommitTran(); return;
                case "ROLLBACK": Conn.RollbackTran(); return;
                case "EXEC": case "EXECUTE": Schema.Procedure(this, t, 1); return;
                case "THROW":
                    if (t.Count == 1) throw caught ?? new SqlServerStandInException("THROW without parameters should be inside a CATCH block.", 10704, null);
                    var a = Lexer.SplitCommas(t, 1, t.Count);
                    // The error number is not checked here, whereas SQL Server requires at least
                    // 50000 for THROW.
                    throw new SqlServerStandInException(TSql.Str(Eval(a[1], 0, a[1].Count)), Convert.ToInt32(Eval(a[0], 0, a[0].Count)), null);
                case "CREATE": case "ALTER": case "DROP":
                    if (Schema.Ddl(this, t)) return;
                    break;
                case "SELECT":
                    if (AssignSelect(t) || VariableSelect(t)) return;
                    break;
                default:
                    if (w.StartsWith("SP_")) { Schema.Procedure(this, t, 0); return; }
                    break;
            }
            var tr = new Translator(this);
            var rs = Query(tr.Statement(t), tr.Catalog, out int changes);
            if (rs != null) Sets.Add(rs);
            else if ((w == "INSERT" || w == "UPDATE" || w == "DELETE")) Affected = Math.Max(0, Affected) + Math.Max(0, changes);
        }

        /// <summary>Runs translated tokens on SQLite, binding @variables and the command's parameters.</summary>
        private ResultSet Query(List<Tok> o, ICollection<string> catalog, out int changes)
        {
            if (catalog.Count > 0) Schema.RefreshCatalog(Conn, catalog);
            string sql = Lexer.Render(o);
            using (var cmd = Conn.Inner.CreateCommand())
            {
                cmd.CommandText = sql;
                foreach (var name in o.Where(x => x.Kind == TK.Var).Select(x => x.Sql).Distinct()) cmd.Parameters.Add(new SqliteParameter(name, TSql.ToSqlite(Lookup(name))));
                try
                {
                    using (var r = cmd.ExecuteReader())
                    {
                        var rs = r.FieldCount > 0 ? ResultSet.Read(r) : null;
                        r.Close();
                        changes = r.RecordsAffected;
                        return rs;
                    }
                }
                catch (SqliteException e) { throw Wrap(e, sql); }
            }
        }

        internal object Lookup(string name)
        {
            if (vars.TryGetValue(name.ToLowerInvariant(), out var v)) return v.Value;
            var p = parameters.Find(name);
            return p != null ? p.Value ?? DBNull.Value : throw new SqlServerStandInException("Must declare the scalar variable \"" + name + "\".", 137, null);
        }

        internal bool IsTextVariable(string name) => vars.TryGetValue(name.ToLowerInvariant(), out var v) ? v.Clr == typeof(string) : parameters.Find(name)?.Value is string;

        private object Eval(List<Tok> t, int a, int e)
        {
            var tr = new Translator(this);
            var rs = Query(new[] { Tok.W("SELECT") }.Concat(tr.Expr(t, a, e)).ToList(), tr.Catalog, out _);
            return rs.Rows.Count > 0 ? rs.Rows[0][0] : DBNull.Value;
        }

        private bool Truth(List<Tok> cond)
        {
            var t = Lexer.Lex("CASE WHEN (").Concat(cond).Concat(Lexer.Lex(") THEN 1 ELSE 0 END")).ToList();
            return Convert.ToInt64(Eval(t, 0, t.Count)) == 1;
        }

        private void Assign(string name, object value)
        {
            if (!vars.TryGetValue(name.ToLowerInvariant(), out var v)) throw new SqlServerStandInException("Must declare the scalar variable \"" + name + "\".", 137, null);
            // A value that fails to convert is stored as it is, whereas SQL Server raises a
            // conversion error.
            try { v.Value = TSql.To(value, v.Clr); } catch (Exception) { v.Value = value ?? DBNull.Value; }
        }

        /// <summary>DECLARE @a type [= expr][, ...]</summary>
        private void Declare(List<Tok> t)
        {
            foreach (var item in Lexer.SplitCommas(t, 1, t.Count))
            {
                int i = item[1].Is("AS") ? 2 : 1;
                if (item[i].Is("TABLE")) throw new SqlServerStandInException("The stand-in does not support table variables.", 50000, null);
                string type = Schema.TypeText(item, ref i);
                vars[item[0].Text.ToLowerInvariant()] = new Variable { Type = type, Clr = TSql.ClrType(type) };
                if (i < item.Count && item[i].IsOp("=")) Assign(item[0].Text, Eval(item, i + 1, item.Count));
            }
        }

        /// <summary>SET @a = expr; SET XACT_ABORT ON|OFF; other SET options do nothing.</summary>
        private void Set(List<Tok> t)
        {
            bool on = t[t.Count - 1].Is("ON");
            if (t[1].Kind == TK.Var && t.Count > 2 && t[2].IsOp("=")) Assign(t[1].Text, Eval(t, 3, t.Count));
            else if (t[1].Is("XACT_ABORT")) xactAbort = on;
        }

        /// <summary>SELECT [TOP n] @a = x, @b = y [FROM ...]: each row assigns; no row leaves the variables as they were.</summary>
        private bool AssignSelect(List<Tok> t)
        {
            int i = t[1].Is("DISTINCT") || t[1].Is("ALL") ? 2 : 1;
            if (t[i].Is("TOP")) i = t[i + 1].IsOp("(") ? Lexer.Match(t, i + 1) + 1 : i + 2;
            if (i + 1 >= t.Count || t[i].Kind != TK.Var || t[i].Text.StartsWith("@@") || !t[i + 1].IsOp("=")) return false;
            int from = i;
            while (from < t.Count && !t[from].Is("FROM")) from = t[from].IsOp("(") ? Lexer.Match(t, from) + 1 : from + 1;
            var items = Lexer.SplitCommas(t, i, from);
            var o = t.Take(i).Concat(items.SelectMany((x, n) => (n > 0 ? new[] { Tok.O(",") } : new Tok[0]).Concat(x.Skip(2)))).Concat(t.Skip(from)).ToList();
            var tr = new Translator(this);
            var rs = Query(tr.Statement(o), tr.Catalog, out _);
            foreach (var row in rs.Rows)
                for (int n = 0; n < items.Count; n++) Assign(items[n][0].Text, row[n]);
            return true;
        }

        /// <summary>SELECT @a [AS x], @b: answered from the variables, typed as declared.</summary>
        private bool VariableSelect(List<Tok> t)
        {
            var items = Lexer.SplitCommas(t, 1, t.Count);
            if (items.Any(x => x[0].Kind != TK.Var || x[0].Text.StartsWith("@@") || !(x.Count == 1 || (x.Count == 2 && x[1].IsName) || (x.Count == 3 && x[1].Is("AS"))))) return false;
            var rs = new ResultSet { Names = new string[items.Count], Types = new Type[items.Count], TypeNames = new string[items.Count] };
            var row = new object[items.Count];
            for (int n = 0; n < items.Count; n++)
            {
                row[n] = Lookup(items[n][0].Text);
                vars.TryGetValue(items[n][0].Text.ToLowerInvariant(), out var v);
                rs.Names[n] = items[n].Count > 1 ? items[n][items[n].Count - 1].Text : "";
                rs.Types[n] = v?.Clr ?? (row[n] is DBNull ? typeof(object) : row[n].GetType());
                rs.TypeNames[n] = v?.Type ?? "sql_variant";
            }
            rs.Rows.Add(row);
            Sets.Add(rs);
            return true;
        }

        /// <summary>Splits a batch into statements and the IF / BEGIN..END / TRY..CATCH around them.</summary>
        private sealed class Parser
        {
            private readonly List<Tok> t;
            private int i;

            public Parser(List<Tok> tokens) { t = tokens; }

            public List<Node> All()
            {
                var list = new List<Node>();
                while (Skip()) list.Add(!t[i].Is("END") && !t[i].Is("ELSE") ? Stmt() : throw Syntax());
                return list;
            }

            private SqlServerStandInException Syntax() => new SqlServerStandInException("Incorrect syntax near '" + (i < t.Count ? t[i].Text : "end of batch") + "'.", 102, Lexer.Render(t));
            private bool NextIs(string w) => i + 1 < t.Count && t[i + 1].Is(w);

            private bool Skip()
            {
                while (i < t.Count && t[i].IsOp(";")) i++;
                return i < t.Count;
            }

            private Node Stmt()
            {
                if (t[i].Is("BEGIN") && NextIs("TRY"))
                {
                    i += 2;
                    var body = Until("TRY");
                    if (!Skip() || !t[i].Is("BEGIN") || !NextIs("CATCH")) throw Syntax();
                    i += 2;
                    return new Node { Kind = "try", Body = body, Catch = Until("CATCH") };
                }
                if (t[i].Is("BEGIN") && !NextIs("TRAN") && !NextIs("TRANSACTION") && !NextIs("DISTRIBUTED"))
                {
                    i++;
                    return new Node { Kind = "block", Body = Until(null) };
                }
                int start = i;
                Scan();
                if (!t[start].Is("IF")) return new Node { Kind = "stmt", T = t.GetRange(start, i - start) };
                var node = new Node { Kind = "if", T = t.GetRange(start + 1, i - start - 1), Then = Skip() ? Stmt() : throw Syntax() };
                int save = i;
                if (Skip() && t[i].Is("ELSE")) { i++; node.Else = Skip() ? Stmt() : throw Syntax(); }
                else i = save;
                return node;
            }

            /// <summary>Statements up to END [word].</summary>
            private List<Node> Until(string endWord)
            {
                var list = new List<Node>();
                while (Skip() && !t[i].Is("END")) list.Add(Stmt());
                if (i++ >= t.Count || (endWord != null && (i >= t.Count || !t[i++].Is(endWord)))) throw Syntax();
                return list;
            }

            /// <summary>Moves i past the statement (or the IF condition) that starts at i: up to ';', END, ELSE or the next statement's first word.</summary>
            private void Scan()
            {
                var first = t[i];
                bool view = first.Is("CREATE") && t.Skip(i + 1).Take(3).Any(x => x.Is("VIEW"));
                bool sawSet = false, sawRows = false;
                i++;
                for (int depth = 0, cases = 0; i < t.Count; i++)
                {
                    var k = t[i];
                    depth += k.IsOp("(") ? 1 : k.IsOp(")") ? -1 : 0;
                    if (depth > 0 || view || k.IsOp(")")) continue;
                    if (k.IsOp(";")) return;
                    if (k.Kind != TK.Word) continue;
                    var prev = t[i - 1];
                    string next = i + 1 < t.Count ? t[i + 1].Upper : "";
                    if (k.Is("CASE")) cases++;
                    else if (k.Is("END") && cases > 0) cases--;
                    else if (k.Is("END") || k.Is("ELSE")) { if (cases == 0) return; }
                    else if (cases > 0 || prev.Is("UNION") || prev.Is("ALL") || prev.Is("EXCEPT") || prev.Is("INTERSECT")) { }
                    else if (k.Is("VALUES")) sawRows = true;
                    else if (k.Is("SELECT")) { if (!first.Is("INSERT") || sawRows) return; sawRows = true; }
                    else if (k.Is("SET")) { if (!first.Is("UPDATE") || sawSet) return; sawSet = true; }
                    else if (k.Is("DROP") || k.Is("ALTER")) { if (!first.Is("ALTER") || next == "TABLE" || next == "VIEW" || next == "INDEX") return; }
                    else if (k.Is("IF")) { if (!prev.Is("TABLE") && !prev.Is("VIEW") && !prev.Is("INDEX") && !prev.Is("COLUMN") && !prev.Is("CONSTRAINT")) return; }
                    else if (k.Is("INSERT") || k.Is("UPDATE") || k.Is("DELETE")) { if (!prev.Is("ON")) return; }
                    else if (StatementWords.Contains(k.Upper) || (k.Upper.StartsWith("SP_") && !prev.Is("EXEC") && !prev.Is("EXECUTE"))) return;
                }
            }

            private static readonly HashSet<string> StatementWords = new HashSet<string>
            {
                "CREATE", "DECLARE", "BEGIN", "COMMIT", "ROLLBACK", "THROW", "EXEC", "EXECUTE", "TRUNCATE", "WHILE", "RAISERROR",
            };
        }
    }
}
