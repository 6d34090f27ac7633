/*
 * Serves choice-list data for project fields over HTTP. Each action gets the per-request session
 * from WebSessionProxy and reads the project ID from the "Proj" query-string value and the field
 * from "FID". It then resolves a ChoiceTable from the field's own choice source or, failing that,
 * from a table name and data-store type given in the query string. GetSQL returns the generated
 * SQL text, GetValues leaves the JSON to ChoiceListUtils, and GetValues_Simple runs the SQL itself
 * and serializes the DataSet. The integration actions use a ChoiceInfoRequest to translate between
 * choice IDs and names; every action logs exceptions, closes the proxy session and returns an
 * empty string.
 */
using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json;
using ServiceCensusCore.RequestEntities;
using System;
using System.Collections.Generic;
using System.Data;
using System.Web;
using System.Web.Mvc;
using CyneZo;

namespace ServiceCensusCore.Controllers
{
    public class VNChoicesController : Controller
    {
        #region Private Constants
        /// <summary>
        /// Indicates the variable containing the Session Object
        /// </summary> 
        private const string SESSION_VAR_VEC_SESSION = "VecSessionCore";
        /// <summary>
        /// Query-string key holding the field ID whose choice table is wanted; GetChoiceTable and
        /// GetValue treat an ID of zero or less as no field.
        /// </summary>
        private const string QS_FLD_ID = "FID";
        /// <summary>
        /// This element in the Querystring indicates if the total rows should be returned
        /// </summary>
        private const string QS_GET_TOTAL_ROWS = "TotRows";
        /// <summary>
        /// Username from User Context
        /// </summary>
        private const string QS_USER_CONTEXT = "UN";

        /// <summary>
        /// Query-string key for the choice ID whose name GetValue looks up.
        /// </summary>
        private const string QS_VAL_ID = "VID";        
        
        /// <summary>
        /// Static, so one list is shared by every request and every caller; it is handed to
        /// GetSQLForChoiceTable as the default context queries by both GetSQL and GetValues_Simple.
        /// </summary>
        private static List<ContextQuery> _defaultContextQueries = new List<ContextQuery>();

        #endregion

        #region Actions

