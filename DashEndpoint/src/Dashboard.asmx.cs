/*
 * Script-callable web methods for the dashboard. Each data method parses its provider argument
 * into DashBoardProvider, builds a data provider bound to the caller's web session, forwards the
 * query arguments and returns the resulting XML. UpdateWidgets edits the stored layout by removing
 * and then adding widget IDs. UpdateWidgetLocations replaces the stored layout with a
 * client-supplied string after passing it through DashBoardLayout. Every method catches and logs
 * all exceptions, so a failure reaches the caller as a null result or an empty reply rather than a
 * fault.
 */
using System;
using System.Web;
using System.Web.Services;
using System.Xml.Linq;

namespace DashEndpoint
{
    /// <summary>
    /// ScriptMethod with ResponseFormat.Xml makes script callers receive each returned XElement as
    /// XML rather than JSON.
    /// </summary>
    [WebService(Namespace = "http://vendor.example/webservices/dashboard/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class Dashboard : System.Web.Services.WebService
    {
        /// <summary>
        /// Passes both project and query pairs straight to the provider's GetPercentage. It returns
        /// null if the provider name fails to parse or the provider call throws.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [System.Web.Script.Services.ScriptMethod(ResponseFormat = System.Web.Script.Services.ResponseFormat.Xml)]
        public XElement GetPercentage(string Provider, string TotalProjectName, int TotalQueryID, string SubsetProjectName, int SubsetQueryID)
        {
            XElement xResult = null;
            try
            {
                MqUtilsNET.MqEventLog.LogInformation("Dashboard.asmx GetPercentage called");
                MqDashBoard.DashBoardDataProvider dataProvider = MqDashBoard.DashBoardFactory.CreateDashBoardDataProvider((MqDashBoard.DashBoardProvider)Enum.Parse(typeof(MqDashBoard.DashBoardProvider), Provider), MqCenCore.WebSessionProxy.Get(Context.Request));
                xResult = dataProvider.GetPercentage(TotalProjectName, TotalQueryID, SubsetProjectName, SubsetQueryID);
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex, MqUtilsNET.MqEventLog.EventLogLevel.None);
            }
            return xResult;
        }

        /// <summary>
        /// Failures here are logged at Warning level, where GetPercentage, GetCountGroupBy's other
        /// siblings and the update methods pass None.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [System.Web.Script.Services.ScriptMethod(ResponseFormat = System.Web.Script.Services.ResponseFormat.Xml)]
        public XElement GetCountGroupBy(string Provider, string ProjectName, int QueryID, int GroupByFieldID)
        {
            XElement xResult = null;
            try
            {
                MqUtilsNET.MqEventLog.LogInformation("Dashboard.asmx GetCountGroupBy called");
                MqDashBoard.DashBoardDataProvider dataProvider = MqDashBoard.DashBoardFactory.CreateDashBoardDataProvider((MqDashBoard.DashBoardProvider)Enum.Parse(typeof(MqDashBoard.DashBoardProvider), Provider), MqCenCore.WebSessionProxy.Get(Context.Request));
                xResult = dataProvider.GetCountGroupBy(ProjectName, QueryID, GroupByFieldID);
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex, MqUtilsNET.MqEventLog.EventLogLevel.Warning);
            }
            return xResult;
        }

        /// <summary>
        /// TopRecordsLimit and ShowOtherColumn are passed through unchanged; how they shape the XML
        /// is left to the provider.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [System.Web.Script.Services.ScriptMethod(ResponseFormat = System.Web.Script.Services.ResponseFormat.Xml)]
        public XElement GetCountGroupByTop(string Provider, string ProjectName, int QueryID, int GroupByFieldID, int TopRecordsLimit, bool ShowOtherColumn)
        {
            XElement xResult = null;
            try
            {
                MqUtilsNET.MqEventLog.LogInformation("Dashboard.asmx GetCountGroupByTop called");
                MqDashBoard.DashBoardDataProvider dataProvider = MqDashBoard.DashBoardFactory.CreateDashBoardDataProvider((MqDashBoard.DashBoardProvider)Enum.Parse(typeof(MqDashBoard.DashBoardProvider), Provider), MqCenCore.WebSessionProxy.Get(Context.Request));
                xResult = dataProvider.GetCountGroupByTop(ProjectName, QueryID, GroupByFieldID, TopRecordsLimit , ShowOtherColumn);
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex, MqUtilsNET.MqEventLog.EventLogLevel.None);
            }
            return xResult;
        }

