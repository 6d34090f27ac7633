/*
 * Adds project-specific server logic. GetDTSRecordID returns the record ID in a named project
 * whose field holds a posted value, finding the field by numeric ID or else by its GID, and
 * matching by host name only for the URL field of the employee-manager project.
 * CustomerProduct_OnBeforeSave is a save hook that adds the client's IP address as the WAN address
 * for employee-manager-template projects, but only when IsVNSLocal says the session runs on the
 * recognised host. IsVNSLocal compares hosts once and keeps the answer in WebCache.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Net.Http;
using System.Web.Mvc;
using CyneZo;

namespace ServiceCensusCore.Controllers
{
    /// <summary>
    /// Controller to implement specific server-side functionality for the network specialist project
    /// Basically, it intercepts the "regular" logic.
    /// </summary>
    public class VNSController : Controller
    {        
        /// <summary>
        /// This function returns the ID of the Asset record (IsDataSource=false) where the given field has the given value
        /// If the service sends a valid Device GUDID, but the Device has NOT been associated in VNDB
        /// the ID=0 will be returned
        /// </summary>

        [HttpPost]
        public int GetDTSRecordID(string project, DTSValueToMatch fldValToMatch)
        { 
            // Stays 0 when the project or field is not found or a lookup throws; the result is
            // always logged with the request as JSON before returning.
            int dtsAssetID = 0;
            string val = MqCenUtils.IfNull(fldValToMatch.Value);
            try
            {
                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                VNProject proj = session.OpenProject(project, false);
                if (proj != null)
                {
                    Field fld = proj.Fields.GetField(fldValToMatch.ID);
                    if (fld == null)
                    {
                        // Falls back to a lookup by the field's GID when the numeric ID finds no
                        // field.
                        fld = proj.Fields.GetField(fldValToMatch.fieldGID, true);
                    }
                    if (fld != null)
                    {
                        //if the queried field is "URL", fo a match ignoring protocol (http/https).
                        if (fld.ID == (int)Asset.DtsFields.URL && proj.ID == (int)VNProject.VNProjects.EMPLOYEE_MANAGER)
                        {
                            // Only this field and project pair uses host-name matching; every
                            // other field goes through Records.GetID.
                            dtsAssetID = proj.Records.GetID_MatchURLHostName(fld, val);
                        }
                        else
                        {
                            dtsAssetID = proj.Records.GetID(fld, val);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            MqEventLog.LogInformation("Returning the DTSRecordID:" + dtsAssetID + " for the request:\n" + VNString.JSON_Serialize(fldValToMatch),MqEventLog.EventLogLevel.MqProcessEnd);
            return dtsAssetID;
        }              

        /// <summary>
        /// Save hook that may add a WAN address value to the field values before a record is saved;
        /// exceptions are logged and the save values are left as they were at that point.
        /// </summary>
        public static void CustomerProduct_OnBeforeSave(FieldValueCollection fldValues, System.Web.HttpRequest request, VNProject saveInProject)
        {
            try
            {
                // Both conditions must hold, and because && short-circuits, IsVNSLocal is
                // evaluated only for employee-manager-template projects.
                if (saveInProject.TemplateID == VNProject.ProjTemplate.EmployeeManager && IsVNSLocal(saveInProject.Session))
                {
                    string ipAddress = WebSessionHelper.GetClientIpAddress(request);
                    if (!string.IsNullOrEmpty(ipAddress))
                    {
                        // Nothing is added when no client IP address is found.
                        fldValues.Add(Asset.DtsFields.WAN_Address, ipAddress);
                    }
                }
            }
            catch(Exception ex)
            {
                MqEventLog.LogError(ex);
            }
           
        }
        /// <summary>
        /// Checks if the session has the VNS Database
        /// if yes will be the VNS local Cloud
        /// </summary>
        private const string CACHE_ISVNS = "IsVNS";
        /// <summary>
        /// Decides once per cache: the first call compares the session's public host with a fixed
        /// host, stores the result under IsVNS, and later calls return the cached value without
        /// looking at the session. Since the cache key is fixed, that first answer applies to every
        /// session sharing the cache.
        /// </summary>
        public static bool IsVNSLocal(MqCensusSessionCore session)
        {
            bool isVNS = false;
            bool isSaved;
            //the local is a one time usage, one time false no more checks
            isVNS = WebCache.GetB(CACHE_ISVNS, out isSaved);

            if (!isSaved)
            {
                // Only host parts are compared, so a different scheme or path in the public URL
                // does not change the result.
                string currentHostUrl = MqUtilsNET.URI.GetPart(session.PublicURL(), MqUtilsNET.URI.URLPartEnum.Host);
                string vnsUrl = MqUtilsNET.URI.GetPart("https://vns.example/", MqUtilsNET.URI.URLPartEnum.Host);

                isVNS = currentHostUrl == vnsUrl;
                WebCache.SetB(CACHE_ISVNS, isVNS);
            }
            
            return isVNS;
        }
    }

    
}
