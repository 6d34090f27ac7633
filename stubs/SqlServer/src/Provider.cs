// SQL Server stand-in (a replacement for the real server that runs T-SQL on SQLite): the ADO.NET
// provider. "Data Source" names a folder that plays the server; each database is the file
// <folder>/<database>.db, created on first open.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    public sealed class SqlServerStandInFactory : DbProviderFactory
    {
        public static readonly SqlServerStandInFactory Instance = new SqlServerStandInFactory();

        public override DbConnection CreateConnection() => new SqlServerStandInConnection();
        public override DbCommand CreateCommand() => new SqlServerStandInCommand();
        public override DbParameter CreateParameter() => new SqlServerStandInParameter();
        public override DbDataAdapter CreateDataAdapter() => new SqlServerStandInDataAdapter();
        /// <summary>
        /// This gives a plain DbConnectionStringBuilder, which checks no keywords, where
        /// SqlClient's factory gives a SqlConnectionStringBuilder; CreateCommandBuilder is not
        /// overridden, so it returns null.
        /// </summary>
        public override DbConnectionStringBuilder CreateConnectionStringBuilder() => new DbConnectionStringBuilder();
    }

    /// <summary>Errors of the stand-in: the SQLite (or T-SQL) message plus the translated SQL that failed.</summary>
    public sealed class SqlServerStandInException : DbException
    {
        public SqlServerStandInException(string message, int number, string sql, Exception inner = null)
            : base(sql == null ? message : message + Environment.NewLine + "Translated SQL: " + sql, inner) { Number = number; TranslatedSql = sql; }

        /// <summary>A SQL Server error number where one fits (18456 login failed, 2627 duplicate key, 50000 otherwise).</summary>
        public int Number { get; }
        public string TranslatedSql { get; }
        public override int ErrorCode => Number;
    }

    /// <summary>The stand-in's own SQL against a SQLite connection.</summary>
    internal static class Db
    {
        public static SqliteConnection Open(string file)
        {
            // Journal Mode=Default: Mono's default (Delete) would switch WAL off again on every open.
            var b = new DbConnectionStringBuilder { ["Data Source"] = file, ["Pooling"] = "False", ["BinaryGUID"] = "False", ["Journal Mode"] = "Default" };
            var c = new SqliteConnection(b.ConnectionString);
            c.Open();
            Exec(c, "PRAGMA busy_timeout=30000");
            try { Exec(c, "PRAGMA journal_mode=WAL"); } catch (DbException) { } // busy only while another connection switches it
            Exec(c, "CREATE TABLE IF NOT EXISTS __standin_collations(tbl TEXT COLLATE NOCASE, col TEXT COLLATE NOCASE, collation TEXT, PRIMARY KEY(tbl, col))");
            return c;
        }

        public static List<object[]> Rows(SqliteConnection c, string sql, params object[] args)
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = sql;
                for (int i = 0; i + 1 < args.Length; i += 2) cmd.Parameters.Add(new SqliteParameter((string)args[i], TSql.ToSqlite(args[i + 1])));
                var list = new List<object[]>();
                try
                {
                    using (var r = cmd.ExecuteReader())
                        while (r.Read()) list.Add(Enumerable.Range(0, r.FieldCount).Select(r.GetValue).ToArray());
                }
                catch (SqliteException e) { throw Batch.Wrap(e, sql); }
                return list;
            }
        }

        public static void Exec(SqliteConnection c, string sql, params object[] args) => Rows(c, sql, args);

        /// <summary>Runs <paramref name="body"/> under a savepoint: all of it or none.</summary>
        public static void Atomic(SqliteConnection c, Action body)
        {
            Exec(c, "SAVEPOINT standin");
            try { body(); }
            catch
            {
                Exec(c, "ROLLBACK TO standin");
                Exec(c, "RELEASE standin");
                throw;
            }
            Exec(c, "RELEASE standin");
        }
        public static object Scalar(SqliteConnection c, string sql, params object[] args) => Rows(c, sql, args).FirstOrDefault()?[0] is var v && !(v is DBNull) ? v : null;
    }

    public sealed class SqlServerStandInConnection : DbConnection
    {
        private string connectionString = "", database = "master";
        private ConnectionState state = ConnectionState.Closed;
        private int timeout = 15;
        internal SqliteConnection Inner;
        internal string Folder, Login = "sa";
        internal int TranCount;
        internal long CatalogVersion = -1;
        internal readonly HashSet<string> Attached = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public override string ConnectionString
        {
            get => connectionString;
            set => connectionString = state == ConnectionState.Closed ? value ?? "" : throw new InvalidOperationException("The ConnectionString property cannot be changed while the connection is open.");
        }

        public override string Database => database;
        public override string DataSource => Folder;
        /// <summary>
        /// A fixed version string, given even while the connection is closed, where SqlConnection
        /// reports the server's version and throws on a closed connection.
        /// </summary>
        public override string ServerVersion => "15.00.2000";
        public override ConnectionState State => state;
        public override int ConnectionTimeout => timeout;
        protected override DbProviderFactory DbProviderFactory => SqlServerStandInFactory.Instance;
        internal string DatabaseFile(string db) => Path.Combine(Folder, db + ".db");

        /// <summary>SqlClient keywords and synonyms; logins other than sa must be in master's login list.</summary>
        public override void Open()
        {
            if (state == ConnectionState.Open) throw new InvalidOperationException("The connection is already open.");
            var b = new DbConnectionStringBuilder { ConnectionString = connectionString };
            string Setting(params string[] keys) => keys.Select(k => b.TryGetValue(k, out object v) ? v?.ToString() : null).FirstOrDefault(v => !string.IsNullOrEmpty(v));
            string folder = Setting("Data Source", "Server", "Address", "Addr", "Network Address", "DataSource")
                            ?? throw new ArgumentException("The connection string names no Data Source (the stand-in server's folder).");
            Folder = Path.GetFullPath(folder);
            Directory.CreateDirectory(Folder);
            database = Setting("Initial Catalog", "Database") ?? "master";
            if (int.TryParse(Setting("Connect Timeout", "Connection Timeout", "Timeout"), out int t)) timeout = t;
            string user = Setting("User ID", "UID", "User", "UserID"), integrated = (Setting("Integrated Security", "Trusted_Connection") ?? "").ToLowerInvariant();
            TSql.Register();
            // The sa login needs no password here and integrated security is accepted without any
            // check, unlike SQL Server, which authenticates every login.
            Login = integrated == "true" || integrated == "yes" || integrated == "sspi" || user == null ? "sa" : user;
            if (!Login.Equals("sa", StringComparison.OrdinalIgnoreCase) && Schema.LoginPassword(this, Login) != (Setting("Password", "PWD") ?? ""))
                throw new SqlServerStandInException("Login failed for user '" + user + "'.", 18456, null);
            OpenInner();
            state = ConnectionState.Open;
        }

        private void OpenInner() { Inner = Db.Open(DatabaseFile(database)); Attached.Clear(); CatalogVersion = -1; }

        public override void Close() { Inner?.Dispose(); Inner = null; TranCount = 0; state = ConnectionState.Closed; }

        public override void ChangeDatabase(string databaseName)
        {
            if (state != ConnectionState.Open) throw new InvalidOperationException("The connection is not open.");
            if (TranCount > 0) throw new SqlServerStandInException("The stand-in cannot change database inside a transaction.", 226, null);
            Inner.Dispose();
            database = databaseName;
            OpenInner();
        }

        /// <summary>Makes OtherDb.dbo.t reachable as "OtherDb".t on this connection (SQLite refuses ATTACH inside a transaction).</summary>
        internal void Attach(string db)
        {
            if (db.Equals(database, StringComparison.OrdinalIgnoreCase) || Attached.Contains(db)) return;
            if (!File.Exists(DatabaseFile(db))) Db.Open(DatabaseFile(db)).Dispose();
            Db.Exec(Inner, "ATTACH DATABASE @f AS " + Schema.Q(db), "@f", DatabaseFile(db));
            Attached.Add(db);
        }

        /// <summary>
        /// Each call opens another nesting level, where SqlConnection throws on a second
        /// BeginTransaction while one is pending; the isolation level is only recorded and never
        /// changes how SQLite locks.
        /// </summary>
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => new SqlServerStandInTransaction(this, isolationLevel);
        protected override DbCommand CreateDbCommand() => new SqlServerStandInCommand { Connection = this };

        // T-SQL's nesting: only the outermost BEGIN and COMMIT reach SQLite; ROLLBACK undoes all.
        internal void BeginTran() { if (TranCount == 0) Db.Exec(Inner, "BEGIN IMMEDIATE"); TranCount++; }

        internal void CommitTran()
        {
            if (TranCount == 0) throw new SqlServerStandInException("The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.", 3902, null);
            if (TranCount == 1) Db.Exec(Inner, "COMMIT");
            TranCount--;
        }

        internal void RollbackTran()
        {
            if (TranCount == 0) throw new SqlServerStandInException("The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.", 3903, null);
            TranCount = 0;
            CatalogVersion = -1; // the catalogue's temp tables roll back too
            Db.Exec(Inner, "ROLLBACK");
        }
    }

    public sealed class SqlServerStandInTransaction : DbTransaction
    {
        private SqlServerStandInConnection connection;

        internal SqlServerStandInTransaction(SqlServerStandInConnection connection, IsolationLevel isolationLevel)
        {
            if (connection.State != ConnectionState.Open) throw new InvalidOperationException("The connection is not open.");
            connection.BeginTran();
            this.connection = connection;
            IsolationLevel = isolationLevel == IsolationLevel.Unspecified ? IsolationLevel.ReadCommitted : isolationLevel;
        }

        public override IsolationLevel IsolationLevel { get; }
        protected override DbConnection DbConnection => connection;
        public override void Commit() { var c = Take(); c.TranCount = 1; c.CommitTran(); }
        public override void Rollback() => Take().RollbackTran();

        private SqlServerStandInConnection Take()
        {
            var c = connection;
            connection = null;
            return c != null && c.TranCount > 0 && c.Inner != null ? c : throw new InvalidOperationException("This SqlTransaction has completed; it is no longer usable.");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && connection != null && connection.TranCount > 0 && connection.Inner != null) Rollback();
            connection = null;
            base.Dispose(disposing);
        }
    }

    public sealed class SqlServerStandInCommand : DbCommand
    {
        private readonly SqlServerStandInParameterCollection parameters = new SqlServerStandInParameterCollection();

        public override string CommandText { get; set; } = "";
        /// <summary>
        /// The timeout is stored but Run never reads it, so no command times out, unlike
        /// SqlCommand.
        /// </summary>
        public override int CommandTimeout { get; set; } = 30;
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get; set; }
        /// <summary>
        /// This is never checked against the connection's pending transaction, while SqlCommand
        /// requires it to be set when one is open.
        /// </summary>
        protected override DbTransaction DbTransaction { get; set; }
        protected override DbParameterCollection DbParameterCollection => parameters;
        public new SqlServerStandInParameterCollection Parameters => parameters;
        /// <summary>
        /// Cancel and Prepare do nothing, where SqlCommand tries to stop a running command and
        /// prepares the statement on the server.
        /// </summary>
        public override void Cancel() { }
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() => new SqlServerStandInParameter();

        private Batch Run()
        {
            if (!(Connection is SqlServerStandInConnection c) || c.State != ConnectionState.Open) throw new InvalidOperationException("ExecuteReader requires an open and available Connection.");
            if (CommandType != CommandType.Text) throw new NotSupportedException("The SQL Server stand-in runs CommandType.Text only.");
            return new Batch(c, parameters).Run(CommandText ?? "");
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            var b = Run();
            return new SqlServerStandInDataReader(b.Sets, b.Affected, (behavior & CommandBehavior.CloseConnection) != 0 ? Connection : null);
        }

        public override int ExecuteNonQuery() => Run().Affected;
        public override object ExecuteScalar() => Run().Sets.FirstOrDefault() is ResultSet s && s.Rows.Count > 0 && s.Names.Length > 0 ? s.Rows[0][0] : null;
    }

    public sealed class SqlServerStandInParameter : DbParameter
    {
        public override DbType DbType { get; set; } = DbType.String;
        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; } = "";
        public override int Size { get; set; }
        public override string SourceColumn { get; set; } = "";
        public override bool SourceColumnNullMapping { get; set; }
        public override DataRowVersion SourceVersion { get; set; } = DataRowVersion.Current;
        public override object Value { get; set; }
        public override void ResetDbType() => DbType = DbType.String;
        internal static string KeyOf(string name) => "@" + (name ?? "").TrimStart('@').ToLowerInvariant();
    }

    public sealed class SqlServerStandInParameterCollection : DbParameterCollection
    {
        private readonly List<SqlServerStandInParameter> items = new List<SqlServerStandInParameter>();

        internal SqlServerStandInParameter Find(string name) => items.FirstOrDefault(p => SqlServerStandInParameter.KeyOf(p.ParameterName) == SqlServerStandInParameter.KeyOf(name));
        public override int Add(object value) { items.Add((SqlServerStandInParameter)value); return items.Count - 1; }
        public override void AddRange(Array values) { foreach (var v in values) Add(v); }
        public override void Clear() => items.Clear();
        public override bool Contains(object value) => items.Contains(value);
        public override bool Contains(string value) => IndexOf(value) >= 0;
        public override void CopyTo(Array array, int index) => ((ICollection)items).CopyTo(array, index);
        public override int Count => items.Count;
        public override IEnumerator GetEnumerator() => items.GetEnumerator();
        public override int IndexOf(object value) => items.IndexOf((SqlServerStandInParameter)value);
        public override int IndexOf(string parameterName) => items.IndexOf(Find(parameterName));
        public override void Insert(int index, object value) => items.Insert(index, (SqlServerStandInParameter)value);
        public override void Remove(object value) => items.Remove((SqlServerStandInParameter)value);
        public override void RemoveAt(int index) => items.RemoveAt(index);
        public override void RemoveAt(string parameterName) => items.RemoveAt(IndexOf(parameterName));
        public override object SyncRoot => ((ICollection)items).SyncRoot;
        protected override DbParameter GetParameter(int index) => items[index];
        protected override DbParameter GetParameter(string parameterName) => items[IndexOf(parameterName)];
        protected override void SetParameter(int index, DbParameter value) => items[index] = (SqlServerStandInParameter)value;
        protected override void SetParameter(string parameterName, DbParameter value) => items[IndexOf(parameterName)] = (SqlServerStandInParameter)value;
    }

    public sealed class SqlServerStandInDataAdapter : DbDataAdapter
    {
        public SqlServerStandInDataAdapter() { }
        /// <summary>
        /// There are only these two constructors: no form takes command text with a connection or
        /// connection string, as SqlDataAdapter's do.
        /// </summary>
        public SqlServerStandInDataAdapter(DbCommand selectCommand) { SelectCommand = selectCommand; }
    }
}
