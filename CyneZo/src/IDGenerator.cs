/*
 * Hands out new integer IDs for tables in a SQL Server data store. GetNextID(tableName) fills an
 * IDGeneratorParams for the table-based mechanism, pointing at tblNextID filtered by tName, or at
 * tblNextObjectID for tblSystemCustomQueries. It then passes the params to the overload, which
 * either adds one to the current maximum or runs a transactional T-SQL batch that takes the
 * smallest ID from a pool table. Add seeds a tblNextID row for a table that has none. A failure in
 * the pool path is logged and yields 0.
 */
using MqDBTools404;
using MqUtilsNET;
using System;

namespace CyneZo
{
    public class IDGenerator
    {
        /// <summary>
        /// Added to the current maximum in the NextMax path and to the consumed ID in the pool
        /// batch, so 41 becomes 42.
        /// </summary>
        private const int NEXT_ID_INCREMENT = 1;
        private const int FIRST_DEFAULT_ID = 1;
        /// <summary>
        /// Add writes one row per table name here, with the name in tName and the starting ID in
        /// nID.
        /// </summary>
        private const string TBL_NEXT_ID = "tblNextID";
        private const string FLD_NEXT_ID_NAME = "tName";
        private const string FLD_NEXT_ID_ID = "nID";

        /// <summary>
        /// Builds FromTable params and delegates to the params overload. For most names the ID
        /// table is tblNextID with a tName = tableName filter. For tblSystemCustomQueries it uses
        /// nNewQueryID in tblNextObjectID, and IDsFilterWhere stays null.
        /// </summary>
        public static int GetNextID(string tableName, VNDataStore dsSource)
        {
            IDGeneratorParams newIDGenParams = new IDGeneratorParams();
            int nextID = 0;
            newIDGenParams.NewIDMechanism = IDGeneratorParams.cenNewIDMechanism.cenGetNewID_FromTable;
            newIDGenParams.IDsFieldName = FLD_NEXT_ID_ID;
            newIDGenParams.IDsTableName = TBL_NEXT_ID;

            if (tableName == "tblSystemCustomQueries")
            {
                newIDGenParams.IDsFieldName = "nNewQueryID";
                newIDGenParams.IDsTableName = "tblNextObjectID";
            }
            else
            {
                SQLStatementBuilder sqlWhere = new SQLStatementBuilder();
                sqlWhere.AddEqualCondition(FLD_NEXT_ID_NAME, tableName);
                newIDGenParams.IDsFilterWhere = sqlWhere;
            }
            newIDGenParams.IDsTableDSType = VNDataStore.DataStoreType.cenDef;
            nextID = GetNextID(newIDGenParams, dsSource);
            return nextID;
        }

        /// <summary>
        /// Dispatches on NewIDMechanism; CustomFunction, None and any other value match no case and
        /// return 0.
        /// </summary>
        public static int GetNextID(IDGeneratorParams newIDGenParams, VNDataStore dsSource)
        {
            int nextID = 0;
            switch (newIDGenParams.NewIDMechanism)
            {
                case IDGeneratorParams.cenNewIDMechanism.cenGetNewID_NextMax:
                    {
                        CMQADOUtilities utilDTS = new CMQADOUtilities();
                        cenDSConnectionReturnEnum enmDSConReturn = cenDSConnectionReturnEnum.cenDSEnsureOpenConnection;
                        string strTableName = null;
                        string strIDFieldName = null;
                        string strWhereCondition = null;

                        strTableName = newIDGenParams.IDsTableName;
                        strIDFieldName = newIDGenParams.IDsFieldName;
                        // IDsFilterWhere is dereferenced here, so NextMax callers must set it or a
                        // NullReferenceException escapes, as this method catches nothing.
                        strWhereCondition = newIDGenParams.IDsFilterWhere.WhereCondition;

                        ADODB.Connection dsConnection = dsSource.MQDataStore.GetConnection(ref enmDSConReturn);
                        // Example: a current maximum of 41 in the ID column under the filter gives
                        // 42.
                        nextID = utilDTS.GetMaxID(
                            ref dsConnection,
                            ref strTableName,
                            ref strIDFieldName,
                            ref strWhereCondition
                            ) + NEXT_ID_INCREMENT;
                    }
                    break;
                case IDGeneratorParams.cenNewIDMechanism.cenGetNewID_FromTable:
                    nextID = GetNewID_FromTable(dsSource, newIDGenParams.IDsTableName, newIDGenParams.IDsFieldName, newIDGenParams.IDsFilterWhere);
                    break;
            }
            return nextID;
        }

