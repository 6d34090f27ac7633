// Stand-in for the ADODB COM library (see Connection.cs): Recordset, Fields and Field over a DataTable
// read through ADO.NET, or from a Stream holding a recordset persisted as XML. AddNew with field and
// value lists inserts the row at once, as ADO does in immediate update mode.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ADODB
{
    public class Recordset
    {
        private DataTable _table;
        private Connection _connection;
        private string _sourceTable;
        private int _position;

        public Fields Fields { get; private set; } = new Fields(null, () => null);

        public int State => _table == null ? (int)ObjectStateEnum.adStateClosed : (int)ObjectStateEnum.adStateOpen;

        /// <summary>
        /// Gives true on a closed recordset, where ADO raises an error when EOF is read after
        /// Close.
        /// </summary>
        public bool EOF => _table == null || _position >= _table.Rows.Count;

        /// <summary>
        /// CursorType and LockType are ignored: every row is loaded into memory at once, whereas
        /// ADO honors the cursor and lock type it is given.
        /// </summary>
        public void Open(object Source, object ActiveConnection, CursorTypeEnum CursorType = CursorTypeEnum.adOpenUnspecified,
            LockTypeEnum LockType = LockTypeEnum.adLockUnspecified, int Options = -1)
        {
            if (Source is Stream stream)
            {
                Attach(stream.ReadRecordset(), null, null);
                return;
            }
            Connection connection = ActiveConnection as Connection;
            if (connection == null)
            {
                connection = new Connection();
                connection.Open(Convert.ToString(ActiveConnection));
            }
            string sql = Convert.ToString(Source);
            if (Options == (int)CommandTypeEnum.adCmdTable)
            {
                sql = "SELECT * FROM [" + sql.Replace("]", "]]") + "]";
            }
            DataTable table = new DataTable();
            using (DbCommand command = connection.CreateCommand(sql))
            using (DbDataReader reader = command.ExecuteReader())
            {
                table.Load(reader);
            }
            Match from = Regex.Match(sql, @"\bFROM\s+(\[[^\]]+\]|[\w.]+)", RegexOptions.IgnoreCase);
            Attach(table, connection, from.Success ? from.Groups[1].Value : null);
        }

        internal void Attach(DataTable table, Connection connection, string sourceTable)
        {
            _table = table;
            _connection = connection;
            _sourceTable = sourceTable;
            _position = 0;
            Fields = new Fields(table, () => EOF ? null : _table.Rows[_position]);
        }

        public void MoveNext()
        {
            // Moves past the end without complaint, where ADO raises an error when MoveNext is
            // called with EOF already true.
            _position++;
        }

        /// <summary>
        /// Inserts a record with the given fields into the table the recordset was opened on and makes
        /// it the current record.
        /// </summary>
        public void AddNew(object FieldList, object Values)
        {
            if (_table == null || _sourceTable == null)
            {
                throw new InvalidOperationException("The recordset is not open on a table.");
            }
            object[] fields = FieldList as object[] ?? new[] { FieldList };
            object[] values = Values as object[] ?? new[] { Values };
            using (DbCommand command = _connection.CreateCommand(""))
            {
                List<string> names = new List<string>();
                for (int i = 0; i < fields.Length; i++)
                {
                    names.Add("[" + Convert.ToString(fields[i]).Replace("]", "]]") + "]");
                    DbParameter parameter = command.CreateParameter();
                    parameter.ParameterName = "@p" + i;
                    parameter.Value = values[i] ?? DBNull.Value;
                    command.Parameters.Add(parameter);
                }
                command.CommandText = "INSERT INTO " + _sourceTable + " (" + string.Join(", ", names) + ") VALUES (" +
                    string.Join(", ", Enumerable.Range(0, fields.Length).Select(i => "@p" + i)) + ")";
                command.ExecuteNonQuery();
            }
            DataRow row = _table.NewRow();
            for (int i = 0; i < fields.Length; i++)
            {
                string name = Convert.ToString(fields[i]);
                if (_table.Columns.Contains(name))
                {
                    row[name] = values[i] ?? DBNull.Value;
                }
            }
            _table.Rows.Add(row);
            _position = _table.Rows.Count - 1;
        }

        /// <summary>
        /// The rows from the current one, NumRows of them (-1 for all): values separated by
        /// ColumnDelimeter, each row followed by RowDelimeter, nulls written as NullExpr.
        /// </summary>
        public string GetString(StringFormatEnum StringFormat = StringFormatEnum.adClipString, int NumRows = -1,
            string ColumnDelimeter = "\t", string RowDelimeter = "\r", string NullExpr = "")
        {
            StringBuilder text = new StringBuilder();
            int taken = 0;
            while (!EOF && (NumRows < 0 || taken < NumRows))
            {
                DataRow row = _table.Rows[_position];
                text.Append(string.Join(ColumnDelimeter, row.ItemArray.Select(v => v is DBNull ? NullExpr : Convert.ToString(v))));
                text.Append(RowDelimeter);
                _position++;
                taken++;
            }
            return text.ToString();
        }

        public void Close()
        {
            _table = null;
            _position = 0;
            Fields = new Fields(null, () => null);
        }
    }

    public class Fields : IEnumerable
    {
        private readonly DataTable _table;
        private readonly Func<DataRow> _currentRow;

        internal Fields(DataTable table, Func<DataRow> currentRow)
        {
            _table = table;
            _currentRow = currentRow;
        }

        public int Count => _table?.Columns.Count ?? 0;

        public Field this[object Index]
        {
            get
            {
                DataColumn column = Index is string name ? _table?.Columns[name] : _table?.Columns[Convert.ToInt32(Index)];
                if (column == null)
                {
                    throw new IndexOutOfRangeException("Item cannot be found in the collection: " + Index);
                }
                return new Field(column, _currentRow);
            }
        }

        public IEnumerator GetEnumerator()
        {
            for (int i = 0; i < Count; i++)
            {
                yield return this[i];
            }
        }
    }

    public class Field
    {
        private readonly DataColumn _column;
        private readonly Func<DataRow> _currentRow;

        internal Field(DataColumn column, Func<DataRow> currentRow)
        {
            _column = column;
            _currentRow = currentRow;
        }

        public string Name => _column.ColumnName;

        public object Value
        {
            get
            {
                DataRow row = _currentRow();
                if (row == null)
                {
                    throw new InvalidOperationException("Either BOF or EOF is True, or the current record has been deleted.");
                }
                return row[_column];
            }
            set
            {
                DataRow row = _currentRow();
                if (row == null)
                {
                    throw new InvalidOperationException("Either BOF or EOF is True, or the current record has been deleted.");
                }
                // Changes only the in-memory row and never writes to the database; unlike ADO,
                // this stub has no Update method to send the change.
                row[_column] = value ?? DBNull.Value;
            }
        }
    }
}
