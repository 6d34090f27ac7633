using System;
using System.Collections.Generic;
using System.Linq;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// A saved query of a project (a row of tblSystemCustomQueries in the definitions database): the
    /// records of the project that meet its condition, a WHERE condition on the project's main table
    /// ("" for all the records), which ConditionExpressions holds with any conditions added to it.
    /// </summary>
    public class VNQuery
    {
        public const string TBL_QUERIES = "tblSystemCustomQueries";

        /// <summary>
        /// The system query of the assets that the Google integrations may change in Google (their
        /// OU, annotated fields); without it, none may be.
        /// </summary>
        public const int QUERY_ASSETS_IS_ALLOWED_SYNC_IN_GOOGLE = 101;

        public VNProject Project { get; set; }
        public int ID { get; set; }
        public string Name { get; set; } = "";
        public string Where { get; set; } = "";

        private ConditionExpressionCollection _conditions;

        public ConditionExpressionCollection ConditionExpressions
        {
            get
            {
                if (_conditions == null)
                {
                    _conditions = new ConditionExpressionCollection();
                    _conditions.AndWhere(Where);
                }
                return _conditions;
            }
        }

        /// <summary>
        /// The query narrowed to the records whose field has the value.
        /// </summary>
        public VNQuery ANDConditionFieldEqualsValue(DeclaredDtsField field, string value)
        {
            VNQuery narrowed = new VNQuery { Project = Project, ID = ID, Name = Name, Where = Where };
            narrowed._conditions = ConditionExpressions.Clone();
            narrowed._conditions.AndEquals(Project.Fields.GetField(field), value);
            return narrowed;
        }

        /// <summary>
        /// How many records of the project the query gives.
        /// </summary>
        public int GetCount()
        {
            return Project.Records.GetCount(ConditionExpressions);
        }
    }

    /// <summary>
    /// The saved queries of a project.
    /// </summary>
    public class VNQueryCollection
    {
        private readonly VNProject _project;

        public VNQueryCollection(VNProject project)
        {
            _project = project;
        }

        /// <summary>
        /// The project's query with that ID, null when it has none.
        /// </summary>
        public VNQuery Get(int queryID)
        {
            VNDataRow row = _project.Session.DataStore(VNDataStore.DataStoreType.cenDef).GetRow(
                "SELECT * FROM [" + VNQuery.TBL_QUERIES + "] WHERE [nID] = @p0 AND [nProjectID] = @p1", queryID, _project.ID);
            return row == null ? null : new VNQuery { Project = _project, ID = row.GetL("nID"), Name = row.Get("tName"), Where = row.Get("tWhere") };
        }

        public bool Exists(int queryID)
        {
            return Get(queryID) != null;
        }
    }

    /// <summary>
    /// Conditions on the records of a project, all of which a record meets: a field compared with a
    /// value (sent to the database as a parameter), a WHERE condition as a saved query has it, or
    /// another collection in parentheses.
    /// </summary>
    public class ConditionExpressionCollection
    {
        private class ConditionExpression
        {
            public Field Field;
            public string Operator;
            public object Value;
            public bool IgnoreCase;
            public string Where;
            public ConditionExpressionCollection Group;
        }

        private readonly List<ConditionExpression> _list = new List<ConditionExpression>();

        public int Count => _list.Count;

        /// <summary>
        /// The field's value is the value; with ignoreCase, a text compared without case.
        /// </summary>
        public void AndEquals(Field field, object value, bool ignoreCase = false)
        {
            Add(field, "=", value, ignoreCase);
        }

        public void AndGTE(Field field, DateTime value)
        {
            Add(field, ">=", value, false);
        }

        public void AndLTE(Field field, DateTime value)
        {
            Add(field, "<=", value, false);
        }

        /// <summary>
        /// A WHERE condition on the main table's columns; an empty one adds nothing.
        /// </summary>
        public void AndWhere(string where)
        {
            if (!string.IsNullOrWhiteSpace(where))
            {
                _list.Add(new ConditionExpression { Where = where.Trim() });
            }
        }

        /// <summary>
        /// All the other collection's conditions, as one condition in parentheses; an empty one adds nothing.
        /// </summary>
        public void AppendWithParentheses(ConditionExpressionCollection conditions)
        {
            if (conditions != null && conditions.Count > 0)
            {
                _list.Add(new ConditionExpression { Group = conditions.Clone() });
            }
        }

        private void Add(Field field, string op, object value, bool ignoreCase)
        {
            if (field == null)
            {
                throw new ArgumentNullException(nameof(field), "A condition on a field the project doesn't have.");
            }
            _list.Add(new ConditionExpression { Field = field, Operator = op, Value = value is Enum ? Convert.ToInt32(value) : value, IgnoreCase = ignoreCase });
        }

        public ConditionExpressionCollection Clone()
        {
            ConditionExpressionCollection copy = new ConditionExpressionCollection();
            copy._list.AddRange(_list.Select(c => new ConditionExpression
            {
                Field = c.Field, Operator = c.Operator, Value = c.Value, IgnoreCase = c.IgnoreCase, Where = c.Where, Group = c.Group?.Clone()
            }));
            return copy;
        }

        /// <summary>
        /// The conditions as SQL on the main table ("" for none), their values added to values and
        /// named by their place there (@p0, @p1, ...).
        /// </summary>
        public string ToSQL(List<object> values)
        {
            return string.Join(" AND ", _list.Select(c =>
            {
                if (c.Group != null)
                {
                    return "(" + c.Group.ToSQL(values) + ")";
                }
                if (c.Where != null)
                {
                    return "(" + c.Where + ")";
                }
                string column = MqCenUtils.BracketString(c.Field.Name);
                if (c.Value == null)
                {
                    return column + (c.Operator == "=" ? " IS NULL" : " " + c.Operator + " NULL");
                }
                values.Add(c.Value);
                string parameter = "@p" + (values.Count - 1);
                return c.IgnoreCase ? "UPPER(" + column + ") " + c.Operator + " UPPER(" + parameter + ")" : column + " " + c.Operator + " " + parameter;
            }));
        }

        /// <summary>
        /// The conditions for a reader: [SerialNumber] = 'SN1' AND ([Status] = 4).
        /// </summary>
        public string Print()
        {
            return string.Join(" AND ", _list.Select(c => c.Group != null ? "(" + c.Group.Print() + ")" : c.Where != null ? "(" + c.Where + ")" :
                "[" + c.Field.Name + "] " + c.Operator + " " + (c.Value == null ? "NULL" : c.Value is string s ? s.SurroundSingleQuote() : Convert.ToString(c.Value))));
        }
    }
}
