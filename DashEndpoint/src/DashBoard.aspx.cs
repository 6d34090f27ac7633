/*
 * Builds the dashboard page on its first request. It opens the preferences store named in settings
 * for the current web session and seeds it with the default layout string when the stored one is
 * empty. It then loads each installed widget's user control in Position order and adds it to one
 * of three column placeholders. Template widgets first get their ID, titles, query, field and view
 * values copied from the widget XML. GetContainerWidth then adds a fixed width for each column
 * that received at least one control.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;
using System.Xml.Linq;
using MqDashBoard;
using MqCenCore;
using MqUtilsNET;

using DashEndpoint.WidgetComponents;

namespace DashEndpoint
{
    public partial class DashBoard : System.Web.UI.Page
    {
        /// <summary>
        /// Widgets are drawn only on the first GET; on a postback this method adds none. Any
        /// exception is logged and the page still renders.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                MqEventLog.LogInformation("Loading");
                if (!this.Page.IsPostBack)
                {
                    //Populate Containers with Widget Usercontrol
                    DrawWidgets();
                    
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
          
        }

       
        public void DrawWidgets()
        {
            try
            {
                // The provider name is parsed from settings, so a name that is not a
                // DashBoardProvider member throws here and is caught below, leaving every column
                // empty.
                MqDashBoard.IDashBoardPreferences iPref = MqDashBoard.DashBoardFactory.CreateDashBoardPreferences((MqDashBoard.DashBoardProvider)Enum.Parse(typeof(MqDashBoard.DashBoardProvider), Properties.Settings.Default.DashBoardPreferencesProvider), MqCenCore.WebSessionProxy.Get(Context.Request));

                //Load Up Default SettigsString if not set
                if (iPref.GetSettingsString() == "")
                {
                    iPref.SetSettingsString(Properties.Settings.Default.DashBoardDefaultSettingsString);
                }

                System.Xml.Linq.XElement xInstalledWidgetList = iPref.GetInstalledWidgets();

                // The (int) cast reads Position as an integer; a widget with no Position, or a
                // non-numeric one, throws and aborts the whole loop.
                var widgetsByPosition = from widget in xInstalledWidgetList.Descendants("UserWidget") orderby (int)widget.Element("Position") select widget; //Order By Position
                    
                foreach (System.Xml.Linq.XElement item in widgetsByPosition)
                {
                    //Lookup Widget User Control Path
                    string UserControlPath = item.Element("Path").Value;

                    //If Template Widget don't load it manualy since we need to set a bunch of properties before it loads.
                    if ((bool)item.Element("TemplateWidget")) 
                    {
                        // Properties are set before the control joins a placeholder, because
                        // adding it during page load runs its Init and Load at once, and it must
                        // see these values then.
                        WidgetUserControl ctrl = (WidgetUserControl)Page.LoadControl(UserControlPath);

                        ctrl.WidgetID = item.Element("ID").Value;
                        ctrl.WidgetTitle = item.Element("Title").Value;
                        ctrl.WidgetSubTitle = item.Element("SubTitle").Value;
                        ctrl.WidgetQueryID = item.Element("QueryID").Value;
                        ctrl.WidgetSecondaryQueryID = item.Element("SecondaryQueryID").Value;
                        ctrl.WidgetFieldID = item.Element("FieldID").Value;
                        ctrl.WidgetViewID = item.Element("ViewID").Value;

                        // A Column value outside 1 to 3 matches no placeholder, so the widget is
                        // loaded but never shown.
                        AddWidgetUserControlToColumn(ctrl, int.Parse(item.Element("Column").Value));
                    }
                    else
                    {
                        //Create New Usercontrol
                        UserControl ctrl = (UserControl)Page.LoadControl(UserControlPath);

                        AddUserControlToColumn(ctrl, int.Parse(item.Element("Column").Value));
                    }

                }
                // Reached only when every widget loaded without an exception.
                MqCenCore.WebSessionProxy.OnEndRequest(this.Context.Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
        public void AddUserControlToColumn(UserControl userControl, int Column)
        {
            if(Column == 1)
            {
                phColumn1.Controls.Add(userControl);
            }
            if (Column == 2)
            {
                phColumn2.Controls.Add(userControl);
            }
            if (Column == 3)
            {
                phColumn3.Controls.Add(userControl);
            }
        }
        public void AddWidgetUserControlToColumn(WidgetUserControl userControl, int Column)
        {
            if (Column == 1)
            {
                phColumn1.Controls.Add(userControl);
            }
            if (Column == 2)
            {
                phColumn2.Controls.Add(userControl);
            }
            if (Column == 3)
            {
                phColumn3.Controls.Add(userControl);
            }
        }
        /// <summary>
        /// Example: widgets in columns 1 and 3 only give 500 + 370 = 870, and an empty page gives
        /// 0. Only controls already in the placeholders count, so call this after DrawWidgets.
        /// </summary>
        public int GetContainerWidth()
        {
            int Width = 0;
            if (phColumn1.Controls.Count > 0) { Width = Width + 500; } //Increase Width if Column 1 has widgets.
            if (phColumn2.Controls.Count > 0) { Width = Width + 370; } //Increase Width if Column 2 has widgets.
            if (phColumn3.Controls.Count > 0) { Width = Width + 370; } //Increase Width if Column 3 has widgets.

            return Width;
        }


        protected override void OnUnload(EventArgs e)
        {
            MqEventLog.LogInformation("OnUnload dashboard");

            base.OnUnload(e);
        }



    }
    
}
