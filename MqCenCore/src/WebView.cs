using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    public static class VNView
    {
        /// <summary>
        /// The views that the web parts have settings for, by their configuration record.
        /// </summary>
        public enum ViewType
        {
            AddAssets = 32
        }
    }

    public static class ConfigurationImport
    {
        /// <summary>
        /// What a configuration (import) is about.
        /// </summary>
        public enum ConfOption
        {
            WebView = 1
        }
    }

    /// <summary>
    /// The attributes of a web view.
    /// </summary>
    public class WebViewAttributeCollection
    {
        public enum Attribute
        {
            /// <summary>The XML a record is shown in, with [column] where the record's value goes.</summary>
            XMLData
        }

        private readonly Dictionary<Attribute, string> _values = new Dictionary<Attribute, string>();

        public string GetValue(Attribute attribute)
        {
            return _values.TryGetValue(attribute, out string value) ? value : "";
        }

        public void SetValue(Attribute attribute, string value)
        {
            _values[attribute] = value ?? "";
        }
    }

    /// <summary>
    /// A web view of a project (a row of tblWebViews in its database): the fields a web page shows
    /// of a record (tblWebViewFields) and the XML it shows them in. The views are generated again now
    /// and then (dLastGen); a session that sees a newer generation than its own (LastGen) reads the
    /// fields again.
    /// </summary>
    public class WebView
    {
        public const string TBL_WEB_VIEWS = "tblWebViews";
        public const string TBL_WEB_VIEW_FIELDS = "tblWebViewFields";

        /// <summary>
        /// The projects that have views of their own, by project ID.
        /// </summary>
        public enum CustomView : long
        {
            HelpDesks = 4
        }

        private List<Field> _fields;

        public WebView(VNProject project, int viewID)
        {
            Project = project;
            ID = viewID;
            VNDataRow row = DataStore(project).GetRow("SELECT * FROM [" + TBL_WEB_VIEWS + "] WHERE [nID] = @p0", viewID) ?? new VNDataRow();
            Name = row.Get("tName");
            LastGen = row.GetD("dLastGen");
            Attributes.SetValue(WebViewAttributeCollection.Attribute.XMLData, row.Get("mXMLData"));
        }

        private static VNDataStore DataStore(VNProject project)
        {
            return project.DataStore(VNDataStore.DataStoreType.Records);
        }

        public VNProject Project { get; }
        public int ID { get; }
        public string Name { get; }
        public WebViewAttributeCollection Attributes { get; } = new WebViewAttributeCollection();

        /// <summary>
        /// The generation of the view that this object has read.
        /// </summary>
        public DateTime LastGen { get; set; }

        /// <summary>
        /// The fields the view shows, in the project's order of fields.
        /// </summary>
        public List<Field> Fields
        {
            get
            {
                if (_fields == null)
                {
                    int[] ids = DataStore(Project).Execute_GetIDs("SELECT [nFieldID] FROM [" + TBL_WEB_VIEW_FIELDS + "] WHERE [nViewID] = @p0", ID);
                    _fields = Project.Fields.List.Where(f => ids.Contains(f.ID)).ToList();
                }
                return _fields;
            }
        }

        /// <summary>
        /// Lets go of the view's fields, so that they are read again.
        /// </summary>
        public void ClearViewFields()
        {
            _fields = null;
        }

        /// <summary>
        /// When the view was last generated.
        /// </summary>
        public static DateTime GetLastGenerationDate(VNProject project, int viewID)
        {
            return MqCenUtils.IfNullDate(DataStore(project).ExecuteScalar("SELECT [dLastGen] FROM [" + TBL_WEB_VIEWS + "] WHERE [nID] = @p0", viewID));
        }

        /// <summary>
        /// The views of the project.
        /// </summary>
        public static List<WebView> Load(VNProject project)
        {
            return DataStore(project).Execute_GetIDs("SELECT [nID] FROM [" + TBL_WEB_VIEWS + "] ORDER BY [nID]").Select(id => new WebView(project, id)).ToList();
        }
    }

    /// <summary>
    /// The SQL that loads a record's values for a view, kept for all the sessions of a web part.
    /// </summary>
    public class WebFieldSQL
    {
        public int ViewID { get; set; }
        public string SQL { get; set; }
    }

    public static class GlobalState
    {
        public static List<WebFieldSQL> WebFieldSQLs { get; } = new List<WebFieldSQL>();
    }

    /// <summary>
    /// The form of a web view.
    /// </summary>
    public class DtsForm
    {
        private readonly WebView _view;

        public DtsForm(WebView view)
        {
            _view = view;
        }

        /// <summary>
        /// The SELECT of the view's fields (of the project's main table) for one record, %1 standing for
        /// the record's ID; "" when the view has no such fields.
        /// </summary>
        public string GetLoadRecordSQLTemplate()
        {
            VNProject project = _view.Project;
            List<Field> fields = _view.Fields.Where(f => string.Equals(f.Table, project.MainDataTable, StringComparison.OrdinalIgnoreCase)).ToList();
            return fields.Count == 0 ? "" : "SELECT " + string.Join(", ", fields.Select(f => MqCenUtils.BracketString(f.Name))) + " FROM " +
                MqCenUtils.BracketString(project.MainDataTable) + " WHERE [" + DtsRecordCollection.FLD_ID + "] = %1";
        }
    }
}
