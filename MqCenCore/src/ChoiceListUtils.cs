using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// A condition that a choice list gets when the request names its key: Condition, a WHERE
    /// condition on the choice table, with %1 standing for the key's value (as a SQL literal).
    /// </summary>
    public class ContextQuery
    {
        public string Key { get; set; } = "";
        public string Condition { get; set; } = "";
    }

    /// <summary>
    /// The choices of a choice field for a web page, filtered by the request's query string: each of
    /// its keys that is a column of the choice table (apart from the page's own keys) keeps the
    /// choices with that value, such as nDependentFieldID=3 for the choices that depend on value 3.
    /// </summary>
    public class ChoiceListUtils
    {
        /// <summary>
        /// The query string keys of the choice pages themselves, never taken as filters.
        /// </summary>
        public static readonly string[] PAGE_KEYS = { "Proj", "FID", "VID", "TotRows", "TBL", "DS", "UN" };

        private readonly MqCensusSessionCore _session;
        private readonly int _projectID;
        private readonly int _fieldID;

        public ChoiceListUtils(MqCensusSessionCore session, int projectID, int fieldID)
        {
            _session = session;
            _projectID = projectID;
            _fieldID = fieldID;
        }

        /// <summary>
        /// The field's choices as JSON, [{"ID":..,"Name":..}, ...] in name order, or with
        /// getTotalRows {"TotalRows":n,"Choices":[...]}; "" when the project has no such choice field.
        /// </summary>
        public string GetJsonForChoiceTable(NameValueCollection queryString, bool getTotalRows)
        {
            VNProject project = _session.Projects.Get(_projectID);
            ChoiceTable table = project?.Fields.GetField(_fieldID)?.ChoiceValues;
            if (table == null)
            {
                MqEventLog.LogWarning("ChoiceListUtils: project " + _projectID + " has no choice field " + _fieldID + ".");
                return "";
            }
            int totalRows = 0;
            SQLStatement sql = GetSQLForChoiceTable(project, table, queryString, new List<ContextQuery>(), ref totalRows);
            var choices = table.ChoicesDataStore.ExecuteQuery(sql.GetSQL()).Tables[0].Rows.Cast<DataRow>()
                .Select(row => new { ID = VNDataRow.GetL(row, table.IDField), Name = VNDataRow.Get(row, table.NameField) }).ToList();
            return getTotalRows ? VNString.JSON_Serialize(new { TotalRows = totalRows, Choices = choices }) : VNString.JSON_Serialize(choices);
        }

        /// <summary>
        /// The SELECT of the choice table's choices that meet its own condition, the query string's
        /// filters and the context queries whose keys it names, sorted by name; totalRows gets how
        /// many there are.
        /// </summary>
        public static SQLStatement GetSQLForChoiceTable(VNProject project, ChoiceTable table, NameValueCollection queryString, List<ContextQuery> contextQueries, ref int totalRows)
        {
            DBTable dbTable = new DBTable(table.ChoicesDataStore, table.SourceTableName);
            SQLStatementBuilder where = new SQLStatementBuilder();
            if (!string.IsNullOrEmpty(table.Where))
            {
                where.AndToWhere_Simple(table.Where);
            }
            foreach (string key in queryString.AllKeys.Where(k => k != null && !PAGE_KEYS.Contains(k, StringComparer.OrdinalIgnoreCase)))
            {
                if (dbTable.FieldExists(key))
                {
                    where.AddEqualCondition(key, queryString[key]);
                }
            }
            foreach (ContextQuery context in contextQueries ?? new List<ContextQuery>())
            {
                if (!string.IsNullOrEmpty(queryString[context.Key]))
                {
                    where.AndToWhere_Simple(context.Condition.Replace("%1", queryString[context.Key].SurroundSingleQuote()));
                }
            }
            SQLStatementBuilder count = new SQLStatementBuilder();
            count.Select("COUNT(*)", table.SourceTableName);
            count.AndToWhere_Simple(where.WhereCondition);
            totalRows = MqCenUtils.IfNullL(table.ChoicesDataStore.ExecuteScalar(count));

            SQLStatementBuilder select = new SQLStatementBuilder();
            select.Select(new[] { table.IDField, table.NameField }, table.SourceTableName);
            select.AndToWhere_Simple(where.WhereCondition);
            select.Sort(table.NameField);
            return select.GetSQL();
        }
    }
}