        /// <summary>
        /// Treats strIDTable as a pool of free IDs and returns the one it takes. Example: a pool
        /// holding only 5 returns 5 and leaves 6; a pool holding 3 and 7 returns 3 and leaves 7; an
        /// empty pool is seeded with 1, returns 1 and leaves 2.
        /// </summary>
        private static int GetNewID_FromTable(VNDataStore dsSource, string strIDTable, string strIDField, SQLStatementBuilder sqlWhere = null)
        {
            int nextID = 0;
            string strID = string.Empty; ;

            try
            {
                // XACT_ABORT makes any runtime error abort the transaction; the CATCH block rolls
                // back and rethrows, so the C# catch below logs it. UPDLOCK with HOLDLOCK keeps
                // the chosen row locked until COMMIT, so two concurrent callers cannot take the
                // same ID.
                string sql = $@"
                SET XACT_ABORT ON;

                BEGIN TRY
                    BEGIN TRANSACTION;

                    DECLARE @NewId INT;

                    -- 1. Initialize if empty
                    IF NOT EXISTS (SELECT 1 FROM {strIDTable})
                    BEGIN
                        INSERT INTO {strIDTable} ({strIDField})
                        VALUES ({NEXT_ID_INCREMENT});
                    END

                    -- 2. Take smallest available ID
                    SELECT TOP 1 @NewId = {strIDField}
                    FROM {strIDTable} WITH (UPDLOCK, HOLDLOCK)
                    ORDER BY {strIDField};

                    -- 3. Consume it
                    DELETE FROM {strIDTable}
                    WHERE {strIDField} = @NewId;

                    -- 4. If pool is empty, grow sequence
                    IF NOT EXISTS (SELECT 1 FROM {strIDTable})
                    BEGIN
                        INSERT INTO {strIDTable} ({strIDField})
                        VALUES (@NewId + {NEXT_ID_INCREMENT});
                    END

                    SELECT @NewId;

                    COMMIT;
                END TRY
                BEGIN CATCH
                    IF @@TRANCOUNT > 0
                        ROLLBACK;

                    THROW;
                END CATCH
                ";

                // ExecuteScalar yields the batch's SELECT @NewId, which MqCenUtils.IfNull turns
                // into the string parsed below.
                strID = MqCenUtils.IfNull(dsSource.ExecuteScalar(sql));
            }
            catch (System.Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            // When strID does not parse, TryParse leaves parsedID at 0, and that is what the
            // method returns.
            if (Int32.TryParse(strID, out int parsedID))
            {
                nextID = parsedID;
            }
            return parsedID;
        }

        /// <summary>
        /// Seeds tblNextID for tableName from the highest nID in the object table itself, with
        /// 10000 as the floor. A maximum of 250 gives 10000; a maximum of 12000 gives 12001.
        /// </summary>
        public static void Add(string tableName, VNDataStore dsDef)
        {
            try
            {
                // Any exception here, including from GetTable or GetMax, is discarded without
                // logging, so a failure leaves no row and no log entry.
                DBTable tblObject = dsDef.GetTable(tableName);
                DBTable tblID = dsDef.GetTable(TBL_NEXT_ID);
                SQLStatementBuilder sqlWhere = new SQLStatementBuilder();
                sqlWhere.AddEqualCondition(FLD_NEXT_ID_NAME, tableName);
                // An existing row is left untouched, so calling Add twice for the same table
                // inserts only once.
                if (tblID.RecordExists(sqlWhere) == false)
                {
                    int tblMax = tblObject.GetMax(FLD_NEXT_ID_ID);
                    int nextID = 0;
                    if (tblMax < 10000)
                    {
                        nextID = 10000;
                    }
                    else
                    {
                        nextID = tblMax + NEXT_ID_INCREMENT;
                    }
                    SQLStatementBuilder sqlInsert = new SQLStatementBuilder();
                    sqlInsert.Start_Insert(TBL_NEXT_ID);
                    sqlInsert.AddInsertField(FLD_NEXT_ID_NAME, tableName);
                    sqlInsert.AddInsertField(FLD_NEXT_ID_ID, nextID);
                    sqlInsert.FinishInsert();
                    dsDef.ExecuteQuery(sqlInsert);
                }
            }
            catch (System.Exception)
            {
            }
        }
    }
}
