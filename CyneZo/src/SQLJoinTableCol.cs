/*
 * Keeps the list of joins built for a statement. Add appends a new SQLJoinTable made from its
 * parts and returns it. IsTableJoined looks for an earlier join of the same right-hand table on
 * the same condition, so a caller can reuse its alias, and counts the same-table joins that
 * differ.
 */
using MqUtilsNET;
using System.Collections.Generic;

namespace CyneZo
{
    public class SQLJoinTableCol
    {
        private List<SQLJoinTable> _joinedTables;

        public SQLJoinTableCol()
        {
            _joinedTables = new List<SQLJoinTable>();
        }

        public SQLJoinTable Add(SQLTableSource tableSourceLeft, string joinType, SQLTableSource tableSourceRight, SQLJoinCondition joinCondition)
        {
            SQLJoinTable newJoin = new SQLJoinTable();
            newJoin.JoinType = joinType;
            newJoin.JoinCondition = joinCondition;
            newJoin.TableSource_Left = tableSourceLeft;
            newJoin.TableSource_Right = tableSourceRight;
            _joinedTables.Add(newJoin);
            return newJoin;
        }

        public int Count => _joinedTables.Count;

        /// <summary>
        /// Table names and join fields are compared case-insensitively, data store types exactly.
        /// The ref count is added to, not reset, and counts only the differing joins met before a
        /// match. Example: with joins to tblA on X then on Y, checking tblA on Y adds 1, returns
        /// true and sets the second join's alias. With no match the alias is left as passed.
        /// </summary>
        public bool IsTableJoined(SQLJoinTable joinedTableToCheck, ref int numberOfInstancesOfTable, ref string joinedTableAlias)
        {
            bool fPreviousJoin = false;
            try
            {
                foreach (SQLJoinTable currentJoin in _joinedTables)
                {
                    if (currentJoin.TableSource_Right.DerivedTableName.ToLower() == joinedTableToCheck.TableSource_Right.DerivedTableName.ToLower()) // THIS TABLE EXISTS IN THE LIST...
                    {
                        if (currentJoin.JoinCondition.Field_Left.ToLower() == joinedTableToCheck.JoinCondition.Field_Left.ToLower()
                            && currentJoin.JoinCondition.Field_Right.ToLower() == joinedTableToCheck.JoinCondition.Field_Right.ToLower()
                            && currentJoin.JoinCondition.TableDSType_Left == joinedTableToCheck.JoinCondition.TableDSType_Left
                            && currentJoin.JoinCondition.TableDSType_Right == joinedTableToCheck.JoinCondition.TableDSType_Right)
                        {
                            fPreviousJoin = true;
                            joinedTableAlias = currentJoin.TableSource_Right.TableAlias;
                            break;
                        }
                        else
                        {
                            numberOfInstancesOfTable += 1;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // A null name or join condition in either join throws inside the loop; it is
                // logged and false is returned.
                MqEventLog.LogError(ex);
            }
            return fPreviousJoin;
        }

        /// <summary>
        /// A null DtsField logs a warning and returns false.
        /// </summary>
        public bool AddJoinForField(SQLField sqlField, string mainTableName, VNDataStore executerDS)
        {
            bool fSuccess = false;
            try
            {
                Field dtsField = sqlField.DtsField;
                if (dtsField == null)
                {
                    MqEventLog.LogWarning("Field object is nothing.");
                    return fSuccess;
                }
            }
            catch (System.Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return fSuccess;
        }
    }
}
