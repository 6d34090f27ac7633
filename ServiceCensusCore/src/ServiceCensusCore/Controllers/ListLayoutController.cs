/*
 * Reads, updates and looks up list layouts of a project opened through the request's web session.
 * Each route wraps its outcome in an OperationResult whose Data, when set, is itself a JSON
 * string, and then serializes the whole result, so clients decode twice. Exceptions are logged and
 * reported as Result false with error codes carrying the exception message.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Web.Mvc;

namespace ServiceCensusCore.Controllers
{
    /// <summary>
    /// Gets and updates list layouts.
    /// </summary>
    public class ListLayoutController : Controller
    {
        /// <summary>
        /// This is to address a request from a partner company to test routes for communication to the service
        /// </summary>
        /// <param name="id">The id.</param>
        /// <param name="project">The project.</param>
        /// <returns>System.String.</returns>
        [HttpPost]
        public string GetListLayoutTest(string id, int project)
        {
            // Fixed reply with no session or lookup, for checking that the route can be reached.
            return @"Response ok";
        }
        /// <summary>
        /// Gets the list layout.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <param name="project">The project.</param>
        /// <returns>System.String.</returns>
        [HttpPost]
        public string GetListLayout(string id, int project)
        {
            OperationResult<string> ret = new OperationResult<string>();
            try
            {
                MqEventLog.LogInformation("Getting list layout info: " + id);

                // An empty id skips all work and returns the result as constructed, without ending
                // the web-session request.
                if (!string.IsNullOrEmpty(id))
                {
                    MqCensusSessionCore session = WebSessionProxy.Get(Request);
                    VNProject proj = session.OpenProject(project, false);
                    // A non-numeric id throws here and is reported through the catch with the
                    // exception message.
                    int listLayoutID = int.Parse(id);
                    ListLayout listLayout = proj.ListLayouts.Get(listLayoutID);
                    if (listLayout != null)
                    {
                        ret.Result = true;
                        ret.Data = VNString.JSON_Serialize(listLayout);
                        MqEventLog.LogInformation("Finished serializing the list layout with ID : " + id);
                    }
                    else
                    {
                        MqEventLog.LogInformation("Did not find the specified list layout with ID : " + id);
                    }
                    // Reached whether or not the layout was found, but skipped when anything above
                    // throws.
                    WebSessionProxy.OnEndRequest(Request);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                ret.Result = false;
                ret.ErrorCodes = MqException.CreateErrorCodes(ErrorId.GeneralException, e.Message);
            }
            return VNString.JSON_Serialize(ret);
        }

        /// <summary>
        /// Replaces the columns and caption of an existing layout. The session is fetched outside
        /// the try, so a failure there is not wrapped into an OperationResult. An unknown layout ID
        /// leaves currentListLayout null, and the update call then fails into the catch.
        /// </summary>
        [HttpPost]
        public string UpdateListLayout(string id, int project, ListLayoutRequest listLayout)
        {
            OperationResult<string> ret = new OperationResult<string>();
            var session = WebSessionProxy.Get(Request);
            try
            {
                if (!string.IsNullOrEmpty(id))
                {
                    VNProject proj = session.OpenProject(project, false);
                    int listLayoutID = int.Parse(id);
                    ListLayout currentListLayout = proj.ListLayouts.Get(listLayoutID);

                    ret.Result = currentListLayout.Update(listLayout.Columns, listLayout.Caption);

                    WebSessionProxy.OnEndRequest(Request);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                ret.Result = false;
                ret.ErrorCodes = MqException.CreateErrorCodes(ErrorId.GeneralException, e.Message);
            }
            return VNString.JSON_Serialize(ret);
        }

        /// <summary>
        /// Finds the first layout whose caption matches. Result is set true before the lookup, so a
        /// caption with no match still reports success, with the serialized null lookup result in
        /// Data.
        /// </summary>
        [HttpPost]
        public string GetListLayoutID(string layoutName, int project)
        {
            OperationResult<string> ret = new OperationResult<string>();
            try
            {
                if (!string.IsNullOrEmpty(layoutName))
                {
                    MqCensusSessionCore session = WebSessionProxy.Get(Request);
                    VNProject proj = session.OpenProject(project, false);
                    ret.Result = true;
                    var layout = proj.ListLayouts.GetFirstByCaption(layoutName);
                    
                    ret.Data = VNString.JSON_Serialize(layout);
                    WebSessionProxy.OnEndRequest(Request);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                ret.Result = false;
                ret.ErrorCodes = MqException.CreateErrorCodes(ErrorId.GeneralException, e.Message);
            }
            return VNString.JSON_Serialize(ret);
        }
    }
}
