using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// The records of a project: rows of its main table, one column for each field, keyed by nID. New
    /// records take their IDs from the pool in tblNextID of the project's database (see
    /// IDGenerator).
    /// </summary>
    public partial class DtsRecordCollection
    {
        public const string FLD_ID = "nID";
        public const string TBL_HISTORY = "tblDtsHistory";

        private readonly VNProject _project;

        public DtsRecordCollection(VNProject project)
        {
            _project = project;
        }

        private VNDataStore DataStore => _project.DataStore(VNDataStore.DataStoreType.Records);

        private string Table => MqCenUtils.BracketString(_project.MainDataTable);

        /// <summary>
        /// The columns and values to write; values of fields the project doesn't have are left out.
        /// </summary>
        private List<KeyValuePair<string, object>> Columns(FieldValueCollection values)
        {
            List<KeyValuePair<string, object>> columns = new List<KeyValuePair<string, object>>();
            foreach (FieldValue value in values.List)
            {
                Field field = _project.Fields.GetField(value.ID);
                if (field == null)
                {
                    MqEventLog.LogWarning("Project " + _project.Name + " has no field " + value.ID + "; its value is not saved.");
                }
                else
                {
                    columns.Add(new KeyValuePair<string, object>(field.Name, value.Value));
                }
            }
            return columns;
        }

        /// <summary>
        /// "[nID] IN (@pN, ...)" for the IDs, their parameters numbered from firstParameter.
        /// </summary>
        private static string InIDs(int[] recordIDs, int firstParameter)
        {
            return InParameters("[" + FLD_ID + "]", recordIDs.Length, firstParameter);
        }

        /// <summary>
        /// "column IN (@pN, ...)" for count values, their parameters numbered from firstParameter.
        /// </summary>
        internal static string InParameters(string column, int count, int firstParameter)
        {
            return column + " IN (" + string.Join(", ", Enumerable.Range(firstParameter, count).Select(i => "@p" + i)) + ")";
        }

        /// <summary>
        /// Adds a record with the values; its new ID, or 0 when none could be had or the insert failed.
        /// </summary>
        public int Create(FieldValueCollection values)
        {
            try
            {
                int id = IDGenerator.GetNextID(_project.MainDataTable, DataStore);
                if (id > 0)
                {
                    values = values.Clone();
                    _project.DefaultValuesGenerator.AddDefaultValues(values);
                    List<KeyValuePair<string, object>> columns = Columns(values);
                    columns.Insert(0, new KeyValuePair<string, object>(FLD_ID, id));
                    if (_project.Fields.GetFirstField(DtsRecord.FLD_REVISION) != null && !columns.Exists(c => c.Key == DtsRecord.FLD_REVISION))
                    {
                        columns.Add(new KeyValuePair<string, object>(DtsRecord.FLD_REVISION, 1));
                    }
                    string sql = "INSERT INTO " + Table + " (" + string.Join(", ", columns.Select(c => MqCenUtils.BracketString(c.Key))) + ") VALUES (" +
                        string.Join(", ", columns.Select((c, i) => "@p" + i)) + ")";
                    DataStore.ExecuteNonQuery(sql, -1, columns.Select(c => c.Value).ToArray());
                    WriteHistory(new[] { id }, values);
                }
                return id;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return 0;
            }
        }

        /// <summary>
        /// Writes the values into each of the records; false when that failed.
        /// </summary>
        public bool Update(int[] recordIDs, FieldValueCollection values)
        {
            List<KeyValuePair<string, object>> columns = Columns(values);
            if (columns.Count == 0 || recordIDs.Length == 0)
            {
                return true;
            }
            try
            {
                string sql = "UPDATE " + Table + " SET " + string.Join(", ", columns.Select((c, i) => MqCenUtils.BracketString(c.Key) + " = @p" + i)) +
                    " WHERE " + InIDs(recordIDs, columns.Count);
                DataStore.ExecuteNonQuery(sql, -1, columns.Select(c => c.Value).Concat(recordIDs.Cast<object>()).ToArray());
                WriteHistory(recordIDs, values);
                return true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// Keeps each value written, with its time and notes, in the project's history (tblDtsHistory).
        /// A history that can't be written is logged and doesn't stop the save.
        /// </summary>
        private void WriteHistory(int[] recordIDs, FieldValueCollection values)
        {
            try
            {
                DateTime now = DateTime.Now;
                foreach (int recordID in recordIDs)
                {
                    foreach (FieldValue value in values.List.Where(v => _project.Fields.Exists(v.ID)))
                    {
                        DataStore.ExecuteNonQuery("INSERT INTO [" + TBL_HISTORY + "] ([nRecordID], [nFieldID], [dTimestamp], [tValue], [tNotes]) VALUES (@p0, @p1, @p2, @p3, @p4)", -1,
                            recordID, value.ID, now, value.ValueS, value.Notes ?? "");
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// The latest change of the field of the record in the history, null when it was never written.
        /// </summary>
        public DtsRecHistoryChange GetMostRecentChange(int recordID, int fieldID)
        {
            VNDataRow row = DataStore.GetRow("SELECT TOP 1 [dTimestamp], [tValue], [tNotes] FROM [" + TBL_HISTORY + "] WHERE [nRecordID] = @p0 AND [nFieldID] = @p1 ORDER BY [dTimestamp] DESC", recordID, fieldID);
            return row == null ? null : new DtsRecHistoryChange { TimeStamp = row.GetD("dTimestamp"), Value = row.Get("tValue"), Notes = row.Get("tNotes") };
        }

        /// <summary>
        /// The IDs of the records with a change in the history at or after the time.
        /// </summary>
        public int[] GetIDsChangedSince(DateTime since)
        {
            return DataStore.Execute_GetIDs("SELECT DISTINCT [nRecordID] FROM [" + TBL_HISTORY + "] WHERE [dTimestamp] >= @p0", since);
        }

        /// <summary>
        /// Deletes the records; false, with the reason added to errors, when that failed.
        /// </summary>
        public bool Delete(IEnumerable<int> recordIDs, ref List<string> errors)
        {
            try
            {
                int[] ids = recordIDs.ToArray();
                DataStore.ExecuteNonQuery("DELETE FROM " + Table + " WHERE " + InIDs(ids, 0), -1, ids.Cast<object>().ToArray());
                return true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                errors?.Add(ex.Message);
                return false;
            }
        }

        public bool Exists(int recordID)
        {
            return MqCenUtils.IfNullL(DataStore.ExecuteScalar("SELECT COUNT(*) FROM " + Table + " WHERE [" + FLD_ID + "] = @p0", recordID)) > 0;
        }

        /// <summary>
        /// The record, null when the project has no record with that ID.
        /// </summary>
        public DtsRecord GetRecord(int recordID)
        {
            return GetRecord(recordID, true);
        }

        /// <summary>
        /// The record; without checkExists it is given without asking whether the project has it.
        /// </summary>
        public DtsRecord GetRecord(int recordID, bool checkExists)
        {
            return !checkExists || Exists(recordID) ? new DtsRecord(_project.Session, _project, recordID) : null;
        }

        /// <summary>
        /// The record with that ID, null when there is none.
        /// </summary>
        public DtsRecord GetRecordByRecordID(ConfigurationItem.RecordIDs recordID)
        {
            return GetRecord((int)recordID, true);
        }

        /// <summary>
        /// The IDs of the records meeting the builder's conditions, at most top of them when top is above 0.
        /// </summary>
        public int[] GetIDs(SQLStatementBuilder where, int top = 0)
        {
            SQLStatementBuilder select = new SQLStatementBuilder();
            select.Select(FLD_ID, _project.MainDataTable, top);
            select.AndToWhere_Simple(where.WhereCondition);
            select.Sort(FLD_ID);
            return DataStore.Execute_GetIDs(select.ToString());
        }

        /// <summary>
        /// The first ID of the records meeting the builder's conditions, ChoiceTable.ID_NotFound when none.
        /// </summary>
        public int GetID(SQLStatementBuilder where)
        {
            int[] ids = GetIDs(where, 1);
            return ids.Length > 0 ? ids[0] : ChoiceTable.ID_NotFound;
        }

        /// <summary>
        /// The column of a field to search in; the ID field (1) is nID when the project doesn't name it.
        /// Null for a field the project doesn't have, or a number field when the key isn't a number.
        /// </summary>
        private string SearchColumn(int fieldID, string key)
        {
            Field field = fieldID == 1 ? _project.GetIDField() : _project.Fields.GetField(fieldID);
            bool number = field != null && (field.DataType == DataType.Numeric || field.DataType == DataType.Number || field.DataType == DataType.RecordsID || field.DataType == DataType.SingleChoice);
            return field == null || (number && !int.TryParse((key ?? "").Trim(), out int _)) ? null : MqCenUtils.BracketString(field.Name);
        }

        /// <summary>
        /// "(col = @p0 OR ...)" over the fields searched for the key (or "col LIKE @p1" with
        /// partialMatch: the key anywhere in the value); "" when no field can hold the key. The key is
        /// @p0 and its LIKE pattern @p1.
        /// </summary>
        private string KeyCondition(int[] fieldIDs, string key, bool partialMatch)
        {
            List<string> columns = (fieldIDs ?? new int[0]).Select(id => SearchColumn(id, partialMatch ? "0" : key)).Where(c => c != null).Distinct().ToList();
            return columns.Count == 0 ? "" : "(" + string.Join(" OR ", columns.Select(c => partialMatch ? "CAST(" + c + " AS nvarchar(MAX)) LIKE @p1" : c + " = @p0")) + ")";
        }

        private int[] GetIDsWithKey(int[] fieldIDs, string key, bool partialMatch, string where)
        {
            string condition = KeyCondition(fieldIDs, key, partialMatch);
            if (condition == "" || string.IsNullOrEmpty(key))
            {
                return new int[0];
            }
            return DataStore.Execute_GetIDs("SELECT [" + FLD_ID + "] FROM " + Table + " WHERE " + condition + (string.IsNullOrWhiteSpace(where) ? "" : " AND (" + where + ")") +
                " ORDER BY [" + FLD_ID + "]", key.Trim(), "%" + key.Trim() + "%");
        }

        /// <summary>
        /// The records whose value in one of the fields is the key, those meeting the query (when
        /// queryID is above 0) and the extra condition. The view names the page asking; it doesn't
        /// narrow the search.
        /// </summary>
        public int[] GetIDs(int viewID, int[] fieldIDs, string key, string additionalWhere, int queryID)
        {
            string queryWhere = queryID > 0 ? _project.Queries.Get(queryID)?.Where : "";
            string where = string.Join(" AND ", new[] { queryWhere, additionalWhere }.Where(w => !string.IsNullOrWhiteSpace(w)).Select(w => "(" + w + ")"));
            return GetIDsWithKey(fieldIDs, key, false, where);
        }

        /// <summary>
        /// The first of the records that GetIDs gives, 0 when there is none.
        /// </summary>
        public int GetID(int viewID, int[] fieldIDs, string key, string additionalWhere)
        {
            return GetIDs(viewID, fieldIDs, key, additionalWhere, 0).FirstOrDefault();
        }

        /// <summary>
        /// The records with the key anywhere in one of the fields' values.
        /// </summary>
        public int[] GetIDsWithPartialKeyMatchInField(string key, int[] fieldIDs)
        {
            return GetIDsWithKey(fieldIDs, key, true, "");
        }

        /// <summary>
        /// The first record whose value in one of the fields is the user's input or, with
        /// allowPartialMatch and no such record, holds it; numberOfMatches gets how many there are.
        /// Null when there is none.
        /// </summary>
        public DtsRecord GetRecordWithKeyMatchInField(string userInput, int[] fieldsToSearch, bool allowPartialMatch, out int numberOfMatches)
        {
            int[] ids = GetIDsWithKey(fieldsToSearch, userInput, false, "");
            if (ids.Length == 0 && allowPartialMatch)
            {
                ids = GetIDsWithPartialKeyMatchInField(userInput, fieldsToSearch);
            }
            numberOfMatches = ids.Length;
            return ids.Length == 0 ? null : GetRecord(ids[0], false);
        }

        public DtsRecord GetRecordWithKeyMatchInField(string userInput, int[] fieldsToSearch)
        {
            return GetRecordWithKeyMatchInField(userInput, fieldsToSearch, false, out int _);
        }

        /// <summary>
        /// Whether an open record has all these values: one not closed (its ClosedDate empty), in a
        /// project whose records can be closed.
        /// </summary>
        public bool ExistsOpen(FieldValueCollection values)
        {
            List<KeyValuePair<string, object>> columns = Columns(values);
            List<string> conditions = columns.Select((c, i) => MqCenUtils.BracketString(c.Key) + " = @p" + i).ToList();
            Field closed = _project.Fields.GetField(HDTicket.DtsFields.ClosedDate);
            if (closed != null && closed.Name == HDTicket.DtsFields.ClosedDate.Name)
            {
                conditions.Add(MqCenUtils.BracketString(closed.Name) + " IS NULL");
            }
            string sql = "SELECT COUNT(*) FROM " + Table + (conditions.Count == 0 ? "" : " WHERE " + string.Join(" AND ", conditions));
            return MqCenUtils.IfNullL(DataStore.ExecuteScalar(sql, columns.Select(c => c.Value).ToArray())) > 0;
        }

        /// <summary>
        /// The first record (by ID) whose field has the value, 0 when none has.
        /// </summary>
        public int GetID(Field field, string value)
        {
            int[] ids = DataStore.Execute_GetIDs("SELECT TOP 1 [" + FLD_ID + "] FROM " + Table + " WHERE " + MqCenUtils.BracketString(field.Name) + " = @p0 ORDER BY [" + FLD_ID + "]", value ?? "");
            return ids.Length > 0 ? ids[0] : 0;
        }

        /// <summary>
        /// The first record (by ID) whose field is an address on the same host as the value, whatever
        /// its protocol (http or https); 0 when none is.
        /// </summary>
        public int GetID_MatchURLHostName(Field field, string url)
        {
            string host = URI.GetPart(url, URI.URLPartEnum.Host);
            host = host == "" ? (url ?? "").Trim() : host;
            DataTable table = DataStore.ExecuteQuery("SELECT [" + FLD_ID + "], " + MqCenUtils.BracketString(field.Name) + " AS [URL] FROM " + Table + " WHERE " +
                MqCenUtils.BracketString(field.Name) + " LIKE @p0 ORDER BY [" + FLD_ID + "]", "%" + host + "%").Tables[0];
            DataRow match = table.Rows.Cast<DataRow>().FirstOrDefault(row =>
                string.Equals(URI.GetPart(VNDataRow.Get(row, "URL"), URI.URLPartEnum.Host), host, StringComparison.OrdinalIgnoreCase));
            return match == null ? 0 : VNDataRow.GetL(match, FLD_ID);
        }

        /// <summary>
        /// The rows of the list as JSON: an array with an object for each record.
        /// </summary>
        public string GetJSON(DataListInfo listInfo)
        {
            return VNString.JSON_Serialize(listInfo.GetDataTable(false));
        }

        public DataTable Get(SQLStatement sql)
        {
            return DataStore.ExecuteQuery(sql.GetSQL()).Tables[0];
        }
    }
}
