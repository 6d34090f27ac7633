using System;
using System.Data;
using System.Linq;
using System.Xml.Linq;
using CyneZo;
using MqCenCore;
using MqUtilsNET;

namespace MqDashBoard
{
    /// <summary>
    /// Where a dashboard's widgets, preferences and data come from.
    /// </summary>
    public enum DashBoardProvider
    {
        /// <summary>The program's own databases, through the user's session.</summary>
        Census
    }

    public static class DashBoardFactory
    {
        public static IDashBoardPreferences CreateDashBoardPreferences(DashBoardProvider provider, MqCensusSessionCore session)
        {
            switch (provider)
            {
                case DashBoardProvider.Census:
                    return new CensusDashBoardPreferences(session);
                default:
                    throw new ArgumentException("There is no dashboard provider " + provider + ".");
            }
        }

        public static DashBoardDataProvider CreateDashBoardDataProvider(DashBoardProvider provider, MqCensusSessionCore session)
        {
            switch (provider)
            {
                case DashBoardProvider.Census:
                    return new DashBoardDataProvider(session);
                default:
                    throw new ArgumentException("There is no dashboard provider " + provider + ".");
            }
        }
    }

    /// <summary>
    /// A user's dashboard: the widgets he may choose from, and his settings string (see
    /// DashBoardLayout), which says which of them he has and where. Both give their widgets as
    /// &lt;UserWidgets&gt; of &lt;UserWidget&gt; elements.
    /// </summary>
    public interface IDashBoardPreferences
    {
        /// <summary>The user's settings string, "" when he has none.</summary>
        string GetSettingsString();

        void SetSettingsString(string settingsString);

        /// <summary>
        /// The user's widgets with their place: Position (their order on the page), Column, and
        /// as GetAvailableWidgets gives them.
        /// </summary>
        XElement GetInstalledWidgets();

        /// <summary>
        /// Every widget: ID, Title, SubTitle, Description, Path (its user control), LibraryImage,
        /// TemplateWidget (whether it takes the properties of WidgetUserControl), Optional (whether
        /// a user may take it off), QueryID, SecondaryQueryID, FieldID and ViewID.
        /// </summary>
        XElement GetAvailableWidgets();
    }

    /// <summary>
    /// The dashboards kept in the definitions database: the widgets are the rows of
    /// tblDashBoardWidgets, and each user's settings string a row of tblDashBoardPreferences.
    /// </summary>
    public class CensusDashBoardPreferences : IDashBoardPreferences
    {
        public const string TBL_WIDGETS = "tblDashBoardWidgets";
        public const string TBL_PREFERENCES = "tblDashBoardPreferences";

        private readonly MqCensusSessionCore _session;

        public CensusDashBoardPreferences(MqCensusSessionCore session)
        {
            _session = session;
        }

        private VNDataStore DataStore => _session.DataStore(VNDataStore.DataStoreType.cenDef);

        public string GetSettingsString()
        {
            return MqCenUtils.IfNull(DataStore.ExecuteScalar("SELECT [tSettings] FROM [" + TBL_PREFERENCES + "] WHERE [tUserName] = @p0", _session.GetUserName()));
        }

        public void SetSettingsString(string settingsString)
        {
            if (DataStore.ExecuteNonQuery("UPDATE [" + TBL_PREFERENCES + "] SET [tSettings] = @p0 WHERE [tUserName] = @p1", -1, settingsString ?? "", _session.GetUserName()) == 0)
            {
                DataStore.ExecuteNonQuery("INSERT INTO [" + TBL_PREFERENCES + "] ([tUserName], [tSettings]) VALUES (@p0, @p1)", -1, _session.GetUserName(), settingsString ?? "");
            }
        }

        public XElement GetAvailableWidgets()
        {
            return new XElement("UserWidgets", Widgets().Select(row => Widget(row)));
        }

        public XElement GetInstalledWidgets()
        {
            DataRow[] widgets = Widgets();
            XElement installed = new XElement("UserWidgets");
            int position = 0;
            foreach (InstalledWidget widget in new DashBoardLayout(GetSettingsString()).InstalledWidgets)
            {
                DataRow row = widgets.FirstOrDefault(w => VNDataRow.GetL(w, "nID") == widget.WidgetID);
                if (row != null)
                {
                    installed.Add(Widget(row, new XElement("Position", ++position), new XElement("Column", widget.Column)));
                }
            }
            return installed;
        }

        private DataRow[] Widgets()
        {
            return DataStore.ExecuteQuery("SELECT * FROM [" + TBL_WIDGETS + "] ORDER BY [nID]").Tables[0].Rows.Cast<DataRow>().ToArray();
        }

        private static XElement Widget(DataRow row, params XElement[] place)
        {
            return new XElement("UserWidget", place,
                new XElement("ID", VNDataRow.GetL(row, "nID")),
                new XElement("Title", VNDataRow.Get(row, "tTitle")),
                new XElement("SubTitle", VNDataRow.Get(row, "tSubTitle")),
                new XElement("Description", VNDataRow.Get(row, "tDescription")),
                new XElement("Path", VNDataRow.Get(row, "tPath")),
                new XElement("LibraryImage", VNDataRow.Get(row, "tLibraryImage")),
                new XElement("TemplateWidget", VNDataRow.GetB(row, "bTemplateWidget")),
                new XElement("Optional", VNDataRow.GetB(row, "bOptional")),
                new XElement("QueryID", VNDataRow.GetL(row, "nQueryID")),
                new XElement("SecondaryQueryID", VNDataRow.GetL(row, "nSecondaryQueryID")),
                new XElement("FieldID", VNDataRow.GetL(row, "nFieldID")),
                new XElement("ViewID", VNDataRow.GetL(row, "nViewID")));
        }
    }
}
