using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// A column of a list layout: the field it shows, its title, width and alignment.
    /// </summary>
    public class ListLayoutColumn
    {
        public enum AlignEnum
        {
            left,
            center,
            right
        }

        public int FieldID { get; set; }
        public string Title { get; set; } = "";
        public int Width { get; set; }
        public AlignEnum Align { get; set; }
    }

    /// <summary>
    /// A list layout of a project (a row of tblListLayouts and its columns in tblListLayoutColumns):
    /// the fields that a list of the project's records shows, in order.
    /// </summary>
    public class ListLayout
    {
        public const string TBL_LIST_LAYOUTS = "tblListLayouts";
        public const string TBL_LIST_LAYOUT_COLUMNS = "tblListLayoutColumns";

        private readonly VNProject _project;

        public ListLayout(VNProject project, int id, string caption)
        {
            _project = project;
            ID = id;
            Caption = caption;
            DataSet ds = DataStore.ExecuteQuery("SELECT * FROM [" + TBL_LIST_LAYOUT_COLUMNS + "] WHERE [nLayoutID] = @p0 ORDER BY [nOrder]", id);
            Columns = ds.Tables[0].Rows.Cast<DataRow>().Select(row => new ListLayoutColumn
            {
                FieldID = VNDataRow.GetL(row, "nFieldID"),
                Title = VNDataRow.Get(row, "tTitle"),
                Width = VNDataRow.GetL(row, "nWidth"),
                Align = Enum.TryParse(VNDataRow.Get(row, "tAlign"), true, out ListLayoutColumn.AlignEnum align) ? align : ListLayoutColumn.AlignEnum.left
            }).ToList();
        }

        /// <summary>
        /// A layout with these columns that the project doesn't keep.
        /// </summary>
        public ListLayout(VNProject project, int id, string caption, List<ListLayoutColumn> columns)
        {
            _project = project;
            ID = id;
            Caption = caption;
            Columns = columns;
        }

        private VNDataStore DataStore => _project.DataStore(VNDataStore.DataStoreType.Records);

        public int ID { get; }
        public string Caption { get; private set; }
        public List<ListLayoutColumn> Columns { get; private set; }

        public int[] GetFieldIDs()
        {
            return Columns.Select(c => c.FieldID).ToArray();
        }

        /// <summary>
        /// Gives the layout these columns and, when one is given, this caption; false when that
        /// couldn't be written.
        /// </summary>
        public bool Update(List<ListLayoutColumn> columns, string caption)
        {
            try
            {
                if (!string.IsNullOrEmpty(caption))
                {
                    DataStore.ExecuteNonQuery("UPDATE [" + TBL_LIST_LAYOUTS + "] SET [tCaption] = @p0 WHERE [nID] = @p1", -1, caption, ID);
                    Caption = caption;
                }
                if (columns != null)
                {
                    DataStore.ExecuteNonQuery("DELETE FROM [" + TBL_LIST_LAYOUT_COLUMNS + "] WHERE [nLayoutID] = @p0", -1, ID);
                    for (int i = 0; i < columns.Count; i++)
                    {
                        DataStore.ExecuteNonQuery("INSERT INTO [" + TBL_LIST_LAYOUT_COLUMNS + "] ([nLayoutID], [nOrder], [nFieldID], [tTitle], [nWidth], [tAlign]) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)", -1,
                            ID, i + 1, columns[i].FieldID, columns[i].Title ?? "", columns[i].Width, columns[i].Align.ToString());
                    }
                    Columns = columns;
                }
                return true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return false;
            }
        }
    }

    /// <summary>
    /// The list layouts of a project.
    /// </summary>
    public class ListLayoutCollection
    {
        private readonly VNProject _project;

        public ListLayoutCollection(VNProject project)
        {
            _project = project;
        }

        /// <summary>
        /// The layout with that ID, null when the project has none.
        /// </summary>
        public ListLayout Get(int layoutID)
        {
            return First("[nID] = @p0", layoutID);
        }

        /// <summary>
        /// The first layout (by ID) with that caption, compared without case; null when there is none.
        /// </summary>
        public ListLayout GetFirstByCaption(string caption)
        {
            return First("UPPER([tCaption]) = UPPER(@p0)", caption ?? "");
        }

        private ListLayout First(string condition, object value)
        {
            DataTable table = _project.DataStore(VNDataStore.DataStoreType.Records).ExecuteQuery(
                "SELECT * FROM [" + ListLayout.TBL_LIST_LAYOUTS + "] WHERE " + condition + " ORDER BY [nID]", value).Tables[0];
            return table.Rows.Count == 0 ? null : new ListLayout(_project, VNDataRow.GetL(table.Rows[0], "nID"), VNDataRow.Get(table.Rows[0], "tCaption"));
        }
    }
}
