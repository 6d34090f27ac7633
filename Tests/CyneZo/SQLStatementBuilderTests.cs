/*
 * Checks the exact SQL text SQLStatementBuilder produces for select, insert and update statements.
 * The strings are compared character for character, so any change to the builder's spacing or
 * newlines fails these tests even if the SQL would still run. Between them the tests cover quote
 * escaping, ODBC timestamp literals, bools written as 1, culture-independent decimals and clamping
 * of early dates.
 */
using System;
using System.Globalization;
using CyneZo;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace CyneZo.Tests
{
    [TestClass()]
    public class SQLStatementBuilderTests
    {
        [TestMethod()]
        public void SelectWithConditionsAndJoinTest()
        {
            SQLStatementBuilder sb = new SQLStatementBuilder();
            // The 10 becomes the TOP clause.
            sb.Select("tblDts", 10, new string[] { "nID", "tName" });
            sb.AddInnerJoin("[tblUser]", "[tblDts].[nOwner] = [tblUser].[nID]");
            // The apostrophe is doubled inside the quoted literal.
            sb.AddEqualCondition("tState", "O'Neil");
            // Dates are written as ODBC {ts '...'} literals.
            sb.AddGTECondition("dCreated", new DateTime(2024, 1, 2, 3, 4, 5));
            sb.AddINCondition("nType", new[] { 1, 2, 3 });
            sb.AddCondition_IsNotNull("tEmail");
            // The OR condition is appended after all the AND conditions as OR ( ... ), with no
            // bracket around the conditions before it.
            sb.AddEqualConditionOR("nPriority", 5);
            sb.Sort("tName", OrderDirection.Descending);

            Assert.AreEqual("SELECT  TOP 10 [nID], [tName]\n FROM [tblDts] INNER JOIN [tblUser] ON [tblDts].[nOwner] = [tblUser].[nID]\n" +
                "WHERE [tState] = 'O''Neil' AND [dCreated] >= {ts '2024-01-02 03:04:05' } AND [nType] IN ( 1,2,3) AND [tEmail] IS NOT NULL  OR ([nPriority] = 5)" +
                "\n\n\n\n ORDER BY  [tName] DESC  ", sb.ToString());
        }

        [TestMethod()]
        public void InsertTest()
        {
            SQLStatementBuilder sb = new SQLStatementBuilder();
            sb.Start_Insert("tblMailQueue");
            sb.AddInsertField("nID", 7);
            sb.AddInsertField("tSubject", "Hello 'you'");
            // true is written as 1.
            sb.AddInsertField("bHTMLBody", true);
            sb.AddInsertField("dTimestamp", new DateTime(2024, 5, 6, 7, 8, 9));
            sb.FinishInsert();

            Assert.AreEqual("INSERT  [tblMailQueue] ( [nID], [tSubject], [bHTMLBody], [dTimestamp])  VALUES ( 7, 'Hello ''you''', 1, {ts '2024-05-06 07:08:09' }) \n", sb.ToString());
        }

        [TestMethod()]
        public void InsertValuesWriteDecimalsAndBoolsTest()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // The culture is restored in finally so the German setting cannot affect other tests
            // on this thread.
            try
            {
                // A comma-decimal culture doesn't change the SQL.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                SQLStatementBuilder sb = new SQLStatementBuilder();
                sb.Start_Insert("tblDock");
                sb.AddInsertFields("[nID]", "[tName]", "[nLength]", "[bFree]");
                // The decimal 45.5 must be written with a dot; the culture set above would write
                // 45,5 when formatting by culture.
                sb.AddInsertFieldValues(20, "Dock", 45.5m, true);
                sb.FinishInsertMultipleRecords();

                StringAssert.Contains(sb.ToString(), "VALUES (20, 'Dock', 45.5, 1)");
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [TestMethod()]
        public void UpdateClampsDatesBeforeSqlServerMinimumTest()
        {
            SQLStatementBuilder sb = new SQLStatementBuilder();
            sb.Start_Update("tblMailIntegrationQueue");
            sb.AddEqualCondition("nId", 12);
            sb.AddUpdateSet("bSent", 1);
            // DateTime.MinValue is earlier than SQL Server's datetime accepts, so the builder
            // writes the earliest datetime value instead.
            sb.AddUpdateSet("dTimeStampProcessed", DateTime.MinValue);

            Assert.AreEqual("UPDATE  [tblMailIntegrationQueue]\n SET [bSent] = 1, [dTimeStampProcessed] = {ts '1753-01-01 00:00:00' }\nWHERE [nId] = 12", sb.ToString());
        }
    }
}
