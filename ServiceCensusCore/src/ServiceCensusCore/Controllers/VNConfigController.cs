/*
 * Runs maintenance operations by URL and returns their text as plain content. RunTask turns the
 * numeric id into a VNConfigDefinitions.Task and offers it first to VNConfigTaskExecuter; only
 * tasks the executer does not run reach the local switch, whose one case runs the health checks
 * and appends an asset-sync status. RunSystemQuery renders every session project's mail queue as
 * HTML tables, but only when the caller's key matches. In both actions an exception replaces the
 * text with the exception message.
 */
using MqCenCore;
using System;
using System.Web.Mvc;
using static MqCenCore.VNConfigDefinitions;
using RecordImporter;
using MqUtilsNET;

namespace ServiceCensusCore.Controllers
{
    public class VNConfigController : Controller
    {
        public ActionResult RunTask(int id)
        {
            string urlText = "";
            try 
            {
                MqEventLog.LogInformation(string.Format("Running Task {0}", id));
                MqCensusSessionCore session = WebSessionProxy.Get(Request);

                // Any integer is accepted; a value with no matching Task member goes to the
                // executer unchanged and, if not run there, matches no case below.
                VNConfigDefinitions.Task task = (VNConfigDefinitions.Task)id;
                if (!VNConfigTaskExecuter.RunTask(task, session, ref urlText))
                {
                    switch (task)
                    {
                        case VNConfigDefinitions.Task.ExecuteHealthChecks:
                            BRAVOVIOComputerHealthMonitor healthCheck = new BRAVOVIOComputerHealthMonitor(session);
                            bool nothingToDo = false;
                            // nothingToDo is filled by ExecuteChecks through ref but is not read
                            // afterwards.
                            healthCheck.ExecuteChecks(ref nothingToDo);
                            MqEventLog.LogInformationDebug("Finished:healthExecuteCheck");
                            // The AssetManGeneric project is opened in the session before the
                            // asset-sync status is taken.
                            session.OpenProject(VNProject.VNProjects.AssetManGeneric);
                            //reports mqsaSyncEmployee health
                            urlText += "Google:\n" + GoogleConnector.CheckAssetSyncIsHealthy(session);
                            MqEventLog.LogInformationDebug("Finished:Google ExecuteHealthChecks");
                            break;
                    }
                }
                WebSessionProxy.OnEndRequest(Request);
            }
            catch(Exception ex)
            {
                MqEventLog.LogError(ex);
                urlText = ex.Message;
            }

            return Content(urlText);
        }
        /// <summary>
        /// Run specific user-defined system SQL query via link
        /// </summary>
        /// <param name="queryName">Name of the table inside the warehouse</param> 
        /// <param name="secKey">User Security Key to execute with</param>
        public ActionResult RunSystemQuery(string queryName, string secKey)
        {
            string urlText = "";
            // Without the expected key nothing runs and an empty response is returned.
            if (secKey == "<SYSTEM_QUERY_KEY>")
            {
                try
                {
                    MqEventLog.LogInformation(string.Format("Running System SQL {0}", queryName), MqEventLog.EventLogLevel.MqProcessEnd);
                    MqCensusSessionCore session = WebSessionProxy.Get(Request);
                    string query = "";
                    // MailQueue is the only name acted on; any other name still gets the session
                    // and ends the request, but returns an empty page.
                    if (queryName == "MailQueue")
                    {
                        query = string.Format("select * from {0}", "tblMailQueue");
                        // For each project a rule and heading come before that project's
                        // tblMailQueue rows, exported in the HTMLTable format and decoded as
                        // UTF-8.
                        foreach (VNProject aProj in session.Projects)
                        {
                            urlText += string.Format("<hr>Mails to send for {0}", aProj.Name);
                            VNExport refExport = new VNExport();
                            refExport.Init(aProj);
                            byte[] bytes = refExport.Export(query, "HTMLTable");
                            urlText += System.Text.Encoding.UTF8.GetString(bytes);
                        }
                    }
                    WebSessionProxy.OnEndRequest(Request);
                }
                catch (Exception ex)
                {
                    MqEventLog.LogError(ex);
                    urlText = ex.Message;
                }
            }
            return Content(urlText);
        }
    }
}