        /// <summary>
        /// The count XML is written to the information log before it is returned. If the provider
        /// returns null, ToString throws, and the catch turns that into a logged error and a null
        /// return.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [System.Web.Script.Services.ScriptMethod(ResponseFormat = System.Web.Script.Services.ResponseFormat.Xml)]
        public XElement GetCount(string provider, string projectName, int queryID)
        {
            XElement xResult = null;
            try
            {
                MqUtilsNET.MqEventLog.LogInformation("Dashboard.asmx GetCount called");
                MqDashBoard.DashBoardDataProvider dataProvider = MqDashBoard.DashBoardFactory.CreateDashBoardDataProvider((MqDashBoard.DashBoardProvider)Enum.Parse(typeof(MqDashBoard.DashBoardProvider), provider), MqCenCore.WebSessionProxy.Get(Context.Request));
                XElement xCount = dataProvider.GetCount(projectName, queryID);
                MqUtilsNET.MqEventLog.LogInformation(xCount.ToString());
                xResult = xCount;
            }
            catch(Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
            }
            return xResult;
        }

        /// <summary>
        /// Same flow as the other data methods; the provider's GetData result is returned as is, or
        /// null on any exception.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [System.Web.Script.Services.ScriptMethod(ResponseFormat = System.Web.Script.Services.ResponseFormat.Xml)]
        public XElement GetData(string Provider, string ProjectName, int QueryID)
        {
            XElement xResult = null;
            try
            {
                MqUtilsNET.MqEventLog.LogInformation("Dashboard.asmx GetData called"); 
                MqDashBoard.DashBoardDataProvider dataProvider = MqDashBoard.DashBoardFactory.CreateDashBoardDataProvider((MqDashBoard.DashBoardProvider)Enum.Parse(typeof(MqDashBoard.DashBoardProvider), Provider), MqCenCore.WebSessionProxy.Get(Context.Request));
                xResult = dataProvider.GetData(ProjectName, QueryID);
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex, MqUtilsNET.MqEventLog.EventLogLevel.None);
            }
            return xResult;
        }

        /// <summary>
        /// Loads the layout from the stored settings, applies RemoveWidgets before AddWidgets, and
        /// writes the result back. AddWidgets also receives the available-widget XML. If any step
        /// before the save throws, the stored string is left unchanged.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public void UpdateWidgets(string AddWidgetIDs, string RemoveWidgetIDs)
        {
            try
            {
                MqUtilsNET.MqEventLog.LogInformation("Dashboard.asmx UpdateWidgets called");
                // Preferences come from the provider named in settings, not from a caller argument
                // as in the data methods.
                MqDashBoard.IDashBoardPreferences iPref = MqDashBoard.DashBoardFactory.CreateDashBoardPreferences((MqDashBoard.DashBoardProvider)Enum.Parse(typeof(MqDashBoard.DashBoardProvider), Properties.Settings.Default.DashBoardPreferencesProvider), MqCenCore.WebSessionProxy.Get(Context.Request));
                MqDashBoard.DashBoardLayout dbl = new MqDashBoard.DashBoardLayout(iPref.GetSettingsString());
                dbl.RemoveWidgets(RemoveWidgetIDs);
                dbl.AddWidgets(AddWidgetIDs, iPref.GetAvailableWidgets());
                iPref.SetSettingsString(dbl.GetSettingsString());
            }
            catch(Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex, MqUtilsNET.MqEventLog.EventLogLevel.None);
            }
        }

        /// <summary>
        /// The client string is parsed by DashBoardLayout and re-serialized before saving, so only
        /// what DashBoardLayout reads back is stored. A string that makes it throw is logged and
        /// not saved.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public void UpdateWidgetLocations(string SettingsString)
        {
            try
            {
                MqUtilsNET.MqEventLog.LogInformation("Dashboard.asmx UpdateWidgetLocations called");
                MqDashBoard.DashBoardLayout dbl = new MqDashBoard.DashBoardLayout(SettingsString);

                string UpdatedString = dbl.GetSettingsString();
                MqDashBoard.IDashBoardPreferences iPref = MqDashBoard.DashBoardFactory.CreateDashBoardPreferences((MqDashBoard.DashBoardProvider)Enum.Parse(typeof(MqDashBoard.DashBoardProvider), Properties.Settings.Default.DashBoardPreferencesProvider), MqCenCore.WebSessionProxy.Get(Context.Request));
                iPref.SetSettingsString(UpdatedString);
                
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex, MqUtilsNET.MqEventLog.EventLogLevel.None);
            }
        }
    }
}
