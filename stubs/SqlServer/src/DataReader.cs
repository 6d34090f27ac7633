// SQL Server stand-in (a replacement for the real server that runs T-SQL on SQLite): result sets.
// Every result set of a batch is read in full from SQLite, typed as SQL Server would type it, and
// handed out by SqlServerStandInDataReader.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// Columns with no declared type are typed from their values, where SQL Server types an
    /// expression before it runs: all NULL or no rows gives object and sql_variant, and a mix of
    /// integers and doubles gives float.
    /// </summary>
    internal sealed class ResultSet
    {
        public string[] Names, TypeNames;
        public Type[] Types;
        public readonly List<object[]> Rows = new List<object[]>();

        /// <summary>Reads the current result of a SQLite reader; declared columns get SQL Server's types.</summary>
        public static ResultSet Read(SqliteDataReader r)
        {
            int n = r.FieldCount;
            var rs = new ResultSet { Names = new string[n], TypeNames = new string[n], Types = new Type[n] };
            var declared = new bool[n];
            for (int i = 0; i < n; i++)
            {
                rs.Names[i] = r.GetName(i);
                rs.TypeNames[i] = r.GetDataTypeName(i) ?? "";
                rs.Types[i] = TSql.ClrType(rs.TypeNames[i]);
                declared[i] = rs.Types[i] != null;
            }
            while (r.Read())
            {
                var row = new object[n];
                for (int i = 0; i < n; i++)
                {
                    // A stored value that will not convert to the declared type makes the whole
                    // column object here, while SQL Server only returns values of the column's
                    // type.
                    object raw = row[i] = Raw(r, i);
                    Type t = rs.Types[i], rt = raw.GetType();
                    if (raw is DBNull || t == typeof(object)) continue;
                    if (!declared[i]) // an expression: the type of its values, widened to double or object when they differ
                        rs.Types[i] = t == null || t == rt ? rt : (t == typeof(long) || t == typeof(double)) && (rt == typeof(long) || rt == typeof(double)) ? typeof(double) : typeof(object);
                    else try { row[i] = TSql.To(raw, t); } catch (Exception) { rs.Types[i] = typeof(object); }
                }
                rs.Rows.Add(row);
            }
            for (int i = 0; i < n; i++)
            {
                if (declared[i]) continue;
                if (rs.Types[i] == typeof(double)) foreach (var row in rs.Rows) row[i] = row[i] is long l ? (double)l : row[i];
                rs.Types[i] = rs.Types[i] ?? typeof(object);
                rs.TypeNames[i] = rs.Types[i] == typeof(long) ? "bigint" : rs.Types[i] == typeof(double) ? "float" : rs.Types[i] == typeof(byte[]) ? "varbinary" : rs.Types[i] == typeof(string) ? "nvarchar" : "sql_variant";
            }
            return rs;
        }

        /// <summary>The stored value: Mono's conversion by declared type first, else the plain text or number.</summary>
        private static object Raw(SqliteDataReader r, int i)
        {
            if (r.IsDBNull(i)) return DBNull.Value;
            try { return r.GetValue(i); } catch (Exception) { }
            try { return r.GetString(i); } catch (Exception) { }
            try { return r.GetInt64(i); } catch (Exception) { return r.GetDouble(i); }
        }
    }

    /// <summary>Reads the result sets of one command (all held in memory).</summary>
    public sealed class SqlServerStandInDataReader : DbDataReader
    {
        private readonly List<ResultSet> sets;
        private readonly DbConnection closeOnClose;
        private int set, row = -1;
        private bool closed;

        internal SqlServerStandInDataReader(List<ResultSet> sets, int recordsAffected, DbConnection closeOnClose)
        {
            this.sets = sets;
            RecordsAffected = recordsAffected;
            this.closeOnClose = closeOnClose;
        }

        private ResultSet Cur => set < sets.Count ? sets[set] : null;
        private object[] Row => Cur != null && row >= 0 && row < Cur.Rows.Count ? Cur.Rows[row] : throw new InvalidOperationException("Invalid attempt to read when no data is present.");
        /// <summary>
        /// Reading goes on after Close, whereas SqlDataReader then throws
        /// InvalidOperationException.
        /// </summary>
        public override bool Read() => Cur != null && ++row < Cur.Rows.Count;
        public override bool NextResult() { set++; row = -1; return Cur != null; }
        public override int FieldCount => Cur?.Names.Length ?? 0;
        public override bool HasRows => Cur != null && Cur.Rows.Count > 0;
        public override bool IsClosed => closed;
        public override int RecordsAffected { get; }
        public override int Depth => 0;
        public override string GetName(int i) => Cur.Names[i];
        public override string GetDataTypeName(int i) => Cur.TypeNames[i];
        public override Type GetFieldType(int i) => Cur.Types[i];
        public override object GetValue(int i) => Row[i];
        public override bool IsDBNull(int i) => Row[i] is DBNull;
        public override object this[int i] => GetValue(i);
        public override object this[string name] => GetValue(GetOrdinal(name));
        public override IEnumerator GetEnumerator() => new DbEnumerator(this);

        public override void Close()
        {
            if (!closed) closeOnClose?.Close();
            closed = true;
        }

        public override int GetOrdinal(string name)
        {
            int i = Array.IndexOf(Cur.Names, name);
            if (i < 0) i = Array.FindIndex(Cur.Names, x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase));
            return i >= 0 ? i : throw new IndexOutOfRangeException(name);
        }

        public override int GetValues(object[] values)
        {
            int n = Math.Min(values.Length, FieldCount);
            Array.Copy(Row, values, n);
            return n;
        }

        /// <summary>
        /// Typed getters convert here, so GetInt32 on a bigint succeeds, while SqlDataReader throws
        /// InvalidCastException instead.
        /// </summary>
        private T Get<T>(int i) => Row[i] is T t ? t : (T)TSql.To(Row[i], typeof(T));
        public override bool GetBoolean(int i) => Get<bool>(i);
        public override byte GetByte(int i) => Convert.ToByte(Row[i], TSql.Inv);
        public override char GetChar(int i) => GetString(i)[0];
        public override DateTime GetDateTime(int i) => Get<DateTime>(i);
        public override decimal GetDecimal(int i) => Get<decimal>(i);
        public override double GetDouble(int i) => Get<double>(i);
        public override float GetFloat(int i) => Convert.ToSingle(Row[i], TSql.Inv);
        public override Guid GetGuid(int i) => Get<Guid>(i);
        public override short GetInt16(int i) => Convert.ToInt16(Row[i], TSql.Inv);
        public override int GetInt32(int i) => Get<int>(i);
        public override long GetInt64(int i) => Get<long>(i);
        public override string GetString(int i) => Get<string>(i);
        public override long GetBytes(int i, long offset, byte[] buffer, int bufferOffset, int length) => Copy((byte[])Row[i], offset, buffer, bufferOffset, length);
        public override long GetChars(int i, long offset, char[] buffer, int bufferOffset, int length) => Copy(GetString(i).ToCharArray(), offset, buffer, bufferOffset, length);

        private static long Copy<T>(T[] from, long offset, T[] buffer, int bufferOffset, int length)
        {
            if (buffer == null) return from.Length;
            int n = (int)Math.Max(0, Math.Min(length, from.Length - offset));
            Array.Copy(from, offset, buffer, bufferOffset, n);
            return n;
        }

        public override DataTable GetSchemaTable()
        {
            if (Cur == null) return null;
            // There are only eight schema columns, with ColumnSize always -1, AllowDBNull always
            // true and IsKey always false, where SqlDataReader fills many more from the server's
            // metadata.
            var t = new DataTable("SchemaTable");
            foreach (var (name, type) in new[] { ("ColumnName", typeof(string)), ("ColumnOrdinal", typeof(int)), ("ColumnSize", typeof(int)), ("DataType", typeof(Type)),
                         ("DataTypeName", typeof(string)), ("AllowDBNull", typeof(bool)), ("IsKey", typeof(bool)), ("BaseColumnName", typeof(string)) })
                t.Columns.Add(name, type);
            for (int i = 0; i < FieldCount; i++) t.Rows.Add(Cur.Names[i], i, -1, Cur.Types[i], Cur.TypeNames[i], true, false, Cur.Names[i]);
            return t;
        }
    }
}
