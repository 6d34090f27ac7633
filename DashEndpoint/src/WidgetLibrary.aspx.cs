/*
 * Builds the widget library list on the first request. It reads the installed widgets from the
 * stored layout and the available widgets from preferences. It then tags each available widget's
 * XML element with a button class, title, status and button ID. Non-optional widgets are marked
 * Required, installed ones Remove and the rest Add. The tagged elements are sorted by title,
 * projected into anonymous rows and bound to the repeater.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using System.Xml.Linq;

namespace DashEndpoint
{
    public partial class WidgetLibrary : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!this.Page.IsPostBack)
            {
                MqDashBoard.IDashBoardPreferences iPref = MqDashBoard.DashBoardFactory.CreateDashBoardPreferences((MqDashBoard.DashBoardProvider)Enum.Parse(typeof(MqDashBoard.DashBoardProvider), Properties.Settings.Default.DashBoardPreferencesProvider), MqCenCore.WebSessionProxy.Get(Context.Request));
                List<MqDashBoard.InstalledWidget> InstalledWidgetList = new MqDashBoard.DashBoardLayout(iPref.GetSettingsString()).InstalledWidgets;

                XElement xAvailableWidgets = iPref.GetAvailableWidgets();
                //Go Through and Add the Button Objects
                foreach (XElement item in xAvailableWidgets.Descendants("UserWidget"))
                {
                    // int.Parse throws on a missing or non-numeric ID, and with no catch in this
                    // method the exception leaves Page_Load.
                    int iWidgetID = int.Parse(item.Element("ID").Value);

                    // Matches by numeric ID against the layout's installed list; null means the
                    // widget is not installed.
                    var InstalledWidget = InstalledWidgetList.FirstOrDefault(n => n.WidgetID == iWidgetID);  //Check If the Widget is Installed.

                    // Optional is checked first, so a required widget shows the disabled Required
                    // button even when it is installed. Boolean.Parse accepts only true or false,
                    // in any case.
                    if (!Boolean.Parse(item.Element("Optional").Value)) //If Item in Xtml isn't Optional..
                    {
                        item.Add(new XElement("buttonClass", "libWidgetButtonDisabled")); // Disable button.
                        item.Add(new XElement("buttonTitle", "Required"));
                        item.Add(new XElement("Status", "Required"));
                        item.Add(new XElement("buttonID", "ControlWidget" + item.Element("ID").Value));
                    }
                    else if (InstalledWidget != null) //Check if Widget is installed...
                    {
                        item.Add(new XElement("buttonClass", "libWidgetButtonUninstall"));
                        item.Add(new XElement("buttonTitle", "Remove"));
                        item.Add(new XElement("Status", "Remove"));
                        item.Add(new XElement("buttonID", "ControlWidget" + item.Element("ID").Value));
                    }
                    else
                    {
                        item.Add(new XElement("buttonClass", "libWidgetButtonInstall"));
                        item.Add(new XElement("buttonTitle", "Add"));
                        item.Add(new XElement("Status", "Add"));
                        item.Add(new XElement("buttonID", "ControlWidget" + item.Element("ID").Value));
                    }
                }

                //Puts Data in Alphbetical Order
                var libraryWidgets = from item in xAvailableWidgets.Descendants("UserWidget")
                            orderby item.Element("Title").Value
                            select new {title = item.Element("Title").Value,
                                        imgsrc =item.Element("LibraryImage").Value,
                                        Description = item.Element("Description").Value,
                                        ButtonClass = item.Element("buttonClass").Value,
                                        ButtonTitle = item.Element("buttonTitle").Value,
                                        Status = item.Element("Status").Value,
                                        ButtonID = item.Element("buttonID").Value };
                
                
                // The query reads the buttonClass, buttonTitle, Status and buttonID elements added
                // by the loop above, so it must run after that loop. ToList runs the query once
                // before binding.
                rptLibraryWidgets.DataSource = libraryWidgets.ToList();
                rptLibraryWidgets.DataBind();

                // Called only after binding succeeds on the first request.
                MqCenCore.WebSessionProxy.OnEndRequest(this.Context.Request);
            }
        }

        protected override void OnUnload(EventArgs e)
        {
            base.OnUnload(e);
        }

    }
}
