/*
 * Records and looks up booking references per project in a records-store table that is created on
 * first write. Complete opens a trusted session from the service logon info, appends a row pairing
 * the id with the raw start query value, and closes the session. CheckStatus uses the request's
 * web session and returns the stored value for an id. Both routes log failures instead of
 * returning them.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Linq;
using System.Web.Mvc;

namespace ServiceCensusCore.Controllers
{   
    public class BookingController : Controller
    {
        /// <summary>
        /// These table and column names must match the CREATE TABLE text in CreateBookingTable,
        /// which spells the columns out literally.
        /// </summary>
        private const string TBL_BOOKING_REF = "tblBookingRef";
        private const string FLD_VZ_ID = "vzID";
        private const string FLD_REF_VAL = "refVal";

        /// <summary>
        /// Route https://localhost/Booking/Complete?project=12345&id=REF-00-00000000&start=1677099000-1677138505
        /// </summary>
        /// <param name="project"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpGet]
        public string Complete(string project, string id)
        {            
            string ret = "";
            try
            {
                MqCensusSessionCore session = new MqCensusSessionCore();
                VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                // If the open reports false, nothing is written, yet CloseSession below still
                // runs.
                if(session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER"))
                {
                    VNProject proj = session.Projects.Get(project);
                    string bookingInfo = MqCenUtils.IfNull(Request.QueryString.Get("start")); // note if we need to get values other than complete, then may have to change this.
                    EnterBooking(id, bookingInfo, proj);
                }
                session.CloseSession();
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }

            return ret;
        }

        /// <summary>
        /// Route https://localhost/Booking/CheckStatus?project=12345&id=REF-00-00000000
        /// </summary>
        /// <param name="project"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpGet]
        public string CheckStatus(string project, string id)
        {
            string ret = "";
            try
            {
                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                VNProject proj = session.Projects.Get(project);
                // An empty result means the table is missing, no row matches the id, or the lookup
                // threw; the caller cannot tell these apart.
                ret = GetBooking(id, proj);
                MqEventLog.LogInformation("ret=" + ret);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return ret;
        }

        /// <summary>
        /// Creates the table on demand, then inserts one row. Nothing checks for an existing row,
        /// so completing the same id twice stores two rows. Errors, including a failed table
        /// creation, are logged and swallowed here, so Complete still reaches its CloseSession
        /// call.
        /// </summary>
        private void EnterBooking(string id, string bookingInfo, VNProject proj)
        {
            try
            {
                CyneZo.DBTable bookingDBTable = new CyneZo.DBTable(proj.DataStore(CyneZo.VNDataStore.DataStoreType.Records), TBL_BOOKING_REF);
                if(!bookingDBTable.Exists())
                {
                    CreateBookingTable(proj);
                }
                CyneZo.SQLStatementBuilder insertSQL = new CyneZo.SQLStatementBuilder();
                insertSQL.Start_Insert(TBL_BOOKING_REF);
                insertSQL.AddInsertField(FLD_VZ_ID, id);
                insertSQL.AddInsertField(FLD_REF_VAL, bookingInfo);
                insertSQL.FinishInsert();
                proj.ExecuteNonQuery(insertSQL);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        private void CreateBookingTable(VNProject proj)
        {
            // Both columns are nullable varchar(255) with no key or index, so each value holds up
            // to 255 characters in this schema.
            string createTable = "CREATE TABLE [" + TBL_BOOKING_REF + "]( [vzID] [varchar] (255) NULL, [refVal] [varchar] (255) NULL)";
            proj.DataStore(CyneZo.VNDataStore.DataStoreType.Records).ExecuteNonQuery(createTable);
        }

        /// <summary>
        /// Returns the refVal of the first row the query yields for the id; when an id has
        /// duplicate rows, this query does not fix which one comes first. When the table does not
        /// exist yet, returns an empty string without querying.
        /// </summary>
        private string GetBooking(string id, VNProject proj)
        {
            string ret = "";
            try
            {
                CyneZo.DBTable bookingDBTable = new CyneZo.DBTable(proj.DataStore(CyneZo.VNDataStore.DataStoreType.Records), TBL_BOOKING_REF);
                if (bookingDBTable.Exists())
                {
                    CyneZo.SQLStatementBuilder querySQL = new CyneZo.SQLStatementBuilder();
                    querySQL.Select(FLD_REF_VAL, TBL_BOOKING_REF);
                    querySQL.AddEqualCondition(FLD_VZ_ID, id);
                    System.Data.DataSet dataset = proj.ExecuteQuery(querySQL);
                    if (dataset.Tables[0].Rows.Count > 0)
                    {
                        ret = CyneZo.VNDataRow.Get(dataset.Tables[0].Rows[0], FLD_REF_VAL);
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            
            return ret;
        }
    }
}
