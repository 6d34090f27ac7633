using System;
using System.Linq;
using System.Security;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// Generates the web views waiting for it: a view of a project (a row of tblWebViews) that was
    /// never generated, or whose generation date was cleared to ask for a new one. Its XML becomes a
    /// Record element with a Field element for each of its fields, [column] where the record's value
    /// goes, and it is dated now, so that the web parts read its fields again.
    /// </summary>
    public class WebViewGenerator
    {
        private readonly MqCensusSessionCore _session;

        public WebViewGenerator(MqCensusSessionCore session)
        {
            _session = session;
        }

        public void GeneratePending()
        {
            foreach (VNProject project in _session.Projects)
            {
                VNDataStore ds = project.DataStore(VNDataStore.DataStoreType.Records);
                foreach (int viewID in ds.Execute_GetIDs("SELECT [nID] FROM [" + WebView.TBL_WEB_VIEWS + "] WHERE [dLastGen] IS NULL ORDER BY [nID]"))
                {
                    WebView view = new WebView(project, viewID);
                    string xml = "<Record>" + string.Concat(view.Fields.Select(f => "<Field ID=\"" + f.ID + "\" Caption=\"" + SecurityElement.Escape(f.Caption == "" ? f.Name : f.Caption) +
                        "\">[" + f.Name + "]</Field>")) + "</Record>";
                    ds.ExecuteNonQuery("UPDATE [" + WebView.TBL_WEB_VIEWS + "] SET [mXMLData] = @p0, [dLastGen] = @p1 WHERE [nID] = @p2", -1, xml, DateTime.Now, viewID);
                    MqEventLog.LogInformation("Generated the web view " + view.Name + " (" + viewID + ") of " + project.Name + " with " + view.Fields.Count + " fields.");
                }
            }
        }
    }
}