        /// <summary>
        /// Used for simulation. It may be easier tu Stakeholders to test the query using DataUtils
        /// </summary>
        [AllowAnonymous]
        public string GetSQL()
        {
            // Stays empty when there is no session, the table cannot be resolved, no SQL statement
            // is produced, or anything throws.
            string sql = "";
            try
            {
                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                if (session != null)
                {
                    
                    int projID = 0;
                    if (ResolveProjectFromURL(Request, out projID))
                    {
                        // The project is opened for this request only and closed after the SQL
                        // text is read; if a step in between throws, Close is skipped and the
                        // catch closes the proxy session instead.
                        VNProject proj = session.OpenProject(projID, false);
                        
                        ChoiceTable table = LoadChoiceTable(proj, Request);
                        if (table != null)
                        {

                            int totalRows = 0;
                            // totalRows only satisfies the ref parameter; its value is not used by
                            // this action.
                            SQLStatement mySQL = ChoiceListUtils.GetSQLForChoiceTable(proj, table, Request.QueryString, _defaultContextQueries     , ref totalRows);
                            if (mySQL != null)
                            {
                                sql = mySQL.GetSQL();
                            }
                        }
                        proj.Close();
                    }                    
                    // Reached only when a session was found; a missing session logs a warning and
                    // nothing else.
                    WebSessionProxy.OnEndRequest(Request);
                }
                else
                {
                    MqEventLog.LogWarning("VNChoicesController.GetSQL - Failed to open session");
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                // On failure the proxy session is closed rather than ended through OnEndRequest.
                WebSessionProxy.Close(Request);
            }
            return sql;
        }
        #endregion

        /// <summary>
        /// Resolves the table in two steps: first from the field named by FID through
        /// GetChoiceTable, and only when that gives null, from the TBL and DS query-string values
        /// through LoadChoiceTableFromQS. Example: FID=0 makes GetChoiceTable return null at once,
        /// so the table comes from TBL/DS. Any exception is logged and gives null.
        /// </summary>
        private static ChoiceTable LoadChoiceTable(VNProject proj, HttpRequestBase request)
        {
            ChoiceTable table = null;
            try
            {
                int fldID = MqCenUtils.IfNullL(request.QueryString.Get(QS_FLD_ID));
                MqEventLog.LogInformation("Getting choices for field "+ fldID+ " in project :"+proj.Name);
                table = GetChoiceTable(proj, fldID);
                if (table == null)
                {
                    MqEventLog.LogInformation("Couldn't get choices for field " + fldID + " in project :" + proj.Name+ " trying to get it from a table specified in the QS");
                    table = LoadChoiceTableFromQS(proj, request);
                }

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return table;
        }
        /// <summary>
        /// Returns the field's ChoiceValues only when the ID is positive, the field exists in the
        /// project and its choice data-store type is not NONE. Every other case, including an
        /// exception, gives null, which LoadChoiceTable reads as try the query string and the
        /// integration actions read as an invalid table.
        /// </summary>
        private static ChoiceTable GetChoiceTable(VNProject proj, int fldID)
        {
            ChoiceTable table = null;
            try
            {
                Field fld = null;
                if (fldID > 0)
                {
                    fld = proj.Fields.GetField(fldID);
                    if (fld != null)
                    {
                        if (fld.ChoiceTable_DSType != VNDataStore.DataStoreType.NONE)
                        {
                            table = fld.ChoiceValues;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return table;
        }
        #region Actions

        /// <summary>
        /// Unlike GetSQL and GetValues_Simple, this action does not open the project or resolve a
        /// table itself; it passes the session, project ID, field ID and the whole query string to
        /// ChoiceListUtils, which builds the JSON.
        /// </summary>
        public string GetValues()
        {
            string json = "";
            try
            {
                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                if (session != null)
                {
                    
                    int projID = 0;
                    if (ResolveProjectFromURL(Request, out projID))
                    {
                        ChoiceListUtils utils = new ChoiceListUtils(session, projID, MqCenUtils.IfNullL(Request.QueryString.Get(QS_FLD_ID)));


                        // TotRows asks ChoiceListUtils to include the total row count in the JSON.
                        bool getTotalRows = MqCenUtils.IfNullBoolean(Request.QueryString.Get(QS_GET_TOTAL_ROWS));
                        json = utils.GetJsonForChoiceTable(Request.QueryString, getTotalRows);
                    }
                    WebSessionProxy.OnEndRequest(Request);
                }
                else
                {
                    MqEventLog.LogWarning("VNChoicesController.GetValues - Failed to open session");
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                WebSessionProxy.Close(Request);
            }
            return json;
        }

        /// <summary>
        /// Builds the same SQL as GetSQL, then runs it and returns the result as JSON; Json.NET
        /// writes the DataSet as an object with one property per DataTable, each an array of row
        /// objects.
        /// </summary>
        public string GetValues_Simple()
        {
            string json = "";
            try
            {
                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                if (session != null)
                {
                    
                    int projID = 0;
                    if (ResolveProjectFromURL(Request, out projID))
                    {
                        VNProject proj = session.OpenProject(projID, false);

                        ChoiceTable table = LoadChoiceTable(proj, Request);
                        if (table != null)
                        {

                            int totalRows = 0;
                            SQLStatement mySQL = ChoiceListUtils.GetSQLForChoiceTable(proj, table, Request.QueryString, _defaultContextQueries, ref totalRows);
                            if(mySQL != null)
                            {
                                string sql = mySQL.GetSQL();
                                // The query runs on the table's own ChoicesDataStore, so a table
                                // built from TBL/DS runs on the store type chosen by DS.
                                DataSet ds = table.ChoicesDataStore.ExecuteQuery(sql);
                                json = JsonConvert.SerializeObject(ds);
                            }                            
                        }
                    }
                    WebSessionProxy.OnEndRequest(Request);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                WebSessionProxy.Close(Request);
            }
            return json;
        }


        #endregion


        #region Private utils


        /// <summary>
        /// Reads the project ID from the "Proj" query-string value. It returns false only when that
        /// read throws, leaving projectID at 0 and logging the error.
        /// </summary>
        private static bool ResolveProjectFromURL(HttpRequestBase request, out int projectID)
        {
            bool ok = false;
            projectID = 0;
            try
            {
                projectID = MqCenUtils.IfNullL(request.QueryString.Get("Proj"));
                ok = true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return ok;
        }
        /// <summary>
        /// Gets the table from the Request querystring
        /// </summary>
        private static ChoiceTable LoadChoiceTableFromQS(VNProject proj, HttpRequestBase request)
        {
            // Builds a table from TBL (table name) and DS (a DataStoreType given as an integer) on
            // the project's data stores; an empty TBL gives null. The integer is cast with no
            // range check, so DS=3 becomes DataStoreType value 3 whether or not that member
            // exists.
            ChoiceTable table = null;
            try
            {
                string tblName = MqCenUtils.IfNull(request.QueryString.Get("TBL"));
                VNDataStore.DataStoreType dsType = (VNDataStore.DataStoreType)MqCenUtils.IfNullL(request.QueryString.Get("DS"));
                 
                if (tblName != "")
                {
                    table = new ChoiceTable(tblName, dsType, proj.VNDataStores);
                }                  
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return table;
        }
        
        #endregion

        #region IntegrationWebService
        /// <summary>
        /// Returns the choiceID associated with the valueName
        /// </summary>
        [HttpGet]
        public string GetChoiceID(ChoiceInfoRequest choiceReq)
        {
            string result = "";
            try
            {
                ChoiceTable table = GetFieldChoiceTable(choiceReq, Request);
                if (table != null)
                {
                    // The choice ID from GetID is returned as text through ToString.
                    result = table.GetID(choiceReq.ChoiceName).ToString();
                }
                else
                {
                    // The whole request is logged as JSON so the project and field IDs that failed
                    // can be seen.
                    MqEventLog.LogWarning("Invalid choice table, Request: " + VNString.JSON_Serialize(choiceReq));
                }
                // Called whether or not a table was found; only an exception leads to Close
                // instead.
                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                WebSessionProxy.Close(Request);
            }
            return result;
        }

        /// <summary>
        /// gets the ChoiceTable for the specified field of the project.
        /// </summary>
        private static ChoiceTable GetFieldChoiceTable(ChoiceInfoRequest choiceReq, HttpRequestBase request)
        {
            ChoiceTable table = null;
            try
            {
                MqCensusSessionCore session = WebSessionProxy.Get(request);
                if (session != null)
                {
                    // Takes the project from the session's Projects collection instead of calling
                    // OpenProject, so only projects already held by the session are found, and
                    // nothing is closed afterwards.
                    VNProject proj = session.Projects.Get(choiceReq.ProjID);
                    if (proj != null)
                    {
                        table = GetChoiceTable(proj, choiceReq.FieldID);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return table;
        }

        /// <summary>
        /// Returns the choiceName associated with the valueName
        /// </summary>
        [HttpGet]
        public string GetChoiceName(ChoiceInfoRequest choiceReq)
        {
            string result = "";
            try
            {
                ChoiceTable table = GetFieldChoiceTable(choiceReq, Request);
                if (table != null)
                {
                    result = table.GetName(choiceReq.ChoiceID);
                }
                else
                {
                    MqEventLog.LogWarning("Invalid choice table, Request: " + VNString.JSON_Serialize(choiceReq));
                }
                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                WebSessionProxy.Close(Request);
            }
            return result;
        }
        /// <summary>
        /// Returns the plain name of one choice, FID naming the field and VID the choice ID; any
        /// exception in the field and ChoiceValues chain is caught below, closes the proxy session
        /// and gives an empty string.
        /// </summary>
        [AllowAnonymous]
        public string GetValue()
        {
            string json = "";
            try
            {
                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                if (session != null)
                {
                    int projID = 0;
                    if (ResolveProjectFromURL(Request, out projID))
                    {
                        VNProject proj = session.OpenProject(projID, false);
                        int fldID = MqCenUtils.IfNullL(Request.QueryString.Get(QS_FLD_ID));
                        // A field ID of zero or less skips the lookup, and the project is still
                        // closed and an empty string returned.
                        if (fldID > 0)
                        {
                            int lstID = MqCenUtils.IfNullL(Request.QueryString.Get(QS_VAL_ID));
                            json = proj.Fields.GetField(fldID).ChoiceValues.GetName(lstID);
                        }
                        proj.Close();
                    }
                    WebSessionProxy.OnEndRequest(Request);
                }
                else
                {
                    MqEventLog.LogWarning("VNChoicesController.GetSQL - Failed to open session");
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                WebSessionProxy.Close(Request);
            }
            return json;
        }

        /// <summary>
        /// Returns the ChoiceInfo for the specified by the ChoiceID
        /// </summary>
        [HttpGet]
        public string GetChoiceInfo(ChoiceInfoRequest choiceReq)
        {
            string result = "";
            try
            {
                ChoiceTable table = GetFieldChoiceTable(choiceReq, Request);
                if (table != null)
                {
                    // The whole choice object from GetChoice is serialized, not just its name or
                    // ID.
                    result = VNString.JSON_Serialize(table.GetChoice(choiceReq.ChoiceID));
                }
                else
                {
                    MqEventLog.LogWarning("Invalid choice table, Request: " + VNString.JSON_Serialize(choiceReq));
                }
                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                WebSessionProxy.Close(Request);
            }
            return result;
        }

        #endregion
    }
}
