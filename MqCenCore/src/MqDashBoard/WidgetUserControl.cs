using System.Linq;
using System.Web.UI;
using MqCenCore;

namespace MqDashBoard
{
    /// <summary>
    /// A template widget: one user control that shows whichever widget the dashboard gives it
    /// (DashBoard.DrawWidgets sets these properties from the widget's row before the control is
    /// added to the page). Its markup asks Dashboard.asmx for the figures of its query.
    /// </summary>
    public class WidgetUserControl : UserControl
    {
        public string WidgetID { get; set; } = "";
        public string WidgetTitle { get; set; } = "";
        public string WidgetSubTitle { get; set; } = "";
        public string WidgetQueryID { get; set; } = "";
        public string WidgetSecondaryQueryID { get; set; } = "";
        public string WidgetFieldID { get; set; } = "";
        public string WidgetViewID { get; set; } = "";

        /// <summary>
        /// The name of the project whose query has this ID (Dashboard.asmx takes both), "" when the
        /// request's session has none.
        /// </summary>
        public string ProjectName(string queryID)
        {
            MqCensusSessionCore session = WebSessionProxy.Get(Context.Request);
            return int.TryParse(queryID, out int id) && session?.Projects != null
                ? session.Projects.FirstOrDefault(p => p.Queries.Exists(id))?.Name ?? "" : "";
        }
    }
}
