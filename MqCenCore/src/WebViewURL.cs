using System.Web;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// The address of a record's page: view.aspx of the installation's web parts with the project (P),
    /// the view (V), the record (ID) and its class (C).
    /// </summary>
    public class WebViewURL
    {
        public const string VIEW_PAGE = "view.aspx";

        private readonly HttpRequestBase _request;
        private readonly MqCensusSessionCore _session;

        public WebViewURL(HttpRequestBase request, MqCensusSessionCore session)
        {
            _request = request;
            _session = session;
        }

        /// <summary>
        /// The page of the record that the request's query string names (P, V, ID, C), at the
        /// installation's public address.
        /// </summary>
        public string GetBaseURLLink()
        {
            return URI.Combine(_session.PublicURL(), GetBaseURLLink(MqCenUtils.IfNullL(_request.QueryString["P"]), MqCenUtils.IfNullL(_request.QueryString["V"]),
                MqCenUtils.IfNullL(_request.QueryString["ID"]), MqCenUtils.IfNullL(_request.QueryString["C"])));
        }

        /// <summary>
        /// The record's page, relative to the installation's public address.
        /// </summary>
        public static string GetBaseURLLink(int projectID, int viewID, int recordID, int classID)
        {
            return VIEW_PAGE + "?P=" + projectID + "&V=" + viewID + "&ID=" + recordID + "&C=" + classID;
        }
    }
}
