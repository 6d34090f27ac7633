using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MqUtilsNET;

namespace CyneZo
{
    /// <summary>
    /// One table of a data store. Values go to the database as parameters; a where condition is given
    /// with or without its WHERE keyword, and an empty one matches every row.
    /// </summary>
    public class DBTable
    {
        private readonly VNDataStore _ds;
        private readonly string _tableName;

        public DBTable(VNDataStore ds, string tableName)
        {
            _ds = ds;
            _tableName = tableName;
        }

        private string Bracketed => MqCenUtils.BracketString(_tableName);

        private static string AndWhere(string where)
        {
            where = SQLStatement.RemoveStringFromExpStringStart(where ?? "", " WHERE ").Trim();
            return where.Length > 0 ? " AND (" + where + ")" : "";
        }

        public bool Exists()
        {
            return MqCenUtils.IfNullL(_ds.ExecuteScalar("SELECT COUNT(*) FROM sys.objects WHERE type = 'U' AND name = @p0", _tableName)) > 0;
        }

        /// <summary>
        /// The table's column names, in their order.
        /// </summary>
        public List<string> ColumnNames()
        {
            DataSet columns = _ds.ExecuteQuery("SELECT sys.columns.name FROM sys.columns INNER JOIN sys.objects ON sys.columns.object_id = sys.objects.object_id " +
                "WHERE sys.objects.name = @p0 ORDER BY sys.columns.column_id", _tableName);
            return columns.Tables[0].Rows.Cast<DataRow>().Select(row => MqCenUtils.IfNull(row[0])).ToList();
        }

        public bool FieldExists(string fieldName)
        {
            return ColumnNames().Contains(fieldName, StringComparer.OrdinalIgnoreCase);
        }

        public bool RecordExists(string fieldName, string value, string where)
        {
            return MqCenUtils.IfNullL(_ds.ExecuteScalar("SELECT COUNT(*) FROM " + Bracketed + " WHERE " + MqCenUtils.BracketString(fieldName) + " = @p0" + AndWhere(where), value)) > 0;
        }

        public bool RecordExists(int id, string fieldName, string where)
        {
            return MqCenUtils.IfNullL(_ds.ExecuteScalar("SELECT COUNT(*) FROM " + Bracketed + " WHERE " + MqCenUtils.BracketString(fieldName) + " = @p0" + AndWhere(where), id)) > 0;
        }

        public bool RecordExists(SQLStatementBuilder where)
        {
            return GetRecordCount(where.WhereCondition) > 0;
        }

        public int GetRecordCount(string where)
        {
            return MqCenUtils.IfNullL(_ds.ExecuteScalar("SELECT COUNT(*) FROM " + Bracketed + " WHERE 1 = 1" + AndWhere(where)));
        }

        /// <summary>
        /// The highest value of the field, 0 when no row has one.
        /// </summary>
        public int GetMax(string fieldName, string where)
        {
            return MqCenUtils.IfNullL(_ds.ExecuteScalar("SELECT MAX(" + MqCenUtils.BracketString(fieldName) + ") FROM " + Bracketed + " WHERE 1 = 1" + AndWhere(where)));
        }

        public int GetMax(string fieldName)
        {
            return GetMax(fieldName, "");
        }

        /// <summary>
        /// Looks for the value in every column whose name starts with fieldPrefix (Alias_1, Alias_2,
        /// ...) and returns returnField of the first row that has it. Without caseSensitive the
        /// comparison ignores case. ChoiceTable.ID_NotFound when no column or row matches.
        /// </summary>
        public int FirstMatchInFields(string value, string fieldPrefix, string returnField, bool caseSensitive)
        {
            List<string> matching = ColumnNames().Where(name => name.StartsWith(fieldPrefix, StringComparison.OrdinalIgnoreCase)).ToList();
            if (matching.Count == 0)
            {
                return ChoiceTable.ID_NotFound;
            }
            string conditions = string.Join(" OR ", matching.Select(name => caseSensitive
                ? MqCenUtils.BracketString(name) + " = @p0"
                : "UPPER(" + MqCenUtils.BracketString(name) + ") = UPPER(@p0)"));
            object id = _ds.ExecuteScalar("SELECT TOP 1 " + MqCenUtils.BracketString(returnField) + " FROM " + Bracketed + " WHERE " + conditions, value);
            return id == null || id is DBNull ? ChoiceTable.ID_NotFound : MqCenUtils.IfNullL(id);
        }

        /// <summary>
        /// Adds a nullable column of the SQL type for the data type: numbers and choices as int,
        /// dates as datetime, anything else as text of the given size (255 when 0). An empty
        /// defaultValue gives no default.
        /// </summary>
        public void AddField(string fieldName, DataType dataType, int size, string defaultValue)
        {
            string sqlType;
            switch (dataType)
            {
                case DataType.Number:
                case DataType.Numeric:
                case DataType.SingleChoice:
                case DataType.RecordsID:
                    sqlType = "[int]";
                    break;
                case DataType.Date:
                case DataType.DateTimeUTC:
                case DataType.CenDate:
                case DataType.CenTime:
                    sqlType = "[datetime]";
                    break;
                default:
                    sqlType = "[varchar](" + (size > 0 ? size : 255) + ")";
                    break;
            }
            string sql = "ALTER TABLE " + Bracketed + " ADD " + MqCenUtils.BracketString(fieldName) + " " + sqlType + " NULL";
            if (!string.IsNullOrEmpty(defaultValue))
            {
                sql += " DEFAULT " + defaultValue.SurroundSingleQuote();
            }
            _ds.ExecuteNonQuery(sql);
        }

        /// <summary>
        /// The indexes of the table that include any of the given columns.
        /// </summary>
        public List<FieldIndexInfo> GetTableIndexes(List<string> fields)
        {
            DataSet ds = _ds.ExecuteQuery("SELECT sys.indexes.name AS IndexName, sys.indexes.is_primary_key, sys.indexes.is_unique, sys.columns.name AS ColumnName " +
                "FROM sys.indexes INNER JOIN sys.objects ON sys.indexes.object_id = sys.objects.object_id " +
                "INNER JOIN sys.index_columns ON sys.index_columns.object_id = sys.indexes.object_id AND sys.index_columns.index_id = sys.indexes.index_id " +
                "INNER JOIN sys.columns ON sys.columns.object_id = sys.index_columns.object_id AND sys.columns.column_id = sys.index_columns.column_id " +
                "WHERE sys.objects.name = @p0 ORDER BY sys.indexes.index_id, sys.index_columns.key_ordinal", _tableName);
            List<FieldIndexInfo> indexes = new List<FieldIndexInfo>();
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                string name = VNDataRow.Get(row, "IndexName");
                FieldIndexInfo index = indexes.FirstOrDefault(i => i.Name == name);
                if (index == null)
                {
                    index = new FieldIndexInfo { Name = name, IsPrimary = VNDataRow.GetB(row, "is_primary_key"), IsUnique = VNDataRow.GetB(row, "is_unique") };
                    indexes.Add(index);
                }
                index.Columns.Add(VNDataRow.Get(row, "ColumnName"));
            }
            return indexes.Where(i => i.Columns.Any(c => fields.Contains(c, StringComparer.OrdinalIgnoreCase))).ToList();
        }
    }
}
