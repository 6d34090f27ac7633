/*
 * Creates, checks and drops SQL Server views in the dbo schema through a VNDataStore. Create and
 * Delete each call ExistsInDB first, so they act only when the view is absent or present
 * respectively, and ReCreate chains the two. Every database error is logged and swallowed, so
 * callers get no exception or status back.
 */
using System;
using MqUtilsNET;
using CyneZo;

namespace CyneZo
{
    public class SQLViewMgr {
        private const string FLD_OBJECT_ID = "object_id";
        private const string TBL_SYS_VIEWS = "sys.views";

        VNDataStore _ds;

        public SQLViewMgr(VNDataStore ds) {
            _ds = ds;
        }

        /// <summary>
        /// Doubles closing brackets so a name stays inside its [ ] delimiters; a null name becomes
        /// an empty one.
        /// </summary>
        private static string EscapeName(string name) {
            return (name ?? "").Replace("]", "]]");
        }

        public void Create(string viewName, string sqlOfView) {
            try {
                if (!ExistsInDB(viewName)) {
                    // sqlOfView is inserted verbatim after AS.
                    string sql = string.Format("CREATE VIEW [dbo].[{0}] AS \n{1}", EscapeName(viewName), sqlOfView);
                    _ds.ExecuteNonQuery(sql);
                    MqEventLog.LogInformation("Created the SQL view " + viewName);
                }
            } catch (Exception ex) {
                MqEventLog.LogError(ex);
            }
        }
        public bool ExistsInDB(string viewName) {
            bool viewExists = false;
            try {
                // The name sits inside both brackets and an N'...' literal, so ']' is doubled
                // first and then each single quote is doubled. OBJECT_ID resolves the view's id,
                // and a count above zero means it is listed in sys.views.
                string sql = string.Format("SELECT COUNT(*) FROM sys.views WHERE object_id = OBJECT_ID(N'[dbo].[{0}]')", EscapeName(viewName).Replace("'", "''"));
                if (MqCenUtils.IfNullL(_ds.ExecuteScalar(sql)) > 0) {
                    viewExists = true;
                }
                MqEventLog.LogInformationDebug(string.Format("SQLViewMgr.ExistsInDB: View {0} exists? {1}", viewName, viewExists));
            } catch (Exception ex) {
                MqEventLog.LogError(ex);
            }
            // Stays false if the query throws, so a failed check reads as "absent".
            return viewExists;
        }
        public void Delete(string viewName) {
            try {
                if (ExistsInDB(viewName)) {
                    string sql = string.Format(@"DROP VIEW [dbo].[{0}]", EscapeName(viewName));
                    _ds.ExecuteNonQuery(sql);
                    MqEventLog.LogInformationDebug(string.Format("SQLViewMgr.Delete: Deleted view {0}", viewName));
                }
            } catch (Exception ex) {
                MqEventLog.LogError(ex);
            }
        }
        public void ReCreate(string viewName, string sqlOfView) {
            // If the drop fails, Create still sees the old view as existing and leaves it
            // unchanged.
            Delete(viewName);
            Create(viewName, sqlOfView);
        }
    }
}
