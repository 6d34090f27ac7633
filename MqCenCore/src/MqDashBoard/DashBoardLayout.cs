using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace MqDashBoard
{
    /// <summary>
    /// A widget on a user's dashboard: the widget (its ID among the available widgets) and the
    /// column it stands in.
    /// </summary>
    public class InstalledWidget
    {
        public int WidgetID { get; set; }
        public int Column { get; set; }
    }

    /// <summary>
    /// The widgets of a dashboard, column by column, as its settings string keeps them:
    /// <c>column1=1&amp;column2=15,17&amp;column3=</c> (the widget IDs of each column, top down).
    /// </summary>
    public class DashBoardLayout
    {
        public const string COLUMN_KEY = "column";
        public const int COLUMNS = 3;

        /// <summary>
        /// The layout of the settings string; parts that name no column, and IDs that are no
        /// numbers, are left out.
        /// </summary>
        public DashBoardLayout(string settingsString)
        {
            foreach (string part in (settingsString ?? "").Split('&'))
            {
                string[] pair = part.Split('=');
                if (pair.Length == 2 && pair[0].Trim().StartsWith(COLUMN_KEY, StringComparison.OrdinalIgnoreCase)
                    && int.TryParse(pair[0].Trim().Substring(COLUMN_KEY.Length), out int column))
                {
                    InstalledWidgets.AddRange(ParseIDs(pair[1]).Select(id => new InstalledWidget { WidgetID = id, Column = column }));
                }
            }
        }

        /// <summary>
        /// The widgets in the order of the page: a column's widgets top down.
        /// </summary>
        public List<InstalledWidget> InstalledWidgets { get; } = new List<InstalledWidget>();

        private static IEnumerable<int> ParseIDs(string ids)
        {
            foreach (string id in (ids ?? "").Split(','))
            {
                if (int.TryParse(id.Trim(), out int widgetID))
                {
                    yield return widgetID;
                }
            }
        }

        /// <summary>
        /// Takes the widgets with these IDs (separated by commas) off the dashboard.
        /// </summary>
        public void RemoveWidgets(string widgetIDs)
        {
            List<int> ids = ParseIDs(widgetIDs).ToList();
            InstalledWidgets.RemoveAll(w => ids.Contains(w.WidgetID));
        }

        /// <summary>
        /// Puts the widgets with these IDs (separated by commas) that are available (a UserWidget of
        /// availableWidgets has the ID) and not yet on the dashboard at the bottom of its shortest
        /// column.
        /// </summary>
        public void AddWidgets(string widgetIDs, XElement availableWidgets)
        {
            List<int> available = availableWidgets.Descendants("UserWidget").Select(w => (int)w.Element("ID")).ToList();
            foreach (int id in ParseIDs(widgetIDs).Where(available.Contains))
            {
                if (!InstalledWidgets.Any(w => w.WidgetID == id))
                {
                    int column = Enumerable.Range(1, COLUMNS).OrderBy(c => InstalledWidgets.Count(w => w.Column == c)).First();
                    InstalledWidgets.Add(new InstalledWidget { WidgetID = id, Column = column });
                }
            }
        }

        /// <summary>
        /// The settings string of the layout: every column from 1 to the last one used (at least
        /// COLUMNS), an empty one too.
        /// </summary>
        public string GetSettingsString()
        {
            int columns = Math.Max(COLUMNS, InstalledWidgets.Select(w => w.Column).DefaultIfEmpty(0).Max());
            return string.Join("&", Enumerable.Range(1, columns).Select(c =>
                COLUMN_KEY + c + "=" + string.Join(",", InstalledWidgets.Where(w => w.Column == c).Select(w => w.WidgetID))));
        }
    }
}
