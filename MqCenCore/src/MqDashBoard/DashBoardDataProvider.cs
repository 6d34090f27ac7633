using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using CyneZo;
using MqCenCore;
using MqUtilsNET;

namespace MqDashBoard
{
    /// <summary>
    /// The figures of the dashboard's widgets: the records of a project's saved query (VNQuery),
    /// counted, grouped by a field of the project's main table, or listed. Each method throws when
    /// the session has no project of that name, or the project no query with that ID.
    /// </summary>
    public class DashBoardDataProvider
    {
        public const string OTHER_GROUP = "Other";

        private readonly MqCensusSessionCore _session;

        public DashBoardDataProvider(MqCensusSessionCore session)
        {
            _session = session;
        }

        private VNProject Project(string projectName)
        {
            return _session.OpenProject(projectName) ?? throw new ArgumentException("There is no project " + projectName + ".");
        }

        /// <summary>
        /// " FROM [main table] WHERE (the query's condition)".
        /// </summary>
        private static string FromQuery(VNProject project, int queryID)
        {
            VNQuery query = project.Queries.Get(queryID) ?? throw new ArgumentException("The project " + project.Name + " has no query " + queryID + ".");
            return " FROM " + MqCenUtils.BracketString(project.MainDataTable) + (string.IsNullOrWhiteSpace(query.Where) ? "" : " WHERE " + query.Where);
        }

        private static int Count(VNProject project, int queryID)
        {
            return MqCenUtils.IfNullL(project.ExecuteScalar("SELECT COUNT(*)" + FromQuery(project, queryID)));
        }

        /// <summary>
        /// &lt;Count Project QueryID&gt;the number of the query's records&lt;/Count&gt;
        /// </summary>
        public XElement GetCount(string projectName, int queryID)
        {
            VNProject project = Project(projectName);
            return new XElement("Count", new XAttribute("Project", project.Name), new XAttribute("QueryID", queryID), Count(project, queryID));
        }

        /// <summary>
        /// How many records of the subset query there are for each hundred of the total query:
        /// &lt;Percentage&gt; with Total, Subset and Value (0 when the total is 0), rounded to two
        /// decimals.
        /// </summary>
        public XElement GetPercentage(string totalProjectName, int totalQueryID, string subsetProjectName, int subsetQueryID)
        {
            int total = Count(Project(totalProjectName), totalQueryID);
            int subset = Count(Project(subsetProjectName), subsetQueryID);
            decimal value = total == 0 ? 0 : Math.Round(subset * 100m / total, 2);
            return new XElement("Percentage", new XElement("Total", total), new XElement("Subset", subset), new XElement("Value", value));
        }

        /// <summary>
        /// The query's records counted by their value of the field: &lt;CountGroupBy Project QueryID
        /// FieldID Field&gt; with a Group for each value (Value, Name: the choice's name for a choice
        /// field, else the value, and Count), the largest first.
        /// </summary>
        public XElement GetCountGroupBy(string projectName, int queryID, int groupByFieldID)
        {
            return CountGroupBy(projectName, queryID, groupByFieldID, 0, false);
        }

        /// <summary>
        /// GetCountGroupBy's first topRecordsLimit groups; with showOtherColumn the records of the
        /// others in one more group, named Other.
        /// </summary>
        public XElement GetCountGroupByTop(string projectName, int queryID, int groupByFieldID, int topRecordsLimit, bool showOtherColumn)
        {
            return CountGroupBy(projectName, queryID, groupByFieldID, topRecordsLimit, showOtherColumn);
        }

        private XElement CountGroupBy(string projectName, int queryID, int groupByFieldID, int top, bool showOther)
        {
            VNProject project = Project(projectName);
            Field field = project.Fields.GetField(groupByFieldID);
            if (field == null || !string.Equals(field.Table, project.MainDataTable, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("The project " + project.Name + " has no field " + groupByFieldID + " in its main table.");
            }
            string column = MqCenUtils.BracketString(field.Name);
            DataTable table = project.ExecuteQuery("SELECT " + column + " AS [Value], COUNT(*) AS [Count]" + FromQuery(project, queryID) + " GROUP BY " + column).Tables[0];
            ChoiceTable choices = field.DataType == DataType.SingleChoice ? field.ChoiceValues : null;
            List<XElement> groups = table.Rows.Cast<DataRow>()
                .Select(row => new { Value = VNDataRow.Get(row, "Value"), Count = VNDataRow.GetL(row, "Count") })
                .Select(g => new { g.Value, Name = choices != null && int.TryParse(g.Value, out int id) ? choices.GetName(id) : g.Value, g.Count })
                .OrderByDescending(g => g.Count).ThenBy(g => g.Name)
                .Select(g => new XElement("Group", new XElement("Value", g.Value), new XElement("Name", g.Name), new XElement("Count", g.Count))).ToList();
            XElement result = new XElement("CountGroupBy", new XAttribute("Project", project.Name), new XAttribute("QueryID", queryID),
                new XAttribute("FieldID", groupByFieldID), new XAttribute("Field", field.Caption == "" ? field.Name : field.Caption));
            result.Add(top > 0 ? groups.Take(top) : groups);
            if (top > 0 && showOther && groups.Count > top)
            {
                result.Add(new XElement("Group", new XElement("Value", ""), new XElement("Name", OTHER_GROUP), new XElement("Count", groups.Skip(top).Sum(g => (int)g.Element("Count")))));
            }
            return result;
        }

        /// <summary>
        /// The query's records, by ID: &lt;Data Project ProjectID QueryID&gt; with a Record for each,
        /// an element for each column of the main table holding its value.
        /// </summary>
        public XElement GetData(string projectName, int queryID)
        {
            VNProject project = Project(projectName);
            DataTable table = project.ExecuteQuery("SELECT *" + FromQuery(project, queryID) + " ORDER BY [" + DtsRecordCollection.FLD_ID + "]").Tables[0];
            return new XElement("Data", new XAttribute("Project", project.Name), new XAttribute("ProjectID", project.ID), new XAttribute("QueryID", queryID),
                table.Rows.Cast<DataRow>().Select(row => new XElement("Record", table.Columns.Cast<DataColumn>().Select(c =>
                    new XElement(XmlConvert.EncodeLocalName(c.ColumnName), Convert.ToString(row[c], CultureInfo.InvariantCulture))))));
        }
    }
}
