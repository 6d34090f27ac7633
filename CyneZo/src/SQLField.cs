/*
 * Describes a data-store field used in a generated SQL statement and builds its SQL names.
 * GetAlias turns a %n alias template into a bracketed column alias. GetDtsFieldName first resolves
 * the table alias on the given SQLField, changing it in place, then returns a bracketed
 * alias.column reference. Errors are logged and give an empty string.
 */
using MqUtilsNET;
using System;

namespace CyneZo
{

    public class SQLField
    {
        public string SQLFieldAlias { get; set; }
        public string TableAlias { get; set; }
        public bool UsedInSQL { get; set; }
        public Field DtsField { get; set; }

        /// <summary>
        /// Template markers %1 to %9 become {0} to {8}. They are filled with the table alias
        /// (falling back to fieldDef.Table), then Name, ID and Caption. Example: %1_%2 with alias t
        /// and name Qty gives t_Qty before bracketing. Only four arguments are passed, so %5 to %9
        /// make string.Format throw, which is logged and returns an empty string. An empty template
        /// or a null field also returns an empty string.
        /// </summary>
        public static string GetAlias(Field fieldDef, string sqlTableAlias, string fieldAliasTemplate)
        {
            string fieldAlias = "";
            try
            {
                if (!string.IsNullOrWhiteSpace(fieldAliasTemplate) && fieldDef != null)
                {
                    if (string.IsNullOrWhiteSpace(sqlTableAlias))
                    {
                        sqlTableAlias = fieldDef.Table;
                    }
                    for (int i = 1; i <= 9; i++)
                    {
                        fieldAliasTemplate = fieldAliasTemplate.Replace("%" + i, "{" + (i - 1) + "}");
                    }

                    fieldAlias = SQLStatementBuilder.BracketColumn(string.Format(fieldAliasTemplate, sqlTableAlias, fieldDef.Name, fieldDef.ID, fieldDef.Caption));
                }
            }
            catch (System.Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return fieldAlias;
        }

        /// <summary>
        /// Works on the sqlField argument, not on this instance. A null DtsField throws on the
        /// first access, which is logged and gives an empty string.
        /// </summary>
        public string GetDtsFieldName(SQLField sqlField, bool fChoiceFieldsByValue, bool fConvertSQLFields, VNDataStore executerDS)
        {
            string strFieldName = "";
            try
            {
                Field dtsField = sqlField.DtsField;
                string fieldName = dtsField.Name;
                // Must run before the name is built, since it sets the sqlField.TableAlias used on
                // the last line. For choice fields read by value, the alias becomes the choice
                // table, matching the name column picked below.
                ResolveTableAlias(sqlField, fChoiceFieldsByValue, executerDS);
                if (dtsField.DataType == DataType.SingleChoice & fChoiceFieldsByValue)
                {
                    if (!string.IsNullOrEmpty(dtsField.ChoiceTable_NameField))
                    {
                        fieldName = dtsField.ChoiceTable_NameField;
                    }
                    else
                    {
                        fieldName = "tName"; // We have to assume the standard field name...
                    }
                }
                // The alias and the column name are bracketed separately and joined with a dot.
                strFieldName = MqCenUtils.BracketString(sqlField.TableAlias) + "." + MqCenUtils.BracketString(fieldName);
            }
            catch (System.Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return strFieldName;
        }

        /// <summary>
        /// An empty alias is filled from the choice table when choice fields are read by value, and
        /// from the field's own table otherwise. An existing alias is kept, except for a
        /// SingleChoice field not read by value, where the field's table name replaces it.
        /// </summary>
        private void ResolveTableAlias(SQLField sqlField, bool fChoiceFieldsByValue, VNDataStore executerDS)
        {
            try
            {
                Field dtsField = sqlField.DtsField;

                if (string.IsNullOrEmpty(sqlField.TableAlias))
                {
                    if (dtsField.DataType == DataType.SingleChoice & fChoiceFieldsByValue)
                    {
                        sqlField.TableAlias = dtsField.ChoiceTable;
                    }
                    else
                    {
                        sqlField.TableAlias = dtsField.Table;
                    }
                }
                else
                {
                    if (dtsField.DataType == DataType.SingleChoice && !fChoiceFieldsByValue)
                    {
                        sqlField.TableAlias = GetDtsTableName(dtsField.Table, dtsField.TableDSType, executerDS);
                    }
                }

            }
            catch (System.Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Returns strDtsFieldTableName unchanged.
        /// </summary>
        public string GetDtsTableName(string strDtsFieldTableName, VNDataStore.DataStoreType lngDtsFieldTableDSType, VNDataStore executerDS)
        {
            string strReturn = "";
            try
            {
                strReturn = strDtsFieldTableName;

            }
            catch (System.Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return strReturn;
        }
    }
}
