/*
 * Serves HTTP actions that look up, create, update, delete and confirm records in projects opened
 * through a per-request session, plus a few Excel-import and device actions. Most actions follow
 * the same path: fetch the session with WebSessionProxy.Get(Request), open a project, work through
 * its Records, call WebSessionProxy.OnEndRequest, and wrap the outcome in an OperationResult
 * returned as JSON, with caught exceptions logged and turned into error codes. The record-lookup
 * actions Get, GetFromRequest and FindFirstUserInput funnel into FindFirst. FindFirst picks search
 * and return fields by project template and then calls GetDtsRecordInfoCore. Bulk asset creation
 * runs AddMultiple, then AddAssets, then CreateAsset. GetData builds its XML through GetDataSQL,
 * whose per-view templates are kept in the shared GlobalState.WebFieldSQLs list, and through
 * GetDataXML.
 */
using Azure.Identity;
using Entities.Common;
using Entities.Request;
using Entities.Response;
using MqCenCore;
using MqRulesNET;
using MqUtilsNET;
using Newtonsoft.Json;
using RecordImporter;
using ServiceCensusCore.RequestEntities;
using ServiceCensusCore.RequestResponseEntities;
using ServiceCensusCore.RequestResponseEntities.ResponseEntities;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Web.Mvc;
using CyneZo;

namespace ServiceCensusCore.Controllers
{
    /// <summary>
    /// ASP.NET MVC's default controller factory builds a new instance of this class for each
    /// request, so the _profiler field is not shared between requests.
    /// </summary>
    public class ServiceCoreController : Controller
    {
        /// <summary>
        /// Upper bound on rows returned by GetList when the caller sends a Limit of 0; it is
        /// written to DataListInfo.TopN.
        /// </summary>
        const int MAX_RECORDS_LIST = 500;
        /// <summary>
        /// Start is called on this profiler in UpdateFields; Stop and Finish are called at the end
        /// of UpdateFields, UpdateSubRecord and SubmitBatchAction.
        /// </summary>
        private Profiler _profiler;

        public ServiceCoreController()
        {
            _profiler = new Profiler();
        }


