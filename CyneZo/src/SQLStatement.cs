using System;
using System.Collections.Generic;
using System.Linq;
using MqUtilsNET;

namespace CyneZo
{
    public class SQLStatement
    {
        private string _select;
        private string _from;
        private string _where;
        private string _orderBy;
        private string _groupBy;
        private string _having;
        private string _union;
        private string _paging;

        public StatementType SQLStatementType { get; }

        public enum StatementType
        {
            Select = 1,
            Update = 2,
            Insert = 3,
            Delete = 4
        }

        public string Select
        {
            get => _select;
            set
            {
                _select = value;
                // The check is case-sensitive, unlike Where, and the value must not be null.
                if (!_select.Trim().StartsWith("SELECT".Trim()))
                // ReSharper disable once InconsistentNaming
                { _select = "SELECT" + " " + _select; }
            }
        }

        public string From
        {
            get => _from;
            set
            {
                _from = value;
                if (!_from.Trim().StartsWith("FROM".Trim()))
                // ReSharper disable once InconsistentNaming
                { _from = " FROM" + " " + _from; }
            }
        }
        /// <summary>
        /// Only text equal to MqCenUtils.BracketString(table) is matched, and every occurrence is
        /// aliased.
        /// </summary>
        public void AddTableAlias(string table, string alias)
        {
            var tableBracketed = MqCenUtils.BracketString(table);
            From = From.Replace(tableBracketed, tableBracketed + " as " + MqCenUtils.BracketString(alias));
        }
        /// <summary>
        /// Read Write
        /// Ok if set WHERE keyword is missing it is added automatically
        /// </summary>
        public string Where
        {
            get
            {
                // An assigned value that lacks the keyword gets it added when it is read.
                if (!string.IsNullOrEmpty(_where))
                    if (!_where.Trim().StartsWith("WHERE".Trim(), StringComparison.OrdinalIgnoreCase))
                        // ReSharper disable once InconsistentNaming
                    { _where = " WHERE" + " " + _where; }
                return _where;
            }
            set
            {
                // Blank values are ignored, so assigning an empty string does not clear the
                // condition.
                if (!string.IsNullOrWhiteSpace(value))
                {
                    _where = value;
                    if (!_where.Trim().StartsWith("WHERE".Trim(), StringComparison.OrdinalIgnoreCase))
                        // ReSharper disable once InconsistentNaming
                    { _where = " WHERE" + " " + _where; }
                }
            }
        }
        /// <summary>
        /// Returns the where clause without the WHERE keyword
        /// can be used to remove the where condition form an sql statement and append different condition to it
        /// </summary>
        public string WhereClause
        {
            get
            {
                // Only the leading WHERE keyword is removed, in any letter case.
                var whereClause = _where;
                if (!string.IsNullOrWhiteSpace(whereClause))
                    whereClause = RemoveStringFromExpStringStart(whereClause, " WHERE ");
                return whereClause;
            }
        }
        public void AndNotExists(SQLStatement subQuery)
        {
            // The appended text starts with AND, so a condition is expected to be present already.
            Where += " AND NOT EXISTS ( " + subQuery.GetSQL() + ")";
        }
        public void AndExists(SQLStatement subQuery)
        {
            Where += " AND EXISTS ( " + subQuery.GetSQL() + ")";
        }
        /// <summary>
        /// Read Write
        /// Ok if set ORDER BY keyword is missing it is added automatically,
        /// if properly set blank should be done if the ORDER BY to be removed e.g. from Count sql
        /// </summary>
        public string OrderBy
        {
            get => _orderBy;
            set
            {
                _orderBy = value;
                // Blank clears the sort, unlike GroupBy, Having and Union, which keep their old
                // value.
                if (!string.IsNullOrWhiteSpace(value))
                {
                    if (!_orderBy.Trim().StartsWith("ORDER BY".Trim()))
                        // ReSharper disable once InconsistentNaming
                    { _orderBy = " ORDER BY" + " " + _orderBy; }
                }
                else
                    _orderBy = "";
            }
        }
        /// <summary>
        /// Read Write
        /// Ok if GROUP BY keyword is missing it is added automatically
        /// </summary>
        public string GroupBy
        {
            get => _groupBy;
            set
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    _groupBy = value;
                    if (!_groupBy.Trim().StartsWith("GROUP BY".Trim()))
                        // ReSharper disable once InconsistentNaming
                    { _groupBy = " GROUP BY" + " " + _groupBy; }
                }
            }
        }
        /// <summary>
        /// Read Write
        /// Ok if set HAVING keyword is missing it is added automatically
        /// </summary>
        public string Having
        {
            get => _having;
            set
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    _having = value;
                    // No leading space is added here; GetSQL puts a line break before this clause.
                    if (!_having.Trim().StartsWith("HAVING".Trim()))
                        // ReSharper disable once InconsistentNaming
                    { _having = "HAVING" + " " + _having; }
                }
            }
        }
        /// <summary>
        /// Read Write
        /// Ok if set UNION keyword is missing it is added automatically
        /// </summary>
        public string Union
        {
            get => _union;
            set
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    _union = value;
                    if (!_union.Trim().StartsWith("UNION".Trim()))
                        // ReSharper disable once InconsistentNaming
                    { _union = " UNION" + " " + _union; }
                }
            }
        }

        public string Paging
        {
            get => _paging;
            set
            {
                // Blank clears paging. No keyword is added, so the full clause text must be
                // supplied.
                if (!string.IsNullOrWhiteSpace(value))
                {
                    _paging = value;
                }
                else
                    _paging = "";
            }
        }
        public SQLStatement(StatementType statementType)
        {
            SQLStatementType = statementType;
        }
        /// <summary>
        /// Clauses are emitted in a fixed order and unset parts add nothing. Only Select statements
        /// get a leading clause. On an exception the error is logged and the text built so far is
        /// returned.
        /// </summary>
        public string GetSQL()
        {
            var sql = string.Empty;
            try
            {
                switch (SQLStatementType)
                {
                    case StatementType.Select:
                        sql = Select;
                        break;
                }
                sql += "\n" + From;
                sql += "\n" + Where;
                sql += "\n" + GroupBy;
                sql += "\n" + Having;
                sql += "\n" + Union;
                sql += "\n" + OrderBy;
                sql += " " + Paging;
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return sql;
        }
        public SQLStatement GetCountSQL()
        {
            // ORDER BY is cleared because a count needs no sort. GROUP BY is kept, so grouped
            // statements return one count per group.
            var count = Clone();
            count.Select = "COUNT(*) ";
            count.OrderBy = "";
            return count;
        }

        /// <summary>
        /// Paging is not copied. Select and From must already be set, because their setters trim
        /// the value. Copied values already carry their keywords, so no keyword is doubled.
        /// </summary>
        public SQLStatement Clone()
        {
            var cloned = new SQLStatement(SQLStatementType);
            cloned.Select = Select;
            cloned.From = From;
            cloned.Where = Where;
            cloned.OrderBy = OrderBy;
            cloned.GroupBy = GroupBy;
            cloned.Having = Having;
            cloned.Union = Union;
            return cloned;
        }

        /// <summary>
        /// Rows are 1-based and inclusive: fromRow 11, toRow 20 gives OFFSET 10 ROWS FETCH NEXT 10
        /// ROWS ONLY. The range goes after the last sort column because OFFSET/FETCH must follow
        /// ORDER BY.
        /// </summary>
        public SQLStatement GetFetchRangeSQL(int fromRow, int toRow, string sortColumn)
        {
            var rangeFetch = Clone();
            fromRow--;
            toRow--;
            var fetchRange = sortColumn + " OFFSET " + fromRow + " ROWS FETCH NEXT " + (toRow - fromRow + 1) + " ROWS ONLY";
            if (string.IsNullOrEmpty(rangeFetch.OrderBy))
            {
                rangeFetch.OrderBy = fetchRange;
            }
            else
            {
                rangeFetch.OrderBy += ", " + fetchRange;
            }
            return rangeFetch;
        }
        public void MakeTopN(int n)
        {
            // Every "SELECT" in the select text is replaced; n 5 gives "SELECT  TOP 5 ...".
            Select = _select.Replace("SELECT".Trim(),"SELECT" + " " + " TOP " + n);
        }

        public override string ToString()
        {
            return GetSQL();
        }

        //helper methods
        public static string CountColumn(string field)
        {
            return " COUNT(" + field + ") ";
        }

        /// <summary>
        /// this fuction is to be used in inherited class or where ever required from and select clause can be inherited
        /// as it will only append to the where 
        /// </summary>
        /// <param name="whereClauseToAppend">the complete where clause to append as an and condition to all 
        /// conditions in the current where clause</param>
        public void AndToAllWhere(string whereClauseToAppend)
        {
            if (!string.IsNullOrEmpty(whereClauseToAppend))
            {
                whereClauseToAppend = RemoveStringFromExpStringStart(whereClauseToAppend, " WHERE ");
                // Both sides are wrapped in parentheses so an OR inside either one cannot escape
                // the AND.
                if (string.IsNullOrEmpty(WhereClause))
                    Where = VNString.AddParentheses(whereClauseToAppend);
                else
                    Where = VNString.AddParentheses(WhereClause) + " AND " + VNString.AddParentheses(whereClauseToAppend);
            }
        }
        /// <summary>
        /// removes the passed characters from the start of the string
        /// and returns that string else returns the received string if stringToRemoveFromStart 
        /// is not found withing just 5 chars from the start- has been modified to make the point that in new queries
        /// presence of words like DRIV and USAGEDATE do not mean there is a where condition there already 
        /// </summary>
        /// <param name="expression">the expression to search</param>
        /// <param name="stringToRemoveFromStart">the string to search and remove</param>
        /// <returns></returns>
        public static string RemoveStringFromExpStringStart(string expression, string stringToRemoveFromStart)
        {
            var stringToRemoveFromStartTrimmed = stringToRemoveFromStart.Trim();
            // Matching ignores case and removes only the first match, and only when it starts
            // within the first 5 characters. So "  WHERE a=1" loses its keyword, while a WHERE
            // deeper inside a subquery is left alone.
            var removePos = expression.IndexOf(stringToRemoveFromStartTrimmed, StringComparison.InvariantCultureIgnoreCase);
            if (removePos >= 0 && removePos < 5)
                expression = expression.Remove(removePos, stringToRemoveFromStartTrimmed.Length);
            return expression;
        }
    }
}
