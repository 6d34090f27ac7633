using System.Collections.Generic;
using System.Linq;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// The records of a project that meet conditions (a ConditionExpressionCollection, a saved
    /// query's), and the records found by the value of one field.
    /// </summary>
    public partial class DtsRecordCollection
    {
        /// <summary>
        /// How the queries of the records are made.
        /// </summary>
        public MqQueryEngine QueryEngine { get; } = new MqQueryEngine();

        /// <summary>
        /// The IDs of the records meeting the conditions and the extra WHERE condition (which may
        /// be ""), by ID, at most top of them when top is above 0.
        /// </summary>
        public int[] GetIDs_ANDExtraWhere(ConditionExpressionCollection conditions, int top, string extraWhere)
        {
            List<object> values = new List<object>();
            string where = Where(conditions, values, extraWhere);
            return DataStore.Execute_GetIDs("SELECT " + (top > 0 ? "TOP " + top + " " : "") + "[" + FLD_ID + "] FROM " + Table + where + " ORDER BY [" + FLD_ID + "]", values.ToArray());
        }

        public int[] GetIDs(ConditionExpressionCollection conditions, int top)
        {
            return GetIDs_ANDExtraWhere(conditions, top, "");
        }

        /// <summary>
        /// The first record meeting the conditions, ChoiceTable.ID_NotFound when none does.
        /// </summary>
        public int GetID(ConditionExpressionCollection conditions)
        {
            int[] ids = GetIDs(conditions, 1);
            return ids.Length > 0 ? ids[0] : ChoiceTable.ID_NotFound;
        }

        public int GetCount(ConditionExpressionCollection conditions)
        {
            List<object> values = new List<object>();
            string where = Where(conditions, values, "");
            return MqCenUtils.IfNullL(DataStore.ExecuteScalar("SELECT COUNT(*) FROM " + Table + where, values.ToArray()));
        }

        /// <summary>
        /// The records meeting the conditions; checkExists asks for each again whether it is there.
        /// </summary>
        public List<DtsRecord> GetRecords(ConditionExpressionCollection conditions, int top, bool checkExists)
        {
            return GetIDs(conditions, top).Select(id => GetRecord(id, checkExists)).Where(r => r != null).ToList();
        }

        public List<DtsRecord> GetRecords_ANDExtraWhere(ConditionExpressionCollection conditions, int top, SQLStatementBuilder extraWhere)
        {
            return GetIDs_ANDExtraWhere(conditions, top, extraWhere?.WhereCondition ?? "").Select(id => GetRecord(id, false)).ToList();
        }

        private static string Where(ConditionExpressionCollection conditions, List<object> values, string extraWhere)
        {
            List<string> parts = new List<string>();
            string sql = conditions?.ToSQL(values) ?? "";
            if (sql != "")
            {
                parts.Add("(" + sql + ")");
            }
            if (!string.IsNullOrWhiteSpace(extraWhere))
            {
                parts.Add("(" + extraWhere + ")");
            }
            return parts.Count == 0 ? "" : " WHERE " + string.Join(" AND ", parts);
        }

        /// <summary>
        /// The first record (by ID) whose field has the value (compared trimmed), null when none has.
        /// </summary>
        public DtsRecord GetRecord(Field field, string value)
        {
            int id = field == null || string.IsNullOrWhiteSpace(value) ? 0 : GetID(field, value.Trim());
            return id > 0 ? GetRecord(id, false) : null;
        }

        public bool Exists(Field field, string value)
        {
            return GetRecord(field, value) != null;
        }

        /// <summary>
        /// Whether a record's field has the value; the record found goes into record.
        /// </summary>
        public bool Exists(Field field, string value, ref DtsRecord record)
        {
            record = GetRecord(field, value);
            return record != null;
        }

        /// <summary>
        /// The record whose field of that ID has the value.
        /// </summary>
        public DtsRecord GetRecordWithKeyMatchInField(string key, int fieldID)
        {
            return GetRecordWithKeyMatchInField(key, new[] { fieldID });
        }

        /// <summary>
        /// The record whose ExternalID field (the ID the source system gives it) has the value.
        /// </summary>
        public DtsRecord GetRecordWithExternalID(string externalID)
        {
            return GetRecord(_project.Fields.GetFirstField(Asset.DtsFields.ExternalID.Name), externalID);
        }
    }
}