        /// <summary>
        /// Find the records closes to a location
        /// </summary>
        /// <returns></returns>
        [Route("Resources/FindRecordsByLocation"), HttpPost]
        public ActionResult FindRecordsByLocation(FindIdRequest request)
        {
            // When validation fails, this empty result is the one returned, filled with Result
            // false and the validation messages. When the project is not a Resources project, it
            // goes back with no data at all.
            OperationResult<FindIdResponse> op = new OperationResult<FindIdResponse>();
            try
            {
                // Validate is called here and again in the else branch to read its messages, so
                // the request is validated twice on the failure path.
                if (request.Validate().IsOk)
                {
                    MqCensusSessionCore session = WebSessionProxy.Get(Request);
                    VNProject proj = session.OpenProject(request.ProjectName, useCache: false);

                    // One collection is built before the search and applied to every matched
                    // record, so all records touched by one call share the same LastAudit
                    // timestamp (server local time from DateTime.Now) and the same AuditedBy user
                    // name.
                    var fv = new FieldValueCollection(proj);
                    // Only Resources projects are searched and stamped; for any other template the
                    // action ends the request and returns op untouched.
                    if (proj.TemplateID == VNProject.ProjTemplate.Resources)
                    {
                        fv.Add(Asset.DtsFields.LastAudit, DateTime.Now);
                        fv.Add(Asset.DtsFields.AuditedBy, session.GetUserName());

                        var finder = new VNIssueFinder(session, proj);

                        // op is replaced by the finder's result, so the response carries the
                        // finder's Result, ErrorCodes and the IdCollection that drives the audit
                        // updates below.
                        op = finder.FindRecordByLocation(request);
                        foreach (object recordID in op.Data.IdCollection)
                        {
                            // IfNullL turns each id object into the numeric id GetRecord expects.
                            // Each record is fetched and updated one at a time, so a failure part
                            // way through leaves the earlier records already stamped.
                            var record = proj.Records.GetRecord(recordID.IfNullL(), false);
                            record.Update(fv);
                        }
                    }

                    // OnEndRequest is reached only on the success path; when validation fails or
                    // an exception is caught, the session is not ended here.
                    WebSessionProxy.OnEndRequest(Request);
                }
                else
                {
                    op.Result = false;
                    op.ErrorCodes = MqException.CreateErrorCodes(ErrorId.UserInputError, request.Validate().Messages);
                }
            } catch (Exception e)
            {
                // Any exception, including one from the database or the finder, is reported to the
                // client as a UserInputError carrying the exception message.
                MqEventLog.LogError(e);
                op.Result = false;
                op.ErrorCodes = MqException.CreateErrorCodes(ErrorId.UserInputError, e.Message);
            }
            
            // AllowGet lets the JSON result be written on a GET as well, although the route is
            // declared HttpPost.
            return Json(op, JsonRequestBehavior.AllowGet);
        }
        [HttpPost]
        public ActionResult GetID(string project, FindDtsRecordRequest request)
        {
            // Data holds the id found by Records.GetID. When an exception is caught, Data keeps
            // its default of 0 and Result is false.
            var op = new OperationResult<int>();
            try
            {
                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                VNProject proj = session.OpenProject(project, useCache: false);
                // The lookup combines the view, the list of field ids to search, the key to match
                // and the caller's extra where text. All four come straight from the request body.
                int id = proj.Records.GetID(request.ViewID, request.SearchInFields, request.MatchKey, request.AdditionalWhere);
                op.Result = true;
                op.Data = id;
                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                op.Result = false;
                op.ErrorCodes = MqException.CreateErrorCodes(ErrorId.UserInputError, e.Message);
            }
            return Json(op);
        }
        /// <summary>
        /// Update a record with the fields specified
        /// </summary>
        [HttpPost]
        public string UpdateFields(DTSRecordsRequest request)
        {
            // The profiler is stopped and finished after the catch block, so timing is closed both
            // when the update succeeds and when an exception is handled.
            _profiler.Start("ServiceCoreController.UpdateFields");
            var op = new OperationResult<string>();
            try
            {
                // Result starts as true and is set to false only by the failure branches below;
                // the batch branch for several ids never changes it.
                op.Result = true;
                MqEventLog.LogInformation($"Updating records with request:{VNString.JSON_Serialize(request)}", MqEventLog.EventLogLevel.Debug);
                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                VNProject proj = session.OpenProject(request.ProjectID, useCache: false);
             
                // The project supplies the base collection for saving, and the request's field
                // values are added on top of it before either update path runs.
                FieldValueCollection fv = proj.FieldValuesToSave();
                if (MqEventLog.CurrentLogLevel == MqEventLog.EventLogLevel.Debug)
                {
                    MqEventLog.LogInformation($"Request:{VNString.JSON_Serialize(request)}", MqEventLog.EventLogLevel.Debug);
                }
                fv.Add(request.FieldValues);
                // A single id takes the detailed path: the record is loaded, a change check is
                // requested, the revision is handled, and update messages are reported. Two or
                // more ids, and also an empty list, go to Records.Update with no per-record
                // results.
                if (request.RecordIDs.Count == 1)
                {
                    var dtsRecord = proj.Records.GetRecord(request.RecordIDs[0], false);
                    if (dtsRecord != null)
                    {
                        UpdatableDtsRecord.UpdateParams updateParams = new UpdatableDtsRecord.UpdateParams();
                        // Asks the update to compare the incoming values with the stored ones
                        // before saving.
                        updateParams.CheckFieldsChangedBeforeSaving = true;

                        // A revision below 1 adds "-1" for the first field named tShowInSummary,
                        // so that value is written only on a record whose revision is still 0 or
                        // less.
                        if (dtsRecord.GetRevision() < 1)
                        {
                            fv.Add(proj.Fields.GetFirstField("tShowInSummary"), "-1");
                        }

                        // The out results are how the update reports problems: a non-empty Message
                        // is treated as failure below, and the same text fills ErrorMessage, Key
                        // and KeyName.
                        dtsRecord.Update(fv, updateParams, out UpdatableDtsRecord.UpdateResults results);
                        if ((results != null) && !String.IsNullOrEmpty(results.Message))
                        {
                            op.Result = false;
                            op.ErrorCodes = new[]
                            {
                                            new ErrorCode()
                                            {
                                                ErrorId = ErrorId.ExecuteCensusRequestFailure,
                                                ErrorMessage = results.Message,
                                                Key = results.Message,
                                                KeyName = results.Message
                                            }
                                        };
                        }
                    }
                    else
                    {
                        // The single requested id did not resolve to a record, so the caller gets
                        // a generic Undefined error instead of a not-found message.
                        op.Result = false;
                        op.ErrorCodes = new[]
                                        {
                                            new ErrorCode()
                                            {
                                                ErrorId = ErrorId.Undefined,
                                                ErrorMessage = "Undefined",
                                                Key = "Undefined",
                                                KeyName = "Undefined"
                                            }
                                        };
                    }
                }
                else
                {
                    // ToArray copies the ids into the array form Records.Update takes; with an
                    // empty list an empty array is passed.
                    proj.Records.Update(request.RecordIDs.ToArray(), fv);
                }
                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                op.Result = false;
                op.ErrorCodes = MqException.CreateErrorCodes(ErrorId.ExecuteCensusRequestFailure, e.Message);
            }
            _profiler.Stop();
            _profiler.Finish();
            // This action returns the serialized string itself, not a JsonResult, so MVC writes it
            // as plain content.
            return VNString.JSON_Serialize(op);
        }
        [HttpPost]
        public int Add(string project, DtsRecordAdd request)
        {
            // The action answers only with the new or assigned record id, and 0 means nothing was
            // added. The reason for a 0 (no session, null project, open duplicate, missing asset
            // type or person, exception) is written only to the event log.
            int resultID = 0;
            try
            {
                MqEventLog.LogInformation($"Add dts record, proj ={project}. Request: {VNString.JSON_Serialize(request)}", MqEventLog.EventLogLevel.Normal);
                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                if (session != null)
                {
                    VNProject proj = session.OpenProject(project: project, useCache: false);
                    if (proj != null)
                    {
                        var fieldValues = proj.FieldValuesToSave();
                        fieldValues.Add(request.FieldValues);
                        // bAdd decides whether a record is created. With AddIfNoOpenRecord it is
                        // true only when no open record matches the check values; without it, it
                        // is set to true unconditionally.
                        bool bAdd = false;
                        if (request.AddIfNoOpenRecord)
                        {
                            FieldValueCollection fvToCheck = null;
                            // The Help Desks project compares on a narrow key, not on every
                            // submitted field. Summary is included only when it is non-empty and
                            // Organization only when it is above 0. For example, Summary "Printer
                            // down" with Organization 0 checks Summary alone. Other projects check
                            // a clone of every value to be saved.
                            if (proj.ID == (long)WebView.CustomView.HelpDesks)
                            {
                                fvToCheck = new FieldValueCollection(proj);
                                string subject = fieldValues.GetValueS(HDTicket.DtsFields.Summary);
                                if(subject != "")
                                {
                                    fvToCheck.Add(HDTicket.DtsFields.Summary, subject, "");
                                }
                                int org = fieldValues.GetValueL(HDTicket.DtsFields.Organization);
                                if(org > 0)
                                {
                                    fvToCheck.Add(HDTicket.DtsFields.Organization, org, "");
                                }                              
                            }
                            else
                            {
                                fvToCheck = fieldValues.Clone();
                            }

                            // ExistsOpen reports whether an open record already holds the check
                            // values; the negation means a match suppresses the add.
                            bAdd = ! proj.Records.ExistsOpen(fvToCheck);
                            
                            MqEventLog.LogInformation($"Checked if there's an open record with the same values  and will add a new one if true: {bAdd}");
                        }
                        else
                        {
                            bAdd = true;
                        }
                        if(bAdd)
                        {
                            // Resources projects go through asset-specific creation and need an
                            // AssetType value. Other templates fall through to a plain
                            // Records.Create with the collected values.
                            if (proj.TemplateID == VNProject.ProjTemplate.Resources)
                            {
                                var assetTypeFV = fieldValues.Get(Asset.DtsFields.AssetType);
                                if (assetTypeFV != null)
                                {
                                    // In AssetAllocation mode, an existing asset of the requested
                                    // type is assigned to the person under the allocation rule
                                    // instead of a new one being created. Any id above 0 then
                                    // receives the submitted field values.
                                    if(request.Mode == DtsRecordAdd.DtsRecordAdd_Mode.AssetAllocation)
                                    {
                                        var personFV = fieldValues.Get(Asset.DtsFields.Allocated_To_Person);
                                        if(personFV != null)
                                        {
                                            AssetAllocator aa = new AssetAllocator(proj);
                                            string message = null;
                                            // The rule returns the chosen asset's id, and 0 or
                                            // less means nothing was assigned. The message passed
                                            // by ref is filled by the allocator but is not
                                            // returned to the caller.
                                            resultID = aa.AssignBasedOnAllocationRule(assetTypeFV.ValueL, personFV.ValueL, true, ref message);
                                            if (resultID > 0)
                                            {
                                                var assetRecord = proj.Records.GetRecord(resultID);
                                                assetRecord.Update(fieldValues);
                                            }
                                        }                                        
                                        else
                                        {
                                            MqEventLog.LogWarning($"Add asset failed because there was no allocated to person {fieldValues.ToStringIDs(false)}");
                                        }                                        
                                    }
                                    else
                                    {
                                        // Outside allocation mode a new asset is built from the
                                        // numeric asset type and the collected values. The update
                                        // results from Create are not inspected here.
                                        var creator = new AssetCreator(proj);
                                        resultID = creator.Create(assetTypeFV.ValueL, fieldValues, out UpdatableDtsRecord.UpdateResults results);
                                    }
                                }
                                else
                                {
                                    MqEventLog.LogWarning($"Add asset failed because there was no asset type {fieldValues.ToStringIDs(false)}");
                                }
                            }
                            else
                            {
                                resultID = proj.Records.Create(fieldValues);
                                MqEventLog.LogInformation($"A new Dts record was created with ID:{resultID}");
                            }

                        }
                    }
                    else
                    {
                        MqEventLog.LogWarning($"The project is invalid/null");
                    }
                    // The request is ended whenever a session was obtained, whether or not a
                    // record was added.
                    WebSessionProxy.OnEndRequest(Request);
                }
                else
                {
                    MqEventLog.LogWarning($"ServiceCore.Add failed to get session");
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return resultID;
        }
        [HttpPost]
        public string AddMultiple(string project, AddAssetItems items)
        {
            // When the project is not a Resources project, this default result is what gets
            // serialized, with no data and no error codes.
            OperationResult<AddAssetsResponse> op = new OperationResult<AddAssetsResponse>();
            try
            {
                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                if ( session != null)
                {
                    VNProject assetsProj = session.OpenProject(project: project, useCache: false);
                    if(assetsProj.TemplateID == VNProject.ProjTemplate.Resources)
                    {
                        // AddAssets does the per-row work and returns its own result, which
                        // replaces op completely.
                        op = AddAssets(assetsProj, items);
                    }
                }
                
                // OnEndRequest is called here even when no session was obtained.
                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                // Only Result is set on failure; the exception text is logged but not returned in
                // ErrorCodes.
                op.Result = false;
            }
            return VNString.JSON_Serialize(op);
        }
        private OperationResult<AddAssetsResponse> AddAssets(VNProject assetsProject, AddAssetItems assetItems)
        {
            var op = new OperationResult<AddAssetsResponse>();
            // The result starts as success with an empty response. The first row that fails flips
            // Result to false, but later rows are still attempted and assets already created stay
            // in place.
            op.Result = true;
            op.Data = new AddAssetsResponse();
            try
            {
                //Load configuration of add asset
                var assetConfig = new AddAssetConfig(assetsProject.Session);
                assetConfig.Load();
                // Combines the values common to every asset with the list of unique fields. Each
                // row of UniqueFieldVals is then mapped onto those unique fields to give one full
                // value collection per asset.
                MultiDtsRecord mdr = new MultiDtsRecord(assetsProject, assetItems.CommonFieldVals, assetItems.UniqueFields);
                // Rows are split on either line-ending style and empty rows are dropped. For
                // example, "A1,S1\r\nA2,S2\n\n" gives the two rows "A1,S1" and "A2,S2".
                string[] uniqueRows = assetItems.UniqueFieldVals.Split(new string[] { "\n", "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var uniqueRow in uniqueRows)
                {
                    var fieldValues = mdr.GetFieldValues(uniqueRow);
                    MqEventLog.LogInformation("Call create asset with " + fieldValues.ToStringIDs(false), MqEventLog.EventLogLevel.Debug);

                    int recordID = CreateAsset(fieldValues, assetsProject, out string errorMsg);
                    // A non-empty errorMsg is the only failure signal read here; the returned id
                    // is not checked.
                    if (errorMsg != "")
                    {
                        op.Result = false;
                        AddAssetsResponse.AddAssetResult res = new AddAssetsResponse.AddAssetResult()
                        {
                            ErrorMsg = errorMsg,
                            FailedVals = uniqueRow
                        };
                        // The Errors list is created lazily, so it stays null in the response when
                        // every row succeeds.
                        if (op.Data.Errors == null)
                        {
                            op.Data.Errors = new List<AddAssetsResponse.AddAssetResult>();
                        }
                        op.Data.Errors.Add(res);
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                op.Result = false;
            }
            return op;
        }
        private int CreateAsset(FieldValueCollection fieldValues, VNProject assetsProject, out string errorMsg)
        {
            // The error message starts empty and is set only when no asset type is found or an
            // exception occurs. A Create that returns 0 without throwing therefore yields id 0
            // with an empty message.
            int recordID = 0;
            errorMsg = "";
            try
            {
                var assetTypeFull = fieldValues.GetValueS(Asset.DtsFields.AssetTypeFull);
                MqEventLog.LogInformation("assetType=" + assetTypeFull, MqEventLog.EventLogLevel.Debug);
                // The full asset-type text is first looked up as a choice caption of the
                // AssetTypeFull field, and its choice id is used when the caption exists.
                int iAssetType = assetsProject.Fields.ConvertToChoiceID(Asset.DtsFields.AssetTypeFull, assetTypeFull);
                MqEventLog.LogInformation("iAssetType=" + iAssetType, MqEventLog.EventLogLevel.Debug);
                // When no choice matches but the text is numeric, the text is taken as the type id
                // itself. For example, "42" becomes 42, while an unmatched non-numeric name stays
                // not found and ends at the "No Asset Type found." branch.
                if (iAssetType == ChoiceTable.ID_NotFound && assetTypeFull.IsNumeric())
                {
                    iAssetType = assetTypeFull.IfNullL();
                }
                // Only a positive type id leads to creation; ID_NotFound and other values of 0 or
                // below fall to the error branch.
                if (iAssetType > 0)
                {
                    var creator = new AssetCreator(assetsProject);
                    recordID = creator.Create(iAssetType, fieldValues, out UpdatableDtsRecord.UpdateResults results);
                }
                else
                {
                    errorMsg = "No Asset Type found.";
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                errorMsg = e.Message;
            }
            return recordID;
        }
        /// <summary>
        /// Delete a record..
        /// </summary>
        [HttpPost]
        public string DeleteBatch(DtsRecordBatchRequest request)
        {
            OperationResult<string> op = new OperationResult<string>();
            try
            {
                // Result is true unless Delete reports failure or an exception is caught.
                op.Result = true;

                MqEventLog.LogInformation("ServiceCoreController.DeleteBatch, Deleting records from Project:" + request.Project +
                    "\n Deleted by user:" + request.UserID +
                    "\nRecords to delete:" + request.RecordIDs, MqEventLog.EventLogLevel.Debug);
                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                // This action opens the project with useCache set to true, unlike the other
                // actions here, which pass false.
                VNProject proj = session.OpenProject(request.Project, useCache: true);

                List<string> errors = new List<string>();
                // Delete returns false on failure and fills the errors list passed by ref with the
                // messages used for the error codes below.
                bool deleteResult = proj.Records.Delete(request.RecordIDs, ref errors);
                if (!deleteResult)
                {
                    op.Result = false;
                    foreach (string error in errors)
                    {
                        op.ErrorCodes = MqException.CreateErrorCodes(ErrorId.UserInputError, error);
                    }
                }
                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                op.Result = false;
                op.ErrorCodes = MqException.CreateErrorCodes(ErrorId.UserInputError, e.Message);
            }

            return VNString.JSON_Serialize(op);
        }
        [HttpPost]
        public OperationResult<string> UserConfirmation(DtsRecordBatchRequest request)
        {
            // The returned object is the action's return value directly, not a Json or string
            // result.
            OperationResult<string> op = new OperationResult<string>();
            try
            {
                MqEventLog.LogInformation("ServiceCoreController.UserConfirmation, Confirming records of Project:" + request.Project +
                    " by user:" + request.UserID +
                    "\nRecords to confirm:" + request.RecordIDs, MqEventLog.EventLogLevel.Debug);

                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                VNProject proj = session.OpenProject(request.Project, useCache: false);

                // Only Resources projects are confirmed; for other templates the records are left
                // unchanged and Result is not set.
                if (proj.TemplateID == VNProject.ProjTemplate.Resources)
                {
                    // One field collection is applied to every requested id: LastAudit and
                    // User_Confirmation get the current server time and AuditedBy gets the session
                    // user. The two DateTime.Now calls are made separately, so the two times can
                    // differ by a few ticks.
                    var fields = new FieldValueCollection(proj);
                    fields.Add(Asset.DtsFields.LastAudit, DateTime.Now);
                    fields.Add(Asset.DtsFields.User_Confirmation, DateTime.Now);
                    fields.Add(Asset.DtsFields.AuditedBy, session.GetUserName());
                    proj.Records.Update(request.RecordIDs, fields);
                    op.Result = true;
                }
                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                op.Result = false;
                op.ErrorCodes = MqException.CreateErrorCodes(ErrorId.UserInputError, e.Message);
            }
            return op;
        }
        [HttpGet, AllowAnonymous]
        public ActionResult AcceptAsset(string RequestComplete)
        {
            // The response starts out as the error outcome, with its redirect already built. It
            // switches to the success redirect only when the update below changes exactly one row.
            StandardResponse res = new StandardResponse();
            res.Result = false;
            res.Redirect = "/connect/Error.html";
            res.Message = "Sorry Something went wrong.";
            ActionResult ar = Redirect(res.Redirect);

            try
            {
                // The action is marked AllowAnonymous but still needs a session from
                // WebSessionProxy; with none, the error redirect is returned.
                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                if (session != null)
                {
                    VNProject proj = session.Projects.Get(VNProject.ProjTemplate.Resources);
                    var sb = new SQLStatementBuilder();
                    // Selects the nID of rows in tblDts whose UIDAcceptAsset column equals the
                    // RequestComplete token from the query string.
                    sb.Select("nID", "tblDts");
                    sb.AddEqualCondition(Asset.DtsFields.UIDAcceptAsset, RequestComplete);
                    DataSet ds_ids = proj.VNDataStores.Get(VNDataStore.DataStoreType.MSSQLQuariria).ExecuteQuery(sb);
                    int rowsAffected = 0;
                    // A null DataSet or an empty first table leaves rowsAffected at 0. When
                    // several rows match, only the first is used.
                    if (ds_ids !=null && ds_ids.Tables[0].Rows.Count > 0)
                    {
                        DataRow row = ds_ids.Tables[0].Rows[0];
                        int ticketID = VNDataRow.GetL(row, Asset.DtsFields.ID.Name);
                        if (ticketID > 0)
                        {
                            // The update stamps User_Confirmation with the current time and sets
                            // UIDAcceptAsset to NULL for that id. A second request with the same
                            // token therefore finds no row and gets the error redirect.
                            sb = new SQLStatementBuilder();
                            sb.Start_Update("tblDts");
                            sb.AddUpdateSet(Asset.DtsFields.User_Confirmation.Name, DateTime.Now);
                            sb.AddUpdateSetToNull(Asset.DtsFields.UIDAcceptAsset.Name);
                            sb.AddEqualCondition(Asset.DtsFields.ID.Name, ticketID);
                            rowsAffected = proj.DataStore(VNDataStore.DataStoreType.MSSQLQuariria).ExecuteNonQuery(sb);
                        }
                    }
                    // Success is exactly one changed row; 0 rows means no usable match.
                    if (rowsAffected == 1)
                    {
                        res.Result = true;
                        res.Message = "All Good";
                        res.Redirect = "/Good";
                        ar = Redirect(res.Redirect);
                    }
                }
                else
                {
                    res.Message = "Failed to open session";
                    MqEventLog.LogWarning("VNChoicesController.GetSQL - Failed to open session");
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged at Debug level and the user still receives the error
                // redirect built at the start.
                MqEventLog.LogError(e, MqEventLog.EventLogLevel.Debug);
            }
            return ar;
        }
        [HttpGet, Authorize]
        public ActionResult GetList(string project, GetListRequest request)
        {
            // The response is raw content: the JSON list on success, an empty string when the
            // project is null or the query does not exist, or the exception message on failure.
            string retStr = "";
            try
            {
                MqEventLog.LogInformation("Getting list for Project:" + project + "\nRequest:" + request.ToString(), MqEventLog.EventLogLevel.Debug);
                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                VNProject proj = session.OpenProject(project, useCache: false);
                if (proj != null && proj.Queries.Exists(request.QueryID))
                {
                    // Offset and Limit from the request go into DataListInfo together with the
                    // query, layout and sort ids.
                    DataListInfo dli = new DataListInfo(proj, request.QueryID, request.LayoutID, request.SortID, request.Offset, request.Limit);
                    // A FieldTemplate of 0 keeps the DataListInfo default; any other value is cast
                    // straight to FieldAliasTemplateEnum.
                    if (request.FieldTemplate != 0)
                    {
                        dli.FieldColumnsTemplate = (MqQueryEngine.FieldAliasTemplateEnum)request.FieldTemplate;
                    }
                    // A Limit of 0 means no page size was given, so the list is capped at
                    // MAX_RECORDS_LIST. For example, Limit 0 gives TopN 500, while Limit 50 is
                    // passed through the constructor and TopN is left alone.
                    if(request.Limit == 0)
                    {
                        dli.TopN = MAX_RECORDS_LIST;
                    }
                    retStr = proj.Records.GetJSON(dli);
                }
                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                retStr = e.Message;
            }

            return Content(retStr);
        }
        [HttpPost]
        public ActionResult GetTemplates(string project)
        {
            // When no session is obtained, this empty string is what goes back inside the
            // JsonResult.
            string retStr = "";
            JsonResult jsonRes;
            try
            {
                MqEventLog.LogInformation("Getting HelpDesk Template list for Project:" + project, MqEventLog.EventLogLevel.Debug);
                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                if (session != null)
                {
                    // An empty project name skips the template lookup, so the client still
                    // receives a serialized, empty DataSet.
                    DataSet ds = new DataSet();
                    if (!String.IsNullOrEmpty(project))
                    {
                        VNProject proj = session.OpenProject(project, useCache: false);
                        var ht = new HelpDeskTemplates(project, session);
                        ds = ht.GetTemplates();
                    }
                    ds.DataSetName = "Bravovio";
                    // The DataSet is serialized to indented JSON text here, before the JsonResult
                    // is built.
                    retStr = JsonConvert.SerializeObject(ds, Newtonsoft.Json.Formatting.Indented);
                    WebSessionProxy.OnEndRequest(Request);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                retStr = e.Message;
            }
            // The JsonResult wraps text that is already JSON, so the client receives a JSON string
            // whose content is itself JSON and must parse it twice.
            jsonRes = new JsonResult();
            jsonRes.Data = retStr;
            return jsonRes;
        }
        [HttpGet]
        public ActionResult FindFirstUserInput(string project, string matchKey)
        {
            // Only MatchKey is set, so SearchInFields stays null and FindFirst's template helpers
            // fall back to their default search fields.
            var frmRequest = new FindDtsRecordRequest()
            {
                MatchKey = matchKey
            };
            return FindFirst(project, frmRequest);
        }

        /// <summary>
        /// This Controller method is used when a single match is expected or a all matches case is okay.
        /// </summary>
        [HttpGet, NonAction]
        public ActionResult Get(string project, string id)
        {
            // NonAction keeps this overload from being routed; callers invoke it directly. It
            // searches only field id 1 for the given id.
            FindDtsRecordRequest request = new FindDtsRecordRequest()
            {
                MatchKey = id,
                SearchInFields = new[] { 1 }
            };
            return FindFirst(project, request);
        }

        /// <summary>
        /// This Controller method is also used when a single match is expected or a all matches case is okay.
        /// </summary>
        [HttpGet]
        public ActionResult Get(string project, string id, FindDtsRecordRequest request)
        {
            // The id from the route overrides any MatchKey sent in the request.
            request.MatchKey = id;
            // An absent or empty SearchInFields is replaced with field id 1; a caller-supplied
            // list is kept.
            if (request.SearchInFields == null || request.SearchInFields.Count() == 0)
            {
                request.SearchInFields = new[] { 1 };
            }
            return FindFirst(project, request);
        }
        [HttpPost]
        public ActionResult GetFieldValues(string project, string id, DTSRecordRequest request)
        {
            OperationResult<string> op = new OperationResult<string>();
            try
            {
                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                VNProject proj = session.OpenProject(project, useCache: false);
                var fv = new FieldValueCollection(proj);

                // The route id is converted with IfNullL and replaces any RecordID sent in the
                // body.
                request.RecordID = id.IfNullL();

                DtsRecord record = proj.Records.GetRecord(request.RecordID, true);

                // Only the field ids listed in FieldsToGet are written into the JSON.
                string jsonRes = record.GetJSON(request.FieldsToGet.ToArray());

                // An empty JSON string leaves Result unset and Data empty without adding an error
                // code.
                if (!String.IsNullOrEmpty(jsonRes))
                {
                    op.Result = true;
                    op.Data = jsonRes;
                }
                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                op.Result = false;
                op.ErrorCodes = MqException.CreateErrorCodes(ErrorId.UserInputError, e.Message);
            }
            return Json(op);
        }
        [HttpPost]
        public ActionResult GetFromRequest(string project, FindDtsRecordRequest request)
        {
            // With a null request this default, null ActionResult is returned.
            ActionResult result = default;

            if (request != null)
            {
                // Search fields are forced to field id 1 whatever the caller sent.
                request.SearchInFields = new int[] { 1 };
                return FindFirst(project, request);
            }
            return result;
        }
        [HttpPost]
        public ActionResult FindFirst(string project, FindDtsRecordRequest request)
        {
            // On a caught exception the error is only logged, and this result goes back without
            // error codes.
            OperationResult<string> op = new OperationResult<string>();
            try
            {
                if (request != null)
                {
                    MqCensusSessionCore session = WebSessionProxy.Get(Request);
                    // The project is taken from session.Projects.Get, not from OpenProject as in
                    // most actions here.
                    VNProject proj = session.Projects.Get(project);
                    FieldValueCollection jsonD = null;
                    int numberOfMatches = 0;
                    List<ErrorCode> errorCodes = null;

                    if (proj != null)
                    {
                        // Only Users and Resources projects are searched. Other templates leave
                        // both jsonD and errorCodes null, which ends at the "No valid match" log
                        // and an empty result.
                        switch (proj.TemplateID)
                        {
                            case VNProject.ProjTemplate.Users:
                                jsonD = GetDtsRecordInfo_Users(proj, request, out errorCodes, out numberOfMatches);
                                break;

                            case VNProject.ProjTemplate.Resources:
                                jsonD = GetDtsRecordInfo_Resources(proj, request, out errorCodes, out numberOfMatches);
                                break;

                            default:
                                //do nothing
                                break;
                        }
                    }
                    else
                    {
                        errorCodes = new List<ErrorCode>();
                        errorCodes.Add(new ErrorCode { ErrorId = ErrorId.UserInputError, ErrorMessage = "Not Valid Project" });
                    }
                    // Any error codes, such as an invalid project or a match that permissions
                    // hide, are passed on and stop data from being returned by the check below.
                    if (errorCodes != null)
                    {
                        op.ErrorCodes = errorCodes;
                    }
                    // Data is filled only when a record was read and no error was raised. A search
                    // with no match leaves both null and returns an empty result with no error
                    // code.
                    if ((jsonD != null) && (errorCodes == null))
                    {
                        MqEventLog.LogInformation("Record: " + jsonD.ToStringIDs(false), MqEventLog.EventLogLevel.Debug);
                        // Field values are written with their captions as JSON property names.
                        op.Data = jsonD.ToJSON(DtsFieldDef.JSONPropertyMapping.useCaptionAsJSONProperty);
                        op.Result = true;

                        // Several matches still return the one record GetRecordWithKeyMatchInField
                        // chose, with Result true. The count is added as a MultipleMatchesFound
                        // error code; for example, 3 matches give an error code carrying "3" next
                        // to the data.
                        if (numberOfMatches > 1)
                        {
                            op.ErrorCodes = MqException.CreateErrorCodes(ErrorId.MultipleMatchesFound, numberOfMatches.ToString());
                        }
                    }
                    else
                    {
                        MqEventLog.LogInformation($"No valid match found for: {request.MatchKey}, or no permissions for the record.", MqEventLog.EventLogLevel.Debug);
                    }
                    // OnEndRequest runs only for a non-null request that did not throw.
                    WebSessionProxy.OnEndRequest(Request);
                }
                else
                {
                    // A null request gets an InvalidRequest code, and Result is not set.
                    op.ErrorCodes = MqException.CreateErrorCodes(ErrorId.InvalidRequest, "Invalid Request");
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return Json(op, JsonRequestBehavior.AllowGet);
        }
        private int[] GetLayoutFields(VNProject proj, FindDtsRecordRequest request, params int[] defaultFieldIDs)
        {
            // The defaults are used unless the request's LayoutID names an existing list layout.
            // In that case the layout's field ids replace the defaults entirely and are not merged
            // with them.
            int[] ids = defaultFieldIDs;
            var layout = proj.ListLayouts.Get(request.LayoutID);
            if (layout != null)
            {
                ids = layout.GetFieldIDs();
            }

            return ids;
        }
        private FieldValueCollection GetDtsRecordInfo_Users(VNProject proj, FindDtsRecordRequest request, out List<ErrorCode> errorCodes, out int numberOfMatches)
        {
            int[] searchFields;
            // Reads the organization main service setting; it decides whether lunch ids are
            // searched below.
            string orgType = proj.Session.Settings.GetSettingValue(ConfigurationItemManager.Setting.OrganizationMainService);

            // A non-empty SearchInFields from the request overrides the defaults; a null array
            // makes the null-conditional comparison false.
            if (request != null && request.SearchInFields?.Length > 0)
            {
                searchFields = request.SearchInFields;
            }
            else
            {
                var lsi = new List<int>();
                // When the setting contains "edu" (an ordinal, case-sensitive match), Lunch_ID is
                // searched first, ahead of employee or student id, email, full name and user name.
                if (!String.IsNullOrEmpty(orgType) && orgType.Contains("edu"))
                {
                    lsi.Add(UserAccount.DtsFields.Lunch_ID.ID);
                }

                lsi.AddRange(new int[]
                {
                                            UserAccount.DtsFields.IDWithinOrganization_EmployeeID_StudentID.ID,
                                            UserAccount.DtsFields.Email_1.ID,
                                            UserAccount.DtsFields.Full_Name.ID,
                                            UserAccount.DtsFields.UserName.ID
                });

                searchFields = lsi.ToArray();
            }
            // Fields read from the matched user record, unless a list layout named in the request
            // replaces them in GetLayoutFields.
            var loadedFields = new int[] //returned
            {
                                        UserAccount.DtsFields.ID.ID,
                                        UserAccount.DtsFields.Full_Name.ID,
                                        UserAccount.DtsFields.UserName.ID,
                                        UserAccount.DtsFields.Email_1.ID,
                                        UserAccount.DtsFields.IDWithinOrganization_EmployeeID_StudentID.ID,
                                        UserAccount.DtsFields.First_Name.ID,
                                        UserAccount.DtsFields.Last_Name.ID,
                                        UserAccount.DtsFields.Grade_Level.ID,
                                        UserAccount.DtsFields.Homeroom_Teacher.ID,
                                        UserAccount.DtsFields.Location.ID,
                                        UserAccount.DtsFields.Category.ID,
                                        UserAccount.DtsFields.DisplayPic.ID,
                                        UserAccount.DtsFields.NumberOfRepairs.ID
            };

            return GetDtsRecordInfoCore(proj, request, searchFields, loadedFields, out errorCodes, out numberOfMatches);
        }
        private FieldValueCollection GetDtsRecordInfo_Resources(VNProject proj, FindDtsRecordRequest request, out List<ErrorCode> errorCodes, out int numberOfMatches)
        {
            // DeleteInvalidAssets runs on every Resources lookup before the search, so a read
            // request can also delete records.
            var rsd = new ResourcesSetupData(proj);
            rsd.DeleteInvalidAssets();

            int[] searchFields;
            if (request != null && request.SearchInFields?.Length > 0)
            {
                searchFields = request.SearchInFields;
            }
            else
            {
                // Without caller fields, assets are matched on record id, serial number or asset
                // tag.
                searchFields = new int[] //returned
                                    {
                                            Asset.DtsFields.ID.ID,
                                            Asset.DtsFields.SerialNumber.ID,
                                            Asset.DtsFields.AssetTag.ID,

                                    };
            }
            // Fields read from the matched asset, unless the request's layout supplies its own
            // list.
            var loadedFields = new int[]
            {
                Asset.DtsFields.ID.ID,
                Asset.DtsFields.Name.ID,
                Asset.DtsFields.SerialNumber.ID,
                Asset.DtsFields.AssetType.ID,
                Asset.DtsFields.AssetTag.ID,
                Asset.DtsFields.Location.ID,
                Asset.DtsFields.Model.ID,
                Asset.DtsFields.Manufacturer.ID,
                Asset.DtsFields.Status.ID,
                Asset.DtsFields.Allocated_To_Person.ID
            };

            return GetDtsRecordInfoCore(proj, request, searchFields, loadedFields, out errorCodes, out numberOfMatches);
        }
        private FieldValueCollection GetDtsRecordInfoCore(VNProject proj, FindDtsRecordRequest request, int[] searchFieldsIDs, int[] returnFieldIDs, out List<ErrorCode> errorCodes, out int numberOfMatches)
        {
            MqEventLog.LogInformationDebug($"Starting with {proj.Name}, " +
                $"Fields {string.Join(",", searchFieldsIDs ?? Array.Empty<int>())} ,"+
                $"ReturnFields:{string.Join(",", returnFieldIDs ?? Array.Empty<int>())} ,");
            FieldValueCollection jsonD = null;
            errorCodes = null;
            // request is dereferenced without a null check; FindFirst calls this only with a
            // non-null request. numberOfMatches is set by the search even when no record is
            // returned.
            var dtsRecord = proj.Records.GetRecordWithKeyMatchInField(
                userInput: request.MatchKey,
                fieldsToSearch: searchFieldsIDs,
                allowPartialMatch: request.AllowPartialMatch,
                numberOfMatches: out numberOfMatches);
            
            // No match returns null with errorCodes still null, which FindFirst reads as "no
            // match" and not as an error.
            if (dtsRecord != null)
            {
                // A record the current user cannot access yields no data and an error code saying
                // a match exists but is hidden by permissions.
                if (dtsRecord.IsAccessibleToMe)
                {
                    // The record's choice-value mode is switched to the caller's preference only
                    // while the fields are read. The finally block restores the previous value
                    // even when reading throws.
                    bool originalConversionSettings = dtsRecord.GetChoiceFieldValueAsID;
                    dtsRecord.GetChoiceFieldValueAsID = request.GetChoiceFieldValueAsID;
                    try
                    {
                        int[] layoutFieldsToReturn = this.GetLayoutFields(proj, request, returnFieldIDs);

                        string fieldIds = string.Join(",", layoutFieldsToReturn ?? Array.Empty<int>());
                        MqEventLog.LogInformation($"LayoutIDs: [{fieldIds}]");
                        jsonD = dtsRecord.GetMultipleFieldValues(layoutFieldsToReturn);
                    }
                    finally
                    {
                        dtsRecord.GetChoiceFieldValueAsID = originalConversionSettings;
                    }
                }
                else
                {
                    errorCodes = MqException.CreateErrorCodes(ErrorId.ExecuteCensusRequestFailure, "MATCH_FOUND_BUT_NOT_ACCESSIBLE_DUE_TO_PERMISSIONS");
                }
            }
            return jsonD;
        }
        [HttpPost]
        public string CIOMultiple(CIORequest request)
        {
            OperationResult<string> op = new OperationResult<string>();
            try
            {
                // Result stays true even when individual assets fail; those failures appear only
                // in ErrorCodes.
                op.Result = true;
                MqEventLog.LogInformation($" {request.CIOOption} from Project: {request.ProjectID} " +
                    $"\n Assets to {request.CIOOption}: " +
                    $"{String.Join(",", request.AltRecordIDs)}", MqEventLog.EventLogLevel.Debug);

                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                VNProject proj = session.OpenProject(request.ProjectID, useCache: false);

                List<string> errors = new List<string>();
                List<ErrorCode> errorCodes = new List<ErrorCode>();
                // Only a DoApply value of exactly 1 means apply; any other number is false.
                bool doApply = (request.DoApply == 1) ? true : false;

                Asset.ActionOnAssignmentLimitEnum actionOnLimit = (Asset.ActionOnAssignmentLimitEnum)request.ActionOnAssignmentLimit;

                int assignedTo = request.AssignTo;

                // The check-in/out helper matches the incoming ids against serial number and asset
                // tag, using the request's view, limit behaviour and extra field values.
                AssetCheckInOut aCheckInOut = new AssetCheckInOut(proj, new int[] { Asset.DtsFields.SerialNumber.ID, Asset.DtsFields.AssetTag.ID }, request.ViewID, actionOnLimit, request.FieldValues);


                // The numeric option from the request is cast straight to the operation enum, and
                // the same value picks the assignee rule below.
                AssetCheckInOut.CheckInOutOperationEnum action = (AssetCheckInOut.CheckInOutOperationEnum)request.CIOOption;

                // CheckIn and Up clear the assignee to UserMacros.None.ID, so request.AssignTo is
                // ignored for these operations.
                if(action == AssetCheckInOut.CheckInOutOperationEnum.CheckIn || action == AssetCheckInOut.CheckInOutOperationEnum.Up)
                {
                    assignedTo = UserMacros.None.ID;
                }
                
                // Each id is processed on its own and failures are added to the shared errors
                // list. One bad id therefore does not stop the rest.
                foreach (string recordID in request.AltRecordIDs)
                {
                    aCheckInOut.CheckInOut(action, recordID, assignedTo, doApply, errors);
                }

                foreach (string error in errors)
                {
                    errorCodes.Add(new ErrorCode()
                    {
                        ErrorId = ErrorId.UserInputError,
                        ErrorMessage = error
                    });
                }
                // At most 20 error codes are returned; for example, 35 failed ids give the first
                // 20 in list order.
                op.ErrorCodes = errorCodes.Take(20);

                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e, MqEventLog.EventLogLevel.Quiet);
                op.Result = false;
                op.ErrorCodes = MqException.CreateErrorCodes(ErrorId.UserInputError, e.Message);
            }
            return VNString.JSON_Serialize(op);
        }

        [HttpPost]
        public string AddListToContainer(DTSAssetsRequest request)
        {
            OperationResult<string> op = new OperationResult<string>();
            try
            {
                // Result starts as true and is set to false only when an exception is caught;
                // problems collected in errors appear only as error codes.
                op.Result = true;

                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                VNProject proj = session.OpenProject(VNProject.ProjTemplate.Resources);

                List<string> errors = new List<string>();
                List<ErrorCode> errorCodes = new List<ErrorCode>();

                int recID = 0;
                // The label has minute precision and is used as both serial number and asset tag,
                // so two containers created in the same minute get identical values.
                string label = $"Container {DateTime.Now.ToString("yyyy-MM-dd HH:mm")}";

                //Create container record and add the init fields
                AssetCreator ac = new AssetCreator(proj);
                FieldValueCollection fv = proj.FieldValuesToSave();
                // The new record is marked to be tracked as a container, and it is created with
                // the Container asset type.
                fv.Add(Asset.DtsFields.Track_As, (int)DtsRecord.TrackingState.Container);
                fv.Add(Asset.DtsFields.SerialNumber, label);
                fv.Add(Asset.DtsFields.AssetTag, label);
                recID = ac.Create((int)Asset.AssetTypes.Container, fv, out UpdatableDtsRecord.UpdateResults results);

                // A non-positive id means creation failed, and no items are processed.
                if (recID > 0)
                {
                    //Get the sub Records list 
                    var dtsRecCont = proj.Records.GetRecord(recID, false);
                    DeclaredDtsField dtsF = new DeclaredDtsField(Asset.DtsFields.Required_Assets.ID, Asset.DtsFields.Required_Assets.Name); ;
                    SubRecordCollection srColl = new SubRecordCollection(dtsRecCont, dtsF);

                    // An empty Values list is reported as an error, but the container record
                    // created above is kept.
                    if (request.Values.Any())
                    {
                        int[] fieldIDs = { Asset.DtsFields.SerialNumber.ID, Asset.DtsFields.AssetTag.ID };
                        int revision = dtsRecCont.GetRevision();
                        // When the new container's revision is 0, no items are matched or updated
                        // and no error is added for that case.
                        if (revision != 0)
                        {
                            foreach (string s in request.Values)
                            {
                                DtsRecord record = proj.Records.GetRecordWithKeyMatchInField(s, fieldIDs);
                                if (record != null)
                                {
                                    record.UpdateField(Asset.DtsFields.ToDoActions.ID, request.CheckOption);
                                }
                                else
                                {
                                    errors.Add(s);
                                }
                            }
                            //Update Revision
                            dtsRecCont.UpdateField(33, revision + 1);                        
                        }
                    }
                    else
                    {
                        errors.Add("The list must contain items.");
                    }
                }
                else
                {
                    errors.Add("The container could not be created.");
                }
                
                foreach (string error in errors)
                {
                    errorCodes.Add(new ErrorCode()
                    {
                        ErrorId = ErrorId.UserInputError,
                        ErrorMessage = error
                    });
                }
                // As in CIOMultiple, at most 20 error codes are returned.
                op.ErrorCodes = errorCodes.Take(20);

                WebSessionProxy.OnEndRequest(Request);

            }
            catch (Exception e)
            {
                MqEventLog.LogError(e, MqEventLog.EventLogLevel.Quiet);
                op.Result = false;
                op.ErrorCodes = MqException.CreateErrorCodes(ErrorId.UserInputError, e.Message);
            }
            return VNString.JSON_Serialize(op);
        }

        [HttpPost]
        public string DeviceMonitor(DeviceMonitorRequest request)
        {
            OperationResult<string> op = new OperationResult<string>();
            try
            {
                op.Result = true;

                // The device id, user and the reported coordinates are logged at Quiet level.
                MqEventLog.LogInformation($"Device monitor details| Device:{request.Device}, User:{request.User}" +
                    $", Longitude: {request.LocationLongitude}, Latitude: {request.LocationLatitude}", MqEventLog.EventLogLevel.Quiet);

                // This action does not use WebSessionProxy. It builds its own session from the
                // service logon file and closes it itself further down.
                VNLogonInfoFile logonFile = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                MqCensusSessionCore session = new MqCensusSessionCore();

                // When the session does not open, no lookup happens and the result goes back with
                // Result true and no error code.
                if (session.OpenTrustedSession(logonFile.User, logonFile.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER"))
                {
                    VNProject proj = session.OpenProject(VNProject.ProjTemplate.Resources);
                    int[] fieldIDs = { Asset.DtsFields.SerialNumber.ID, Asset.DtsFields.AssetTag.ID };
                    // The reported device id is matched against serial number or asset tag.
                    DtsRecord device = proj.Records.GetRecordWithKeyMatchInField(request.Device, fieldIDs);

                    if(device != null)
                    {
                        Decimal currentLat = device.GetFieldValueC(Asset.DtsFields.Location_Latitude);
                        Decimal currentLon = device.GetFieldValueC(Asset.DtsFields.Location_Longitude);
                        
                        FieldValueCollection fv = proj.FieldValuesToSave();

                        // Primary_User is updated only when the request carries a non-empty user.
                        if (!String.IsNullOrEmpty(request.User))
                        {
                            fv.Add(Asset.DtsFields.Primary_User, request.User);
                        }
                        // Stored coordinates are replaced only when the new reading is more than 5
                        // km from them. For example, a 3.2 km move updates only the user, while a
                        // 7 km move also writes the new latitude and longitude.
                        Decimal distance = GeoUtilities.CalculateDistanceKm(request.LocationLatitude, request.LocationLongitude, currentLat, currentLon);
                        if (distance > 5.0m)
                        {
                            fv.Add(Asset.DtsFields.Location_Latitude, request.LocationLatitude);
                            fv.Add(Asset.DtsFields.Location_Longitude, request.LocationLongitude);
                        }
                        // The update runs even when neither the user nor the location changed,
                        // using the base collection from FieldValuesToSave.
                        device.Update(fv);
                    }
                    else
                    {
                        op.ErrorCodes = MqException.CreateErrorCodes(ErrorId.UserInputError, $"Device with ID: {request.Device} does not exist.");
                    }
                }
                // The session is closed once both outcomes of OpenTrustedSession have been
                // handled.
                session.CloseSession();
                
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e, MqEventLog.EventLogLevel.Quiet);
                op.Result = false;
                op.ErrorCodes = MqException.CreateErrorCodes(ErrorId.UserInputError, e.Message);
            }
            return VNString.JSON_Serialize(op);
        }
        [HttpPost]
        public string GetData(GetDataRequest request)
        {
            RecData recD = new RecData();
            // numRecsFound starts at 0 and is replaced below only when a search ran without
            // throwing.
            recD.numRecsFound = 0;
            try
            {
                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                VNProject proj = session.OpenProject(request.ProjID, false);

                var matchingIDs = new int[0];
                MqEventLog.LogInformation("GetData " + request.Srch + " in fields " + string.Join(",", request.SrchFlds), MqEventLog.EventLogLevel.Debug);
                // Both a search string and at least one search field are needed; otherwise
                // matchingIDs stays an empty array and the response reports 0 records.
                if (!string.IsNullOrEmpty(request.Srch) && request.SrchFlds.Length != 0)
                {
                    // The exact search runs through the view and query. The partial-match search
                    // below is tried only when this returns null or nothing and the request allows
                    // partial matches.
                    matchingIDs = proj.Records.GetIDs(request.ViewID, request.SrchFlds, request.Srch, "", request.QueryID);

                    if (matchingIDs == null || matchingIDs.Count() == 0)
                    {
                        if (request.AllowPartialMatch)
                        {
                            matchingIDs = proj.Records.GetIDsWithPartialKeyMatchInField(request.Srch, request.SrchFlds);
                        }
                    }
                }
                if (matchingIDs != null)
                {
                    MqEventLog.LogInformation("Found " + matchingIDs.Length + " matches", MqEventLog.EventLogLevel.Debug);

                    if (matchingIDs.Length != 0)
                    {
                        // Only the first matching id gets its XML built, while numRecsFound
                        // reports the full count. For example, 4 matches return the first id, its
                        // XML and a count of 4.
                        int id = matchingIDs[0];
                        recD.id = id;
                        //construct sql and retrieve fields specified by user and merge
                        recD.xml = GetDataXML(id, request.ViewID, proj, session.DataStore(VNDataStore.DataStoreType.WEBQuaririaExpanded));
                    }
                    else
                    {
                        MqEventLog.LogInformation($"Found no matches when searching for {request.Srch} in fields {string.Join(",", request.SrchFlds)} for view {request.ViewID}");
                    }
                    recD.numRecsFound = matchingIDs.Length;
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return VNString.JSON_Serialize(recD);
        }

        private string GetDataXML(int ID, int viewID, VNProject proj, VNDataStore dsWeb)
        {
            // Returns an empty string when the SQL, the view's XML template or the query row is
            // missing, or when any step throws.
            string xml = "";
            try
            {
                var view = new WebView(proj, viewID);
                string sql = GetDataSQL(dsWeb, view, ID);

                if (sql != "")
                {
                    // The view's XMLData attribute is the template; it holds [ColumnName]
                    // placeholders that are replaced with the values of the first result row.
                    string xmlTemplate = view.Attributes.GetValue(WebViewAttributeCollection.Attribute.XMLData);
                    if (xmlTemplate != "")
                    {
                        DataSet ds = proj.ExecuteQuery(sql);

                        // Only the first row is used. Rows[0] on an empty table throws, and the
                        // catch below then leaves xml empty.
                        if (ds.Tables[0] != null && ds.Tables[0].Rows[0] != null)
                        {
                            xml = xmlTemplate;
                            foreach (DataColumn col in ds.Tables[0].Columns)
                            {
                                string colName = col.ColumnName;
                                string colValue = ds.Tables[0].Rows[0][colName].IfNull();

                                if (colName != "")
                                {
                                    // Values longer than 2,500,000 characters are cut before
                                    // encoding.
                                    colValue = FormatFieldValue(colValue);
                                    //Just encode for xml here....nothing else
                                    colValue = VNString.EncodeXMLData(colValue);
                                    // Backslashes are doubled before newlines are rewritten, so
                                    // the "\n" sequences added next are not doubled again. For
                                    // example, C:\tmp followed by a line break becomes C:\\tmp\n
                                    // as literal text.
                                    colValue = colValue.Replace("\\", "\\\\");
                                    colValue = colValue.Replace("\n", "\\n");
                                    // Each value is also passed through SecurityElement.Escape,
                                    // and every occurrence of its [ColumnName] placeholder is
                                    // replaced. A column with no placeholder in the template
                                    // changes nothing.
                                    xml = xml.Replace($"[{colName}]", System.Security.SecurityElement.Escape(colValue));
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return xml;
        }

        private string FormatFieldValue(string value)
        {
            // Any exception while trimming leaves the value as it was passed in.
            string strValue = value;
            try
            {
                strValue = TrimValueToMaxLength(value);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return strValue;
        }

        private string TrimValueToMaxLength(string value)
        {
            // 2,500,000 characters is the limit; for example, a 3,000,000-character value keeps
            // its first 2,500,000.
            if (value.Length > 2500000)
            {
                value = value.Substring(0, 2500000);
            }
            return value;
        }

        private string GetDataSQL(VNDataStore dsWeb, WebView view, int ID)
        {
            string goodsql = "";
            try
            {
                string strSQLTmplt = "";
                // SQL templates are kept per view id in the process-wide GlobalState.WebFieldSQLs
                // list, so later requests for the same view skip building the form template.
                if (GlobalState.WebFieldSQLs.Exists(x => x.ViewID == view.ID))
                {
                    strSQLTmplt = GlobalState.WebFieldSQLs.Find(x => x.ViewID == view.ID).SQL;
                }
                // When nothing is cached, or the cached SQL is empty, the template is built from
                // the view's form. Only a non-empty result is added to the cache, so an empty
                // template is rebuilt on the next call.
                if (strSQLTmplt == "")
                {
                    var dtsForm = new DtsForm(view);
                    strSQLTmplt = dtsForm.GetLoadRecordSQLTemplate();


                    if (strSQLTmplt != "")
                    {
                        var wfSQL = new WebFieldSQL()
                        {
                            ViewID = view.ID,
                            SQL = strSQLTmplt
                        };
                        GlobalState.WebFieldSQLs.Add(wfSQL);
                    }
                }

                if (strSQLTmplt != "")
                {
                    // Every "%1" in the template becomes the record id; for example, a condition
                    // written as nID=%1 becomes nID=57 for id 57.
                    goodsql = strSQLTmplt.Replace("%1", ID.ToString());
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return goodsql;
        }
        /// <summary>
        /// Validates an excel file
        /// </summary>
        /// <param name="request">The specified excel file and the id of the configuration</param>
        /// <returns>List of error codes</returns>
        [HttpPost, AllowAnonymous]
        public ActionResult ExcelValidator(ExcelValidatorRequest request)
        {
            // Result starts as true. A missing file name, a configuration id of 0 or less, or no
            // session returns true with no data; only a path rejected by GetImportFilePath sets it
            // to false.
            var resultOperation = new OperationResult<string>()
            {
                Result = true
            };
            try
            {
                MqEventLog.LogInformationDebug($"file:{request.ExcelFile}, Configuration:{request.ConfigurationID}");
                if (!String.IsNullOrWhiteSpace(request.ExcelFile) && (request.ConfigurationID > 0))
                {
                    MqCensusSessionCore session = WebSessionProxy.Get(Request);
                    if (session != null)
                    {
                        // The configuration id is the subfolder name. An empty return means the
                        // file resolved outside that folder and is not processed.
                        string fileToProcess = GetImportFilePath(request.ConfigurationID.ToString(), request.ExcelFile);
                        if (!String.IsNullOrWhiteSpace(fileToProcess))
                        {
                            MqEventLog.LogInformation("File to process:" + fileToProcess);
                            ExcelImportValidator impo = new ExcelImportValidator(session, fileToProcess, request.ConfigurationID);

                            // When validation errors exist they are returned as Data. When there
                            // are none, the validator's TempFile is passed to MqFileUtils.TmpFile
                            // and Data stays empty.
                            if (impo.GetListErrors().Any())
                            {
                                resultOperation.Data = impo.GetErrors();
                            }
                            else
                            {
                                MqFileUtils.TmpFile(impo.TempFile);
                            }
                            MqEventLog.LogInformation("Validation Result:" + resultOperation.Data);
                        }
                        else
                        {
                            resultOperation.Result = false;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                resultOperation.ErrorCodes = GetErrorCodeFromException(e);
            }
            // This action ends with WebSessionProxy.Close, not OnEndRequest, and the call runs
            // after the try/catch on every path.
            WebSessionProxy.Close(Request);
            return Json(resultOperation);
        }
        /// <summary>
        /// Create an ErrorCode from an exception
        /// </summary>
        /// <param name="e">Exception to check</param>
        /// <returns>An enumerable list of error codes</returns>
        private IEnumerable<ErrorCode> GetErrorCodeFromException(Exception e)
        {
            // A null exception gives an empty sequence; otherwise a single code is built from an
            // MqException wrapping it.
            if (e != null)
            {
                return new List<ErrorCode>()
                {
                    new MqException(e).GetErrorCode()
                };
            }
            return Enumerable.Empty<ErrorCode>();
        }
        private string GetImportFilePath(string subFolder, string fileName)
        {
            // The requested path is combined under the import root and the subfolder, then both
            // paths are normalized with GetFullPath.
            string folder = System.IO.Path.Combine(BRAVOVIOInstallationPaths.ConfigurationImportsFolder(), subFolder);
            string path = System.IO.Path.Combine(folder, fileName);
            // A trailing separator is appended so a sibling folder sharing a prefix, such as "12x"
            // beside "12", does not pass the prefix test.
            string fullFolder = System.IO.Path.GetFullPath(folder).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            string fullPath = System.IO.Path.GetFullPath(path);
            // The path is accepted only when its normalized form starts with the folder (ignoring
            // case), and the combined, not the normalized, path is returned. For example, a file
            // name of ..\13\a.xlsx under subfolder 12 resolves into 13 and yields "".
            return fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase) ? path : "";
        }
        /// <summary>
        /// Upon client error in the file, will continue the import without corrections
        /// </summary>
        /// <param name="request">Files to process</param>
        /// <returns></returns>
        [HttpPost, AllowAnonymous]
        public ActionResult ExcelContinue(ExcelValidatorRequest request)
        {
            var resultOperation = new OperationResult<string>()
            {
                Result = true
            };
            try
            {
                if (!String.IsNullOrWhiteSpace(request.ExcelFile) && (request.ConfigurationID > 0))
                {
                    MqCensusSessionCore session = WebSessionProxy.Get(Request);
                    if (session != null)
                    {
                        // The base file name is checked against the import folder, and the ".err"
                        // file next to it is renamed back to that name.
                        string fileToProcess = GetImportFilePath(request.ConfigurationID.ToString(), request.ExcelFile);

                        MqEventLog.LogInformationDebug($"User said yes. Continuing import...{fileToProcess} " +
                            $"from {request.ExcelFile}");

                        if (!String.IsNullOrWhiteSpace(fileToProcess))
                        {
                            MqFileUtils.RenameFile(fileToProcess + ".err", fileToProcess);
                        }
                        else
                        {
                            resultOperation.Result = false;
                        }
                    }
                }
                else
                {
                    // Without a file name and a positive configuration id, the action reports
                    // Result false.
                    resultOperation.Result = false;
                }
            }
            catch (Exception e)
            {
                resultOperation.ErrorCodes = GetErrorCodeFromException(e);
                MqEventLog.LogError(e);
            }
            return Json(resultOperation);
        }
        [HttpPost, AllowAnonymous]
        public ActionResult ExcelCancel(ExcelValidatorRequest request)
        {
            var resultOperation = new OperationResult<string>()
            {
                Result = true
            };
            try
            {
                if (!String.IsNullOrWhiteSpace(request.ExcelFile) && (request.ConfigurationID > 0) && WebSessionProxy.Get(Request) != null)
                {
                    // Here the name with ".err" appended is what is checked and passed to
                    // MqFileUtils.Backup.
                    string fileToProcess = GetImportFilePath(request.ConfigurationID.ToString(), request.ExcelFile + ".err");
                    MqEventLog.LogInformationDebug($"User said no. Not continuing import.{fileToProcess}");
                    if (!String.IsNullOrWhiteSpace(fileToProcess))
                    {
                        MqFileUtils.Backup(fileToProcess);
                    }
                    else
                    {
                        resultOperation.Result = false;
                    }
                }
                else
                {
                    resultOperation.Result = false;
                }
            }
            catch (Exception e)
            {
                resultOperation.ErrorCodes = GetErrorCodeFromException(e);
                MqEventLog.LogError(e);
            }
            return Json(resultOperation);
        }
        /// <summary>
        /// Retrieves the list of Columns for the specified Project
        /// </summary>
        /// <param name="project">Name of Project</param>
        /// <param name="request">Required parameters for retrieving the fields</param>
        /// <param name="_session">Testing </param>
        /// <returns></returns>
        [HttpGet]
        public ActionResult GetFieldsList(string project, GetFieldsRequest request, MqCensusSessionCore _session)
        {
            // The response is raw content: the JSON list of fields, an empty string when no
            // project could be opened, or the exception message.
            string retData = "";
            try
            {
                var lstFields = new List<FieldSimple>();
                MqEventLog.LogInformation("Getting list of fields for Project:" + project + "\nRequest:" + request.ToString(),
                    MqEventLog.EventLogLevel.Debug);
                MqCensusSessionCore session = null;
                session = WebSessionProxy.Get(Request);
                // A null session gives a null project, so the action returns an empty string.
                VNProject proj = session?.OpenProject(project, useCache: false);
                if (proj != null)
                {
                    // Only the WebView feature is handled; any other FeatureID serializes the
                    // empty list.
                    switch (request.FeatureID)
                    {
                        case (int)ConfigurationImport.ConfOption.WebView: //views
                            {
                                var web = proj.WebViews.FirstOrDefault(view => view.ID == request.ViewID);
                                if (web != null)
                                {
                                    // When the database reports a newer generation date than the
                                    // one held in the session's view, the view's field list is
                                    // cleared and the stored date is moved forward.
                                    var generationDate = WebView.GetLastGenerationDate(proj, request.ViewID);

                                    MqEventLog.LogInformationDebug($"Database:{generationDate.ToString()}," +
                                    $"Session:{web.LastGen}");
                                    //Check if table was modified
                                    if (generationDate > web.LastGen)
                                    {
                                        web.ClearViewFields();
                                        web.LastGen = generationDate;
                                    }
                                    
                                    var webFields = web.Fields;
                                    
                                    foreach (var fld in proj.Fields.List)
                                    {
                                        // A field is listed when it is visible, is not a
                                        // MultipleChild relationship and is among the view's
                                        // fields. The output follows the order of
                                        // proj.Fields.List.
                                        if (fld.Visible && fld.RelationshipType != TableRelationshipType.MultipleChild && webFields.Exists(wwf => wwf.ID == fld.ID))
                                        {
                                            lstFields.Add(new FieldSimple() { ID = fld.ID, Caption = fld.Caption });
                                        }
                                        else
                                        {
                                            // The logged Relationship flag is true when the field
                                            // is not a MultipleChild, which is the opposite
                                            // reading of the exclusion test.
                                            MqEventLog.LogWarning($"field:{fld.Name} was not added:" +
                                                $"Visible:{fld.Visible}," +
                                                $"Relationship:{fld.RelationshipType != TableRelationshipType.MultipleChild}," +
                                                $"Exported:{webFields.Exists(wwf => wwf.ID == fld.ID)}", MqEventLog.EventLogLevel.Debug);
                                        }
                                    }
                                }
                                break;
                            }
                    }
                    retData = VNString.JSON_Serialize(lstFields);
                }
                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                retData = ex.Message;
            }
            return Content(retData);
        }

        [HttpPost]
        public string UpdateSubRecord(string project, DTSSubRecordRequest request)
        {
            OperationResult<string> op = new OperationResult<string>();
            try
            {
                // Result starts as true; a RecordID of 0 or less skips the work and still returns
                // success.
                op.Result = true;
                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                VNProject proj = session.OpenProject(project, useCache: false);

                FieldValueCollection fv = proj.FieldValuesToSave();
                if (MqEventLog.CurrentLogLevel == MqEventLog.EventLogLevel.Debug)
                {
                    MqEventLog.LogInformation($"Request:{VNString.JSON_Serialize(request)}", MqEventLog.EventLogLevel.Debug);
                }
                fv.Add(request.FieldValues);

                if (request.RecordID > 0)
                {
                    var dtsRecord = proj.Records.GetRecord(request.RecordID, false);
                    UpdatableDtsRecord.UpdateResults results = null;
                    if (dtsRecord != null)
                    {
                        // A SubRecordID of 0 or less adds a new sub-record to the record's task
                        // collection; a positive id updates that existing sub-record.
                        if (request.SubRecordID <= 0)
                        {
                            SubRecordTaskCollection recordTaskCollection = new SubRecordTaskCollection(dtsRecord);
                            recordTaskCollection.Add(fv, ref results);
                        }
                        else
                        {
                            SubRecordTask srt = new SubRecordTask(request.SubRecordID, dtsRecord);
                            srt.Update(fv, ref results);
                        }
                        
                        // As in UpdateFields, a non-empty Message in the update results is treated
                        // as failure, and the text is copied into every error field.
                        if ((results != null) && !String.IsNullOrEmpty(results.Message))
                        {
                            op.Result = false;
                            op.ErrorCodes = new[]
                            {
                                            new ErrorCode()
                                            {
                                                ErrorId = ErrorId.ExecuteCensusRequestFailure,
                                                ErrorMessage = results.Message,
                                                Key = results.Message,
                                                KeyName = results.Message
                                            }
                                        };
                        } else
                        {
                            op.Result = true;
                        }
                    }
                    else
                    {
                        // The parent record was not found, so a generic Undefined error is
                        // returned.
                        op.Result = false;
                        op.ErrorCodes = new[]
                                        {
                                            new ErrorCode()
                                            {
                                                ErrorId = ErrorId.Undefined,
                                                ErrorMessage = "Undefined",
                                                Key = "Undefined",
                                                KeyName = "Undefined"
                                            }
                                        };
                    }
                }
                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                op.Result = false;
                op.ErrorCodes = MqException.CreateErrorCodes(ErrorId.ExecuteCensusRequestFailure, e.Message);
            }
            _profiler.Stop();
            _profiler.Finish();
            return VNString.JSON_Serialize(op);
        }
        [HttpPost]
        public ActionResult GetPData(DTSRecordRequest request)
        {
            OperationResult<string> op = new OperationResult<string>();
            MqCensusSessionCore session = WebSessionProxy.Get(Request);
            VNProject proj = session.OpenProject(request.ProjectIDOrName, false);

            // Only the first id in FieldsToGet is requested; Key and RecordID go unchanged into
            // the parameters.
            var data = new CryptoDtsRecord(proj);
            var param = new CryptoDtsRecord.GetDataParams()
            {
                FieldIDToGet = request.FieldsToGet[0],
                Key = request.Key,
                RecordID = request.RecordID
            };
            // GetPData reports success as its return value. The data or the error message comes
            // back through the out strings, and the error text becomes an
            // ExecuteCensusRequestFailure code.
            if (data.GetPData(param, out string str, out string errmsg))
            {
                op.Result = true;
                op.Data = str;
            }
            else
            {
                op.Data = null;
                op.Result = false;
                op.ErrorCodes = MqException.CreateErrorCodes(ErrorId.ExecuteCensusRequestFailure, errmsg);
            }
            return Json(op);
        }
        [HttpPost]
        public ActionResult SubmitBatchAction(string project, BatchAction request)
        {
            OperationResult<FindIdResponse> op = new OperationResult<FindIdResponse>();
            try
            {
                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                VNProject proj = session.OpenProject(project, useCache: false);
                var curatorProj = session.Projects.Get(CuratorTemplate.THIS_TEMPLATE);

                request.RecordIDs = new[] { "HM-3D01", "FLITED17", "PPX2055", "S708GB", "S4NL121", "NXG55AA01171815D509600" };

                int parentAssetIdTemp = 0;
                Asset parent = session.AssetCollection.GetAsset(parentAssetIdTemp);
                if (parent != null)
                {
                    Container container = new Container(parent.DtsRecAsset);

                    if (!parent.Actions.AreAllActionsExecuted(VNAction.ActionTypeEnum.MaskAllNonENUMerics))
                    {
                        MqEventLog.LogWarning($"Could not start a new action until the previous ones are complete for {parent.ID} ");
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                op.Result = false;
                op.ErrorCodes = MqException.CreateErrorCodes(ErrorId.ExecuteCensusRequestFailure, e.Message);
            }
            _profiler.Stop();
            _profiler.Finish();
            return Json(op);
        }
    }
}
