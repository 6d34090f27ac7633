/*
 * Builds SQL Server statement text by accumulating fragments in instance strings and joining them
 * on request. A select path fills _select, _from, _where and _orderBy, with GroupBy and Having
 * kept on _sql, and GetSQL or ToString hands them to SQLStatement. Update, delete and insert paths
 * begin with a Start_* call, which sets _sqlStatement and the statement type; set, insert and
 * where helpers then append their clauses, and ToString joins them according to that type. Every
 * condition helper funnels into AndToWhere_Simple or OrToWhere_Simple, which grow one shared
 * _where string from left to right. Starting a new statement replaces _sql and the clause it owns
 * but leaves _where, _orderBy, _set and the insert fragments as they were. Inserts need
 * FinishInsert or FinishInsertMultipleRecords before ToString.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MqUtilsNET;
using System.Data.SqlTypes;
using System.Globalization;
using System.Web;

namespace CyneZo
{
    /// <summary>
    /// Class for creating SQL statements. IN COMMON USE.
    /// </summary>
    public class SQLStatementBuilder
    {
        /// <summary>
        /// Fields start at their initialisers: a Select-type _sql, empty select, from and order
        /// strings, and null where, set and insert strings.
        /// </summary>
        public SQLStatementBuilder()
        { }

        /// <summary>
        /// Multi-Choice values separate by using this value. Means multi-choice field can contain multiple values separated by the charcter below (i.e. value1;value2).
        /// </summary>
        public const char MC_VALUE_DELIMITER = ';';
        /// <summary>
        /// The spaces on both sides let this be appended straight after "SELECT " or a TOP clause
        /// without adding separators.
        /// </summary>
        private const string ALL_FIELDS = " * ";

        /// <summary>
        /// Holds the order-by list without the ORDER BY keyword; Sort builds it and GetSQL passes
        /// it on as SQLStatement.OrderBy.
        /// </summary>
        private string _orderBy = "";
        /// <summary>
        /// Holds " FROM table" plus any join text that AddInnerJoin or AddLeftJoin appends, so
        /// joins must come after the Select call that resets it.
        /// </summary>
        private string _from = "";
        /// <summary>
        /// Holds the complete "SELECT ... field list" text; GetSQL copies it unchanged.
        /// </summary>
        private string _select = "";

        /// <summary>
        /// ToString switches on this object's statement type, and GetSQL reads its GroupBy and
        /// Having. Every Select, SelectAll and Start_* call replaces it, which drops any GroupBy or
        /// Having set before that call.
        /// </summary>
        SQLStatement _sql = new SQLStatement(SQLStatement.StatementType.Select);

        /// <summary>
        /// Only the Select(table, top, distinct, fields) overload reads this flag; SelectAll, the
        /// Start_* methods and the condition helpers always pass table names through BracketColumn.
        /// </summary>
        public bool AutoBracketTableNames { get; set; } = true;

        /// <summary>
        /// Creates a select all field statement from passed table.
        /// </summary>
        public void SelectAll(string table)
        {
            // A top of 0 means the statement gets no TOP clause.
            SelectAll(table, 0);
        }

        /// <summary>
        /// Creates a select all field statement from passed table and return the top records.
        /// </summary>
        public void SelectAll(string table, int top)
        {
            // Example: SelectAll("T", 5) leaves _select as "SELECT  TOP 5 * " and _from as " FROM
            // " plus BracketColumn("T"); any _where or _orderBy from earlier calls is kept.
            _sql = new SQLStatement(SQLStatement.StatementType.Select);
            _select = "SELECT ";
            if (top > 0)
            {
                _select += " TOP " + top;
            }

            _select += ALL_FIELDS;
            _from = " FROM " + BracketColumn(table);
        }

        /// <summary>
        /// Creates a select from statement using a single field.
        /// </summary>
        /// <param name="field">
        /// Field to select
        /// </param>
        /// <param name="table">
        /// Name of Table from which to select data.
        /// </param>
        public void Select(string field, string table)
        {
            // Passes a top of 0, which means no TOP clause.
            Select(field, table, 0);
        }

        /// <summary>
        /// Create a select statement using a single field and return the top records.
        /// </summary>
        /// <param name="field">
        /// Field to select.
        /// </param>
        /// <param name="table">
        /// Name of table from which to select data.
        /// </param>
        /// <param name="top">
        /// Number of records to return.
        /// </param>
        public void Select(string field, string table, int top)
        {
            // The single field becomes a one-element params array, so it goes through the same
            // per-field bracketing rules as a field list.
            Select(table, top, false, field);
        }

        /// <summary>
        /// Creates a select from statement with the given fields from the table.
        /// </summary>
        public void Select(string[] fields, string mainDataTable)
        {
            // Delegates without DISTINCT and without a TOP limit.
            Select(mainDataTable, 0, false, fields);
        }

        /// <summary>
        /// Creates a select statement with the given fields from the table.
        /// </summary>
        /// <param name="mainDataTable">
        /// Table (FROM table)
        /// </param>
        /// <param name="fields">
        /// Fields to be selected.
        /// </param>
        public void Select(string mainDataTable, DeclaredDtsField[] fields)
        {
            // Turns the declared fields into plain names first and then uses the string-array
            // overload.
            Select(DeclaredDtsFieldCollection.GetFieldNames(fields), mainDataTable);
        }

        /// <summary>
        /// Creates a select statement with given fields from the table.
        /// </summary>
        public void Select(string mainDataTable, params string[] fields)
        {
            Select(mainDataTable, 0, false, fields);
        }

        /// <summary>
        /// Creates a select statement from the table and return fields with the top records.
        /// </summary>
        public void Select(string table, int top, params string[] fields)
        {
            // Uses no DISTINCT; a top of 0 or less adds no TOP clause.
            Select(table, top, false, fields);
        }

        /// <summary>
        /// Creates a DISTINCT select statement. i.e. Select distinct [field]...
        /// </summary>
        /// <param name="table">
        /// Table from which data is being selected.
        /// </param>
        /// <param name="top">
        /// Number of records to return.
        /// </param>
        /// <param name="fields">
        /// Fields to return.
        /// </param>
        public void Select(string table, int top, bool distinct, params string[] fields)
        {
            // Replacing _sql here drops any GroupBy or Having from an earlier statement, so
            // SelectDuplicates and GroupBy have to set theirs after this call.
            _sql = new SQLStatement(SQLStatement.StatementType.Select);
            StringBuilder selectClause = new StringBuilder();
            selectClause.Append("SELECT ");

            if (distinct)
            {
                // DISTINCT is written before TOP because that is the order T-SQL requires when
                // both are present.
                selectClause.Append("DISTINCT  ");
            }

            if (top > 0)
            {
                // Example: top 10 with distinct gives "SELECT DISTINCT   TOP 10 " before the field
                // list.
                selectClause.Append(" TOP " + top + " ");
            }

            // A null array selects every column through ALL_FIELDS. An empty array runs the loop
            // zero times and leaves nothing after "SELECT ".
            if (fields != null)
            {
                // The count lets the loop put a comma after every field except the last one.
                int totalSize = fields.Count();
                int currentCount = 0;

                foreach (string field in fields)
                {
                    currentCount++;
                    string _field = field;

                    // A field that contains "(" is treated as an expression, such as COUNT(*), and
                    // kept as written. Any other field still goes through BracketColumn, which has
                    // its own list of expression markers that it leaves alone.
                    if (field.Contains("("))
                    {
                        // i.e. "COUNT(*)", assume don't bracket, otherwise bracket field names
                        _field = field;
                    }
                    else
                    {
                        _field = BracketColumn(field);
                    }

                    // Example: fields A and B give bracketed A + ", " + bracketed B, with no
                    // trailing comma.
                    if (currentCount == totalSize)
                    {
                        selectClause.Append(_field);
                    }
                    else
                    {
                        selectClause.Append(_field + ", ");
                    }
                }
            }
            else
            {
                selectClause.Append(ALL_FIELDS);
            }

            _select = selectClause.ToString();

            // When the flag is off, the table text is used as given. This lets the caller pass an
            // aliased or schema-qualified name that must not be bracketed.
            if (AutoBracketTableNames)
            {
                _from = " FROM " + BracketColumn(table);
            }
            else
            {
                _from = " FROM " + table;
            }
        }

        /// <summary>
        /// Returns an empty string for null, empty or whitespace input. Otherwise the column is
        /// returned unchanged when it contains " AS " or any of the trimmed SQLClause count, sum,
        /// substring or length markers, and in every other case it is passed to
        /// MqCenUtils.BracketString. Table names also go through this method.
        /// </summary>
        public static string BracketColumn(string column)
        {
            string bracketValue = "";

            if (!string.IsNullOrWhiteSpace(column))
            {
                bracketValue = column;
                // These are case-sensitive substring checks, so a lower-case " as " alias does not
                // match and the whole text goes to BracketString.
                if (
                    (column.IndexOf(" AS ") < 0) &&
                    (column.IndexOf(SQLClause.CountColumn.Trim()) < 0) &&
                    (column.IndexOf(SQLClause.Sum.Name.Trim()) < 0) &&
                    (column.IndexOf(SQLClause.Functions.Substring.Trim()) < 0) &&
                    (column.IndexOf(SQLClause.Functions.Len.Trim()) < 0)
                    )
                {
                    // Only plain names reach this call; aliased or aggregated expressions skip it
                    // so their SQL syntax stays intact.
                    bracketValue = MqUtilsNET.MqCenUtils.BracketString(column);
                }
            }

            return bracketValue;
        }

        /// <summary>
        /// Creates an IN query for the query using the field passed and the values. For example if following is passed
        /// field = "RecNo"
        /// values = 200,300,400
        /// Then the resulting where clause will be: RecNo IN (200, 300, 400)
        /// </summary>
        public void AddINCondition(string field, IEnumerable<int> values)
        {
            // "RecNo IN (200,300, 400)
            if (values.Count() > 0)
            {
                // Example: field "RecNo" with values 200 and 300 appends BracketColumn("RecNo") +
                // " IN ( 200,300)". An empty sequence adds no condition, and a null sequence
                // throws at Count().
                string whereIN = BracketColumn(field) + " IN ( ";
                whereIN += String.Join(",", values);

                whereIN += ")";

                AndToWhere_Simple(whereIN);
            }
        }

        /// <summary>
        /// Each value goes through SurroundSingleQuote and the results are joined with commas.
        /// Count() and ElementAt run again on every pass, so a lazily produced sequence is
        /// enumerated repeatedly.
        /// </summary>
        public void AddINCondition(string field, IEnumerable<string> values)
        {
            // "RecNo IN (200,300, 400)
            if (values.Count() > 0)
            {
                string whereIN = BracketColumn(field) + " IN ( ";

                for (int stringIndex = 0; stringIndex < values.Count(); stringIndex++)
                {
                    string val = values.ElementAt(stringIndex);
                    whereIN += val.SurroundSingleQuote();
                    // Leaving out the comma after the last element keeps the list well formed, for
                    // example 'a','b'.
                    if (stringIndex != (values.Count() - 1))
                    {
                        whereIN += ",";
                    }
                }

                whereIN += ")";

                AndToWhere_Simple(whereIN);
            }
        }

        /// <summary>
        /// Builds the same quoted, comma-separated list as the string IN overload but negates it.
        /// An empty list adds nothing, which leaves the rows unfiltered rather than excluding none.
        /// </summary>
        public void AddNotINCondition(string field, IList<string> values)
        {
            // "RecNo NOT IN (200,300, 400)
            if (values.Count > 0)
            {
                string whereIN = BracketColumn(field) + " NOT IN ( ";
                for (int i = 0; i < values.Count; i++)
                {
                    string val = values[i];
                    whereIN += val.SurroundSingleQuote();
                    if (i != (values.Count - 1))
                    {
                        whereIN += ",";
                    }
                }

                whereIN += ")";

                AndToWhere_Simple(whereIN);
            }
        }

        public void Select(DeclaredDtsField dtsField, string table)
        {
            Select(dtsField.Name, table);
        }

        /// <summary>
        /// Adds IN Condition for single value across multiple columns. i.e value can be in first col or second col or third col.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="list"></param>
        public void AddINValueMultipleColumns(string value, List<DeclaredDtsField> list)
        {
            // Reverses the usual IN: the literal value is tested against a list of columns, so a
            // row matches when any of the given columns equals it. Nothing is added for a blank
            // value or an empty or null list.
            if (!string.IsNullOrWhiteSpace(value) && list?.Count > 0)
            {
                // Single quotes are doubled before wrapping. Example: value O'Neil with fields A
                // and B gives 'O''Neil' IN (bracketed A,bracketed B).
                string quotedString = string.Format("'{0}'", value.Replace("'", "''"));
                string columns = string.Join(",", list.Select(f => BracketColumn(f.Name)));
                string sql = string.Format("{0} IN ({1})", quotedString, columns);
                // The generated fragment is written to the debug log before it joins the where
                // clause.
                MqEventLog.LogInformationDebug(string.Format("sql created:{0}", sql));
                this.AndToWhere_Simple(sql);
            }
        }

        /// <summary>
        /// Creates an NOT IN query for the query using the field passed and the values. For example if following is passed
        /// field = "RecNo"
        /// values = 200,300,400
        /// Then the resulting where clause will be: RecNo NOT IN (200, 300, 400)
        /// </summary>
        /// <param name="field">
        /// Field on which NOT IN is created.
        /// </param>
        /// <param name="values">
        /// Values to use to create NOT IN query.
        /// </param>
        public void AddNotINCondition(string field, IList<int> values)
        {
            // "RecNo NOT IN (200,300, 400)
            if (values.Count > 0)
            {
                // Integers go into the list without quotes. Example: 1, 2 gives bracketed field +
                // " NOT IN ( 1,2)".
                string whereIN = BracketColumn(field) + " NOT IN ( ";
                for (int i = 0; i < values.Count; i++)
                {
                    int val = values[i];
                    whereIN += val;
                    if (i != (values.Count - 1))
                    {
                        whereIN += ",";
                    }
                }

                whereIN += ")";
                AndToWhere_Simple(whereIN);
            }
        }

        /// <summary>
        /// The AND variant appends the test as written; the OR variants wrap it in parentheses
        /// through OrToWhere_Simple.
        /// </summary>
        public void AddCondition_IsNull(string field)
        {
            AndToWhere_Simple(BracketColumn(field) + " IS NULL ");
        }

        public void ORCondition_IsNull(string field)
        {
            OrToWhere_Simple(BracketColumn(field) + " IS NULL ");
        }

        public void ORCondition_IsNotNull(string field)
        {
            OrToWhere_Simple(BracketColumn(field) + " IS NOT NULL ");
        }

        public void AddCondition_IsNull(DeclaredDtsField field)
        {
            AddCondition_IsNull(field.Name);
        }

        public void AddCondition_IsNotNull(string field)
        {
            AndToWhere_Simple(BracketColumn(field) + " IS NOT NULL ");
        }

        public void AndCondition_IsNotNullNorEmpty(string field)
        {
            // Trims spaces from both ends and turns NULL into '' so that NULL, empty and
            // space-only values all fail the test.
            AndToWhere_Simple(" ISNULL(LTRIM(RTRIM(" + BracketColumn(field) + " )), '') <> '' ");
        }

        public void AndCondition_IsNullOrValue(string field, int value)
        {
            // Substitutes value for NULL so the row matches when the column is NULL or equals
            // value. Example: value 5 gives " ISNULL(col, 5) = 5 ".
            AndToWhere_Simple(" ISNULL(" + BracketColumn(field) + ", " + value + ") = " + value + " ");
        }

        public void AndCondition_IsNullOrValue(string field, string value)
        {
            // String form of the NULL-or-value test; both copies of value are quoted through
            // SurroundSingleQuote.
            AndToWhere_Simple(" ISNULL(" + BracketColumn(field) + ", " + value.SurroundSingleQuote() + ") = " + value.SurroundSingleQuote() + " ");
        }

        public void OrCondition_IsNotNullNorEmpty(string field)
        {
            // Same blank test as the AND variant, joined with OR and enclosed in parentheses.
            OrToWhere_Simple(" ISNULL(LTRIM(RTRIM(" + BracketColumn(field) + " )), '') <> '' ");
        }

        public void AddCondition_IsNotNull(DeclaredDtsField field)
        {
            AddCondition_IsNotNull(field.Name);
        }

        /// <summary>
        /// Values : can be INT, STRING, DECIMAL, DATETIME
        /// </summary>
        public void AddINCondition(string field, SQLStatementBuilder subQuery)
        {
            if (subQuery != null)
            {
                // The nested builder is rendered with its own ToString, so its statement type
                // decides what text goes inside the parentheses.
                AddINCondition(field, subQuery.ToString());
            }
        }

        public void AddINCondition(string field, string subQuery)
        {
            // A null or empty subquery adds nothing. Otherwise the text is placed inside IN ( ...
            // ) unchanged.
            if (!string.IsNullOrEmpty(subQuery))
            {
                string whereIN = BracketColumn(field) + " IN ( " + subQuery + ")";
                AndToWhere_Simple(whereIN);
            }
        }

        public void AddINSubquery(string tableName, string field, string subQuery)
        {
            if (!string.IsNullOrEmpty(subQuery))
            {
                // Qualifies the column with its bracketed table name, for example bracketed T +
                // "." + bracketed F + " IN ( ... )".
                string whereIN = BracketColumn(tableName) + "." + BracketColumn(field) + " IN ( " + subQuery + ")";
                AndToWhere_Simple(whereIN);
            }
        }

        public void AddInnerJoin(string joinTable, string joinCondition)
        {
            // The join table and the condition are appended as given, without bracketing, so the
            // caller supplies valid SQL for both.
            _from += " INNER JOIN " + joinTable + " ON " + joinCondition;
        }

        public void AddLeftJoin(string joinTable, string joinCondition)
        {
            _from += " LEFT JOIN " + joinTable + " ON " + joinCondition;
        }

        public void ORINCondition(string field, SQLStatementBuilder subQuery)
        {
            // OR SM_RecNo IN (select SM_RecNo from SM_003 WHERE SM_RecNo = 30000193)

            if (subQuery != null)
            {
                // Renders the nested builder and ORs the IN test into the where clause, wrapped in
                // parentheses by OrToWhere_Simple.
                string whereIN = BracketColumn(field) + " IN ( " + subQuery.ToString() + ")";
                OrToWhere_Simple(whereIN);
            }
        }

        public void ORNotINCondition(DeclaredDtsField field, SQLStatementBuilder subQuery)
        {
            if (subQuery != null)
            {
                // OR-joined NOT IN against the nested builder's rendered text; a null builder adds
                // nothing.
                string whereNotIN = BracketColumn(field.Name) + " NOT IN ( " + subQuery.ToString() + ")";
                OrToWhere_Simple(whereNotIN);
            }
        }

        public void AddLikeCondition(DeclaredDtsField field, string value, bool addWildcards = false)
        {
            AddLikeCondition(field.Name, value, addWildcards);
        }

        public void AddLikeCondition(string field, string value, bool addWildcards)
        {
            if (addWildcards)
            {
                // Wildcards are added before quoting, so "abc" becomes '%abc%'. Without them the
                // caller's own % or _ characters decide the pattern.
                value = "%" + value + "%";
            }

            AndToWhere_Simple(BracketColumn(field) + " Like " + value.SurroundSingleQuote());
        }

        public void AddNotLikeCondition(string field, string value, bool addWildcards)
        {
            if (addWildcards)
            {
                value = "%" + value + "%";
            }

            AndToWhere_Simple(BracketColumn(field) + " NOT Like " + value.SurroundSingleQuote());
        }

        public void AddEqualCondition(string field, string value)
        {
            AddEqualCondition(field, value, false);
        }

        public void AddCondition_MatchNumericValue(string searchField, string value,
            bool joinPreviousConditionWithAND = true)
        {
            // Strips leading zeros from the column before comparing. PATINDEX finds the first
            // character that is not '0', and appending '.' gives an all-zero value a position past
            // its end. Example: '00120' gives position 3 and SUBSTRING yields '120'; '000' gives
            // position 4 and yields ''. The value is compared as given, so it needs no leading
            // zeros of its own to match.
            string searchFieldToCompareSubStr = " SUBSTRING(" + BracketColumn(searchField) + ", PATINDEX('%[^0]%', " +
                                                BracketColumn(searchField) + "+ '.'), LEN(" +
                                                BracketColumn(searchField) + ")) ";
            // The value is quoted, so the comparison is between strings and not numbers.
            string compareCondition = searchFieldToCompareSubStr + " = " + value.SurroundSingleQuote();

            // The default joins with AND; false joins with OR and wraps the comparison in
            // parentheses.
            if (joinPreviousConditionWithAND)
            {
                AndToWhere_Simple(compareCondition);
            }
            else
            {
                OrToWhere_Simple(compareCondition);
            }
        }

        public void AddCondition_MatchNumericValueTwoFields(string field1, string field2,
            bool joinPreviousConditionWithAND = true)
        {
            // Applies the same leading-zero stripping to both columns, so '007' and '7' in the two
            // fields compare equal.
            string searchFieldToCompareSubStr = " SUBSTRING(" + BracketColumn(field1) + ", PATINDEX('%[^0]%', " +
                                                BracketColumn(field1) + "+ '.'), LEN(" + BracketColumn(field1) + ")) ";
            string searchField2ToCompareSubStr = " SUBSTRING(" + BracketColumn(field2) + ", PATINDEX('%[^0]%', " +
                                                 BracketColumn(field2) + "+ '.'), LEN(" + BracketColumn(field2) + ")) ";
            string compareCondition = searchFieldToCompareSubStr + " = " + searchField2ToCompareSubStr;

            if (joinPreviousConditionWithAND)
            {
                AndToWhere_Simple(compareCondition);
            }
            else
            {
                OrToWhere_Simple(compareCondition);
            }
        }

        public void AddCondition_MCFieldHasValue(string field, string value)
        {
            // ANDs the four-pattern multi-choice test built by GetCondition_MultiChoiceHasValue.
            AndToWhere_Simple(GetCondition_MultiChoiceHasValue(field, value));
        }

        public void AddEqualCondition(string field, string value, bool caseInsensitiveMatch)
        {
            string _fieldName = BracketColumn(field);
            if (caseInsensitiveMatch)
            {
                // The value is upper-cased in .NET and the column with SQL UPPER(), so the match
                // does not depend on the column's collation.
                value = value.ToUpper();
                _fieldName = " UPPER(" + BracketColumn(field) + ")";
            }

            AndToWhere_Simple(_fieldName + " = " + value.SurroundSingleQuote());
        }

        /// <summary>
        /// Adds condition field1 = field2
        /// </summary>
        /// <param name="field1"></param>
        /// <param name="field2"></param>
        public void AndFieldEqualsField(string field1, string field2)
        {
            // Both sides are column names, so the condition compares two columns and involves no
            // literal.
            AndToWhere_Simple(BracketColumn(field1) + " = " + BracketColumn(field2));
        }

        public void AddEqualCondition(string field, DateTime value)
        {
            // The date goes through FormatDate, which clamps early values and writes an ODBC
            // timestamp literal.
            AndToWhere_Simple(BracketColumn(field) + " = " + FormatDate(value));
        }

        public void AddEqualCondition(string field, int value)
        {
            AndToWhere_Simple(BracketColumn(field) + " = " + value);
        }

        public void AddEqualCondition(string tableName, string field, int value)
        {
            AndToWhere_Simple(BracketColumn(tableName) + "." + BracketColumn(field) + " = " + value);
        }

        public void AddEqualCondition(string field, decimal value)
        {
            // Invariant culture guarantees a '.' decimal separator whatever the current culture
            // is.
            AndToWhere_Simple(BracketColumn(field) + " = " + value.ToString(CultureInfo.InvariantCulture));
        }

        public void AddEqualCondition(string field, bool value)
        {
            // Booleans are written as 1 or 0 so they can be compared with bit columns.
            int valueOfBool = 0;
            if (value)
            {
                valueOfBool = 1;
            }

            AndToWhere_Simple(BracketColumn(field) + " = " + valueOfBool);
        }

        public void AddEqualConditionOR(string field, int value)
        {
            // OR variants wrap each comparison in parentheses but do not group it with the
            // conditions already in the where clause.
            OrToWhere_Simple(BracketColumn(field) + " = " + value);
        }

        public void AddEqualConditionOR(string field, string value)
        {
            OrToWhere_Simple(BracketColumn(field) + " = " + value.SurroundSingleQuote());
        }

        public void AddEqualConditionOR(string field, decimal value)
        {
            OrToWhere_Simple(BracketColumn(field) + " = " + value.ToString(CultureInfo.InvariantCulture));
        }

        public void AddEqualConditionOR(DeclaredDtsField field, string name)
        {
            AddEqualConditionOR(field.Name, name);
        }

        public void AddNotEqualConditionOR(string field, int value)
        {
            OrToWhere_Simple(BracketColumn(field) + " <> " + value);
        }

        public void AddNotEqualConditionOR(string field, string value)
        {
            // Brackets the field and quotes the value here, then hands both to the _Special
            // variant, which appends them as given.
            AddNotEqualConditionOR_Special(BracketColumn(field), value.SurroundSingleQuote());
        }

        public void AddNotEqualConditionOR_Special(string field, string value)
        {
            // Neither argument is bracketed or quoted, so callers pass ready-made SQL text on both
            // sides.
            OrToWhere_Simple(field + " <> " + value);
        }

        public void AddEqualCondition(DeclaredDtsField field, string value)
        {
            AddEqualCondition(field.Name, value);
        }

        public void AddEqualCondition(DeclaredDtsField field, int value)
        {
            AddEqualCondition(field.Name, value);
        }

        public void AddNotEqualCondition(string field, string value)
        {
            // Quotes the value with SurroundSingleQuote and ANDs the inequality.
            AndToWhere_Simple(BracketColumn(field) + " <> " + value.SurroundSingleQuote());
        }

        public void AddNotEqualCondition(string field, int value)
        {
            AndToWhere_Simple(BracketColumn(field) + " <> " + value);
        }

        public void AddNotEqualCondition(DeclaredDtsField field, int value)
        {
            AddNotEqualCondition(field.Name, value);
        }

        public void AddNotEqualCondition(DeclaredDtsField field, string value)
        {
            AddNotEqualCondition(field.Name, value);
        }

        public void AddNotEqualCondition_Special(string field, string value)
        {
            // AND counterpart of AddNotEqualCondition_Special; both sides are used exactly as
            // passed.
            AndToWhere_Simple(field + " <> " + value);
        }

        public void AddLTCondition(string field, DateTime value)
        {
            // Strict less-than against the FormatDate literal; fractional seconds are already
            // dropped from that literal.
            AndToWhere_Simple(BracketColumn(field) + " < " + FormatDate(value));
        }

        public void AddLTConditionOR(string field, DateTime value)
        {
            OrToWhere_Simple(BracketColumn(field) + " < " + FormatDate(value));
        }

        public void AddLTCondition(string field, int value)
        {
            AndToWhere_Simple(BracketColumn(field) + " < " + value);
        }

        public void AddLTCondition(string field1, string field2)
        {
            // Compares two columns, both bracketed.
            AndToWhere_Simple(BracketColumn(field1) + " < " + BracketColumn(field2));
        }

        public void AddLTECondition(string field, DateTime value)
        {
            AndToWhere_Simple(BracketColumn(field) + " <= " + FormatDate(value));
        }

        public void AddLTECondition(DeclaredDtsField field, DateTime value)
        {
            AddLTECondition(field.Name, value);
        }

        public void AddGTCondition(string field, int value)
        {
            AndToWhere_Simple(BracketColumn(field) + " > " + value);
        }

        public void AddGTCondition(string field, string field2)
        {
            // This overload compares two columns; the int and DateTime overloads compare against a
            // literal.
            AndToWhere_Simple(BracketColumn(field) + " > " + BracketColumn(field2));
        }

        public void AddGTCondition(DeclaredDtsField field, int value)
        {
            AddGTCondition(field.Name, value);
        }

        public void AddGTCondition(DeclaredDtsField field, DeclaredDtsField field2)
        {
            AddGTCondition(field.Name, field2.Name);
        }

        public void AddGTCondition(string field, DateTime value)
        {
            AndToWhere_Simple(BracketColumn(field) + " > " + FormatDate(value));
        }

        public void AddGTECondition(string field, int value)
        {
            AndToWhere_Simple(BracketColumn(field) + " >= " + value);
        }

        public void AddGTECondition(DeclaredDtsField field, DateTime value)
        {
            // Forces bracketing of the declared field's name.
            AddGTECondition(field.Name, value, true);
        }

        public void AddGTECondition(string field, DateTime value, bool bracketField = true)
        {
            // Passing false lets the caller compare an expression, for example a CAST, without it
            // being bracketed.
            string fieldOrBracketedField = field;
            if (bracketField)
            {
                fieldOrBracketedField = BracketColumn(field);
            }

            AndToWhere_Simple(fieldOrBracketedField + " >= " + FormatDate(value));
        }

        public void AddGTECondition(string tableName, string field, DateTime value, bool bracketField = true)
        {
            // Qualifies the column with its bracketed table name before comparing.
            AndToWhere_Simple(
                BracketColumn(tableName) + "." + BracketColumn(field) + " >= " + FormatDate(value));
        }

        public void AddLTECondition(DeclaredDtsField field, TimeSpan value)
        {
            AddLTECondition(field.Name, value);
        }

        public void AddLTECondition(string field, TimeSpan value)
        {
            // TimeSpan.ToString() writes its constant format, for example 08:30:00, and CAST AS
            // TIME compares only the time of day.
            AndToWhere_Simple(" CAST(" + BracketColumn(field) + " AS TIME)  <= " + value.ToString().SurroundSingleQuote());
        }

        public void AddGTECondition(DeclaredDtsField field, TimeSpan value)
        {
            AddGTECondition(field.Name, value);
        }

        public void AddGTECondition(string field, TimeSpan value)
        {
            // Time-of-day lower bound; pairs with the TimeSpan AddLTECondition to express a time
            // window.
            AndToWhere_Simple(" CAST(" + BracketColumn(field) + " AS TIME)  >= " + value.ToString().SurroundSingleQuote());
        }

        public void AddLTECondition(string field, int value)
        {
            AndToWhere_Simple(BracketColumn(field) + " <= " + value);
        }

        /// <summary>
        /// Joins with a bare AND and adds no parentheses. Mixing it with OrToWhere_Simple gives
        /// left-to-right text in which AND binds tighter: AND a, OR b, AND c yields "a OR (b) AND
        /// c", evaluated as a OR ((b) AND c). AndToAllWhere groups the existing clause instead.
        /// </summary>
        public void AndToWhere_Simple(string appendToWhere)
        {
            if (!string.IsNullOrEmpty(_where))
            {
                _where += " AND ";
            }

            _where += appendToWhere;
        }

        public static string As(string expression, string alias)
        {
            string result = string.Empty;
            // A result is built when either part is non-blank. Only when both are blank does it
            // log an error and return an empty string.
            if (!string.IsNullOrWhiteSpace(expression) || !string.IsNullOrWhiteSpace(alias))
            {
                result = string.Format("{0} AS {1}", expression, alias);
            }
            else
            {
                MqEventLog.LogError("As couldn't be created right");
            }

            return result;
        }

        /// <summary>
        /// Wraps each OR operand in parentheses so that an operand containing its own AND stays
        /// grouped.
        /// </summary>
        private void OrToWhere_Simple(string appendToWhere)
        {
            if (!string.IsNullOrEmpty(_where))
            {
                _where += " OR ";
            }

            _where += "(" + appendToWhere + ")";
        }

        /// <summary>
        /// Null until the first condition; the Where property adds the "WHERE " keyword only when
        /// it is non-empty.
        /// </summary>
        string _where;

        /// <summary>
        /// Holds " SET a = x, b = y" for updates; ToString emits the update only when this is
        /// non-empty.
        /// </summary>
        string _set;
        /// <summary>
        /// The first call writes " SET " and later calls write ", ", so every set helper calls this
        /// just before appending its own assignment.
        /// </summary>
        private void PrepareSetClause()
        {
            if (!string.IsNullOrEmpty(_set))
            {
                _set += ", ";
            }
            else
            {
                _set = " SET ";
            }
        }

        /// <summary>
        /// Holds the statement head written by Start_Delete, Start_Update or Start_Insert, plus
        /// anything the Finish methods append.
        /// </summary>
        string _sqlStatement;
        string _insertFields;
        string _insertValues;

        /// <summary>
        /// The first field opens the list with " ( " and later fields add ", "; FinishInsert
        /// supplies the closing parenthesis.
        /// </summary>
        private void PrepareInsertFieldClause()
        {
            if (!string.IsNullOrEmpty(_insertFields))
            {
                _insertFields += ", ";
            }
            else
            {
                _insertFields = " ( ";
            }
        }

        /// <summary>
        /// Opens " VALUES ( " on the first value; this must stay in step with
        /// PrepareInsertFieldClause so that column and value counts match.
        /// </summary>
        private void PrepareInsertValuesClause()
        {
            if (!string.IsNullOrEmpty(_insertValues))
            {
                _insertValues += ", ";
            }
            else
            {
                _insertValues = " VALUES ( ";
            }
        }

        public void Start_Delete(string table, int batchSize = 0)
        {
            _sql = new SQLStatement(SQLStatement.StatementType.Delete);
            string TOP = "";
            if (batchSize > 0)
            {
                // Example: Start_Delete("T", 500) writes "DELETE  TOP(500)  FROM  " + bracketed T;
                // a batch size of 0 or less deletes without a limit.
                TOP = " TOP(" + batchSize + ") ";
            }

            _sqlStatement = "DELETE " + TOP + " FROM  " + BracketColumn(table);
        }

        public void Start_Update(string table)
        {
            _sql = new SQLStatement(SQLStatement.StatementType.Update);
            // Only switches the type and writes the head; conditions added before this call stay
            // in _where.
            _sqlStatement = "UPDATE  " + BracketColumn(table);
        }

        public void Start_Insert(string table)
        {
            _sql = new SQLStatement(SQLStatement.StatementType.Insert);
            // Writes "INSERT" directly followed by the table; T-SQL treats INTO as optional.
            _sqlStatement = "INSERT  " + BracketColumn(table);
        }

        public void AddInsertField(string field, int value)
        {
            AddInsertFieldCommon(field, value.ToString());
        }

        public void AddInsertField(string field, decimal value)
        {
            // Invariant culture keeps '.' as the decimal separator in the values list.
            AddInsertFieldCommon(field, value.ToString(CultureInfo.InvariantCulture));
        }

        public void AddInsertField(string field, DateTime value)
        {
            AddInsertFieldCommon(field, FormatDate(value));
        }

        void AddInsertFieldCommon(string field, string value)
        {
            // A null value skips both the column and the value, so the two lists never get out of
            // step.
            if (value != null)
            {
                PrepareInsertFieldClause();
                _insertFields += BracketColumn(field);

                PrepareInsertValuesClause();
                _insertValues += value;
            }
        }

        /// <summary>
        /// Appends one complete row tuple per call. The first call opens " VALUES (" and later
        /// calls start with ", (", each row closing with ") ". Example: (1, "a", null, true) adds
        /// 1, the quoted a, NULL and 1. Blank strings become NULL as well.
        /// </summary>
        public void AddInsertFieldValues(params object[] values)
        {
            if (values != null && values.Count() > 0)
            {
                // A row tuple started by AddInsertField would not be closed before this one, so
                // this method is paired with AddInsertFields and FinishInsertMultipleRecords.
                if (!string.IsNullOrEmpty(_insertValues))
                {
                    _insertValues += ", (";
                }
                else
                {
                    _insertValues = " VALUES (";
                }

                string valuesToAppend = "";
                foreach (object value in values)
                {
                    if (!string.IsNullOrEmpty(valuesToAppend))
                    {
                        valuesToAppend += ", ";
                    }

                    string _value = "";
                    if (value is DateTime)
                    {
                        _value = FormatDate((DateTime) value);
                    }

                    if (value is string)
                    {
                        if (!string.IsNullOrWhiteSpace((string)value))
                        {
                            _value = ((string) value).SurroundSingleQuote();
                        }
                        else
                        {
                            _value = "NULL";
                        }
                    }

                    if(value is int)
                    {
                        _value = ((int)value).ToString();
                    }

                    if (value is decimal)
                    {
                        _value = ((decimal)value).ToString(CultureInfo.InvariantCulture);
                    }

                    if (value is bool)
                    {
                        _value = (bool)value ? "1" : "0";
                    }

                    if(value == null)
                    {
                        _value = "NULL";
                    }
                    
                    valuesToAppend += _value;
                }

                _insertValues += valuesToAppend + ") ";
            }
        }

        /// <summary>
        /// Replaces the whole column list with " ( A,B) ", already closed and with names as given.
        /// Example: AddInsertFields("A","B") and two AddInsertFieldValues calls, finished with
        /// FinishInsertMultipleRecords, give " ( A,B)   VALUES (1, 2) , (3, 4) ".
        /// </summary>
        public void AddInsertFields(params string[] fieldNames)
        {
            if (fieldNames != null && fieldNames.Count() > 0)
            {
                _insertFields = string.Format(" ( {0}) ", string.Join(",", fieldNames));
            }
        }

        public void AddInsertField(string field, string value)
        {
            AddInsertFieldCommon(field, value.SurroundSingleQuote());
        }

        /// <summary>
        /// Sends each entry to the typed AddInsertField overload that matches its runtime type.
        /// Null values and other types are logged and skipped, and an exception is logged and
        /// swallowed, so entries added before the failure stay in the statement.
        /// </summary>
        public void AddInsertField(Dictionary<string, object> insertFields)
        {
            try
            {
                foreach (KeyValuePair<string, object> fieldAndvalue in insertFields)
                {
                    object value = fieldAndvalue.Value;
                    switch (value)
                    {
                        case string v:
                            AddInsertField(fieldAndvalue.Key, v);
                            break;
                        case int v:
                            AddInsertField(fieldAndvalue.Key, v);
                            break;
                        case bool v:
                            AddInsertField(fieldAndvalue.Key, v);
                            break;
                        case DateTime v:
                            AddInsertField(fieldAndvalue.Key, v);
                            break;
                        case decimal v:
                            AddInsertField(fieldAndvalue.Key, v);
                            break;
                        default:
                            MqEventLog.LogError("Unsupported type" +
                                                string.Format("field:{0}:{1}", fieldAndvalue.Key,
                                                    fieldAndvalue.Value));
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        public void AddInsertField(string field, bool value)
        {
            string boolValue = "";
            if (value)
            {
                // True is written as 1 and false as 0, matching how bit columns take literal
                // values.
                boolValue = 1.ToString();
            }
            else
            {
                boolValue = 0.ToString();
            }

            AddInsertFieldCommon(field, boolValue);
        }

        public void FinishInsert()
        {
            // Closes the column list and the single values tuple. Example: fields A=1 and B=2 on
            // table T give "INSERT  " + bracketed T + " ( " + bracketed A + ", " + bracketed B +
            // ")  VALUES ( 1, 2) ".
            _sqlStatement += _insertFields + ") " + _insertValues + ") ";
        }

        public void FinishInsertMultipleRecords()
        {
            // Adds no closing parentheses, because AddInsertFields and AddInsertFieldValues close
            // their own lists.
            _sqlStatement += _insertFields + " " + _insertValues;
        }

        public void AddUpdateSet(string field, string value)
        {
            // A null value adds nothing, while an empty string still sets the column to ''.
            if (value != null)
            {
                PrepareSetClause();
                _set += BracketColumn(field) + " = " + value.SurroundSingleQuote();
            }
        }


        public void AddUpdateSet_Expression(string field, string expression)
        {
            // The expression is used as given, for example GETDATE(), while the field name is
            // still bracketed.
            if (!string.IsNullOrEmpty(expression))
            {
                PrepareSetClause();
                _set += BracketColumn(field) + " = " + expression;
            }
        }

        public void AddUpdateSet_AddFields(string fieldToSet, string field1, string field2)
        {
            if (!string.IsNullOrEmpty(fieldToSet) && !string.IsNullOrEmpty(field1) && !string.IsNullOrEmpty(field2))
            {
                PrepareSetClause();
                // Example: fieldToSet C with A and B gives bracketed C = bracketed A+bracketed B;
                // nothing is added if any name is empty.
                _set += BracketColumn(fieldToSet) + " = " + BracketColumn(field1) + "+" + BracketColumn(field2);
            }
        }

        public void AddUpdateSet_Append_Top(string field, string value)
        {
            if (value != null)
            {
                PrepareSetClause();
                // Prepends the value; ISNULL makes a NULL column become just the value instead of
                // NULL.
                _set += BracketColumn(field) + " = " + value.SurroundSingleQuote() + " + ISNULL(" +
                        BracketColumn(field) + ", '' ) ";
            }
        }

        public void AddUpdateSet_Append_Bottom(string field, string value)
        {
            if (value != null)
            {
                PrepareSetClause();
                // Appends the value after the current text, again treating NULL as ''.
                _set += BracketColumn(field) + " =  ISNULL(" + BracketColumn(field) + ", '' ) + " +
                        value.SurroundSingleQuote();
            }
        }

        public void AddUpdateSet_Replace(string field, string searchValue, string replaceWithValue)
        {
            if (searchValue != null && replaceWithValue != null)
            {
                PrepareSetClause();
                // Replaces every occurrence of searchValue in the column; a null search or
                // replacement value adds nothing.
                _set += BracketColumn(field) + " =  REPLACE(" + BracketColumn(field) + " , " +
                        searchValue.SurroundSingleQuote() + " , " + replaceWithValue.SurroundSingleQuote() + ") ";
            }
        }

        public void AddUpdateSet_IncreaseBy(string field, int increaseBy)
        {
            if (!string.IsNullOrWhiteSpace(field))
            {
                PrepareSetClause();
                // A negative increaseBy decrements; a blank field name adds nothing.
                _set += BracketColumn(field) + " = " + BracketColumn(field) + " + " + increaseBy;
            }
        }

        /// <summary>
        /// Validation by column names, for some tables, non applicable column are passed, in that case we ignore validation.
        /// </summary>
        /// <param name="field"></param>
        /// <param name="value"></param>
        /// <param name="validFields"></param>
        public void AddUpdateSet(string field, string value, string[] validFields)
        {
            if (ShouldAddField(field, validFields))
            {
                AddUpdateSet(field, value);
            }
        }


        public void AddUpdateSet(string field, int value)
        {
            // Unlike the string overload there is no null check, since an int always has a value.
            PrepareSetClause();
            _set += BracketColumn(field) + " = " + value;
        }

        public void AddUpdateSet(string field, decimal value)
        {
            PrepareSetClause();
            _set += BracketColumn(field) + " = " + value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A null or empty list allows every field. Otherwise the field must match one entry
        /// exactly, with case-sensitive array Contains.
        /// </summary>
        private bool ShouldAddField(string field, string[] validFields)
        {
            bool addQueryField = false;
            if (validFields == null || validFields.Length == 0)
            {
                addQueryField = true;
            }
            else
            {
                if (validFields.Contains(field))
                {
                    addQueryField = true;
                }
            }

            return addQueryField;
        }

        public void AddUpdateSet(string field, int value, string[] validFields)
        {
            if (ShouldAddField(field, validFields))
            {
                AddUpdateSet(field, value);
            }
        }

        public void AddUpdateSet(string field, DateTime value)
        {
            PrepareSetClause();
            _set += BracketColumn(field) + " = " + FormatDate(value);
        }

        public void AddUpdateSet(string field, bool value)
        {
            int valueOfBool = 0;
            if (value)
            {
                valueOfBool = 1;
            }

            // Reuses the int overload, so true is written as 1 and false as 0.
            AddUpdateSet(field, valueOfBool);
        }

        public void AddUpdateSet(string field, bool value, string[] validFields)
        {
            if (ShouldAddField(field, validFields))
            {
                AddUpdateSet(field, value);
            }
        }

        /// <summary>
        /// Clamps anything earlier than SqlDateTime.MinValue up to that value, the earliest that a
        /// SQL Server datetime accepts. It then writes an ODBC {ts '...'} literal with a 24-hour
        /// clock and whole seconds, dropping fractional seconds.
        /// </summary>
        private string FormatDate(DateTime value)
        {
            if (value < SqlDateTime.MinValue.Value)
            {
                value = SqlDateTime.MinValue.Value;
            }

            string formattedValue = value.ToString("yyyy-MM-dd HH:mm:ss");
            return "{ts '" + formattedValue + "' }";
        }

        public void AddUpdateSetToNull(string field)
        {
            PrepareSetClause();
            _set += BracketColumn(field) + " = NULL";
        }

        /// <summary>
        /// Selects are built through SQLStatement. An update with no SET assignments returns only
        /// the head and ignores _where. Delete and insert append Where, which is empty when there
        /// are no conditions. Lines are separated with "\n".
        /// </summary>
        public override string ToString()
        {
            string query = _sqlStatement;
            switch (_sql.SQLStatementType)
            {
                case SQLStatement.StatementType.Select:
                    query = GetSQL().GetSQL();
                    break;
                case SQLStatement.StatementType.Update:
                    if (!string.IsNullOrEmpty(_set))
                    {
                        query = _sqlStatement + "\n" + _set + "\n" + Where;
                    }

                    break;
                case SQLStatement.StatementType.Delete:
                    query = _sqlStatement + "\n" + Where;
                    break;
                case SQLStatement.StatementType.Insert:
                    query = _sqlStatement + "\n" + Where;
                    break;
            }

            return query;
        }

        /// <summary>
        /// Copies the select fragments and the current where text into a fresh SQLStatement;
        /// GroupBy and Having come from _sql, so they are lost if a later Select replaced it.
        /// </summary>
        public SQLStatement GetSQL()
        {
            SQLStatement result = new SQLStatement(SQLStatement.StatementType.Select);
            result.Select = this._select;
            result.From = this._from;
            result.Where = this.Where;
            result.OrderBy = this._orderBy;
            result.GroupBy = this._sql.GroupBy;
            result.Having = this._sql.Having;

            return result;
        }

        /// <summary>
        /// Adds the "WHERE " keyword only when conditions exist; otherwise it returns an empty
        /// string, so callers can concatenate it unconditionally.
        /// </summary>
        public string Where
        {
            get
            {
                string where = "";

                if (!string.IsNullOrEmpty(_where))
                {
                    where = "WHERE " + _where;
                }
                return where;
            }
        }

        /// <summary>
        /// Returns the raw condition text without the WHERE keyword; it is null before any
        /// condition is added.
        /// </summary>
        public string WhereCondition
        {
            get { return _where; }
        }

        /// <summary>
        /// Removes a leading " WHERE " through SQLStatement.RemoveStringFromExpStringStart. The
        /// existing clause goes through VNString.AddParentheses and the new part sits inside
        /// literal parentheses, so an earlier OR chain is grouped before the AND, unlike
        /// AndToWhere_Simple.
        /// </summary>
        public void AndToAllWhere(string whereToAppend)
        {
            if (!string.IsNullOrEmpty(whereToAppend))
            {
                whereToAppend = SQLStatement.RemoveStringFromExpStringStart(whereToAppend, " WHERE ");
                if (string.IsNullOrEmpty(_where))
                {
                    _where = VNString.AddParentheses(whereToAppend);
                }
                else
                {
                    _where = VNString.AddParentheses(_where) + " AND (" + whereToAppend + ") ";
                }
            }
        }

        public void OrderBy(string field, OrderDirection direction)
        {
            Sort(field, direction);
        }

        public void Sort(string field, OrderDirection direction)
        {
            // The list starts with a space and later entries are separated by ", ". Example:
            // Sort("A") then Sort("B", Descending) gives " " + bracketed A + ", " + bracketed B +
            // " DESC ".
            if (!string.IsNullOrEmpty(_orderBy))
            {
                _orderBy += ", ";
            }
            else
            {
                _orderBy = " ";
            }

            _orderBy += BracketColumn(field) + ConvertSort(direction);
        }

        /// <summary>
        /// Ascending returns an empty string because ascending is the SQL default.
        /// </summary>
        public static string ConvertSort(OrderDirection direction)
        {
            string result = "";
            if (direction == OrderDirection.Descending)
            {
                result = " DESC ";
            }
            return result;
        }

        public void Sort(string field)
        {
            Sort(field, OrderDirection.Ascending);
        }

        /// <summary>
        /// Select statement with the fields passed and count for the duplicates.
        /// </summary>
        /// <param name="table">
        /// Table from which to extract the data.
        /// </param>
        /// <param name="duplicateFields">
        /// Fields using which to indetify duplicates.
        /// </param>
        public void SelectDuplicates(string table, params string[] duplicateFields)
        {
            // "COUNT(*) " contains "(", so the Select loop leaves it unbracketed. Example: fields
            // A and B select A, B, COUNT(*) with GROUP BY A,B and HAVING COUNT(*) >1.
            string[] selectFields = duplicateFields.Concat(new string[] { "COUNT(*) " }).ToArray();
            this.Select(table, selectFields);
            // These are set after Select because Select replaces _sql. The group-by names are
            // joined as given, without bracketing.
            this._sql.GroupBy = string.Join(",", duplicateFields);
            this._sql.Having = "COUNT(*) >1";
        }

        public void SelectAggregate(string table, string fieldNameToAggregate,
            SQLClause.AggregateFunctions aggregateFunction)
        {
            // Example: a MAX function on Price gives "MAX(" + bracketed Price + ") ". The "("
            // makes the Select loop keep it as written.
            string aggregateField = aggregateFunction.Name + "(" + BracketColumn(fieldNameToAggregate) + ") ";
            Select(aggregateField, table);
        }

        public void GroupBy(params string[] groupByFields)
        {
            // Overwrites any earlier grouping; names are used as given and must be set after the
            // Select call that replaces _sql.
            this._sql.GroupBy = string.Join(",", groupByFields);
        }

        /// <summary>
        /// Matches a delimiter-separated multi-choice value with four LIKE patterns: the exact
        /// value, the value first, the value in the middle and the value last. Example: value red
        /// on Tags gives Tags Like 'red' OR 'red;%' OR '%;red;%' OR '%;red', so "reddish" does not
        /// match.
        /// </summary>
        public static string GetCondition_MultiChoiceHasValue(string field, string value)
        {
            char multiChoiceValueDelimiter = MC_VALUE_DELIMITER;
            string likeCondition = " Like ";
            // Doubles single quotes for the three wildcard patterns; a null value makes the
            // escaped text null, which concatenates as empty.
            string escapedValue = value?.Replace("'", "''");
            field = BracketColumn(field);

            return " (" + field + likeCondition + value.SurroundSingleQuote() +
                    " OR " + field + likeCondition + " '" + escapedValue + multiChoiceValueDelimiter + "%' OR " + field +
                    likeCondition + " '%" + multiChoiceValueDelimiter + escapedValue + multiChoiceValueDelimiter + "%' OR " +
                    field + likeCondition + " '%" + multiChoiceValueDelimiter + escapedValue + "') ";
        }

        public static string Min(string field)
        {
            // The field is not bracketed; the result can be passed to Select, whose "(" check
            // keeps it as written.
            return string.Format("MIN({0})", field);
        }

        public static string Max(string field)
        {
            return string.Format("MAX({0})", field);
        }

        public static string Count(string field)
        {
            // Returns COUNT(field) as given; Select and BracketColumn both leave the result
            // unbracketed.
            return string.Format("COUNT({0})", field);
        }
    }
}
