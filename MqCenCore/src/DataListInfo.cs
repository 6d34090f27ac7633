using System.Collections.Generic;
using System.Data;
using System.Linq;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    public class MqQueryEngine
    {
        /// <summary>
        /// What a list's columns are named by: the field's caption (its column name when it has none),
        /// its column name, or its ID.
        /// </summary>
        public enum FieldAliasTemplateEnum
        {
            Caption = 1,
            Name = 2,
            FieldID = 3
        }

        /// <summary>
        /// Whether the queries of a project's records add the conditions of what the session's user
        /// may see. The sessions the program's services open are trusted sessions, whose user sees
        /// every record, so they add none either way.
        /// </summary>
        public bool AddAccessibilityContext { get; set; } = true;
    }

    /// <summary>
    /// A list of a project's records: those of a query, with the columns of a list layout (the ID
    /// field alone when the project has no such layout), sorted by a field (by ID when sortFieldID is
    /// 0), the page of limit records from offset (all from offset when limit is 0, at most TopN when
    /// that is set).
    /// </summary>
    public class DataListInfo
    {
        private readonly VNProject _project;
        private readonly int _queryID, _sortFieldID, _offset, _limit;

        public DataListInfo(VNProject project, int queryID, int layoutID, int sortFieldID, int offset, int limit)
        {
            _project = project;
            _queryID = queryID;
            _sortFieldID = sortFieldID;
            _offset = offset;
            _limit = limit;
            Layout = project.ListLayouts.Get(layoutID)
                ?? new ListLayout(project, 0, "", new List<ListLayoutColumn> { new ListLayoutColumn { FieldID = project.GetIDField().ID, Title = project.GetIDField().Caption } });
        }

        public MqQueryEngine.FieldAliasTemplateEnum FieldColumnsTemplate { get; set; } = MqQueryEngine.FieldAliasTemplateEnum.Caption;
        public int TopN { get; set; }
        public ListLayout Layout { get; }

        /// <summary>
        /// Whether a list made from this one gives each record's address as well.
        /// </summary>
        public bool AddRecordURL { get; set; }

        private string Alias(Field field)
        {
            switch (FieldColumnsTemplate)
            {
                case MqQueryEngine.FieldAliasTemplateEnum.Name:
                    return field.Name;
                case MqQueryEngine.FieldAliasTemplateEnum.FieldID:
                    return field.ID.ToString();
                default:
                    return field.Caption == "" ? field.Name : field.Caption;
            }
        }

        /// <summary>
        /// The list's rows, one column for each of the layout's fields in the project's main table;
        /// allRows gives every record of the query, without the page or TopN.
        /// </summary>
        public DataTable GetDataTable(bool allRows)
        {
            List<Field> fields = Layout.GetFieldIDs().Select(id => _project.Fields.GetField(id) ?? (id == 1 ? _project.GetIDField() : null))
                .Where(f => f != null && string.Equals(f.Table, _project.MainDataTable, System.StringComparison.OrdinalIgnoreCase)).ToList();
            int top = allRows ? 0 : _limit > 0 ? _offset + _limit : TopN > 0 ? _offset + TopN : 0;
            VNQuery query = _project.Queries.Get(_queryID);
            Field sort = _project.Fields.GetField(_sortFieldID);
            string sql = "SELECT " + (top > 0 ? "TOP " + top + " " : "") +
                string.Join(", ", fields.Select(f => MqCenUtils.BracketString(f.Name) + " AS " + MqCenUtils.BracketString(Alias(f)))) +
                " FROM " + MqCenUtils.BracketString(_project.MainDataTable) +
                (string.IsNullOrWhiteSpace(query?.Where) ? "" : " WHERE " + query.Where) +
                " ORDER BY " + MqCenUtils.BracketString(sort?.Name ?? DtsRecordCollection.FLD_ID);
            DataTable table = _project.ExecuteQuery(sql).Tables[0];
            for (int i = 0; !allRows && i < _offset && table.Rows.Count > 0; i++)
            {
                table.Rows.RemoveAt(0);
            }
            return table;
        }
    }
}
