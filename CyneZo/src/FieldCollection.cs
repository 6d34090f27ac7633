using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace CyneZo
{
    /// <summary>
    /// The fields of a project, read from tblDtsFields in the project's database. A field's table is the
    /// project's main table and its data store the project's records store unless the row says
    /// otherwise.
    /// </summary>
    public class FieldCollection
    {
        public const string TBL_DTS_FIELDS = "tblDtsFields";

        public FieldCollection(VNDataStore fieldsDS, string mainDataTable)
        {
            DataSet ds = fieldsDS.ExecuteQuery("SELECT * FROM [" + TBL_DTS_FIELDS + "] ORDER BY [nID]");
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                VNDataRow field = new VNDataRow(row);
                List.Add(new Field
                {
                    ID = field.GetL("nID"),
                    Name = field.Get("tName"),
                    Caption = field.Get("tCaption"),
                    Visible = field.Get("fVisible") == "" || field.GetB("fVisible"),
                    RelationshipType = (TableRelationshipType)field.GetL("nRelationshipType"),
                    DataType = (DataType)field.GetL("nDataType"),
                    Table = field.Get("tTable") == "" ? mainDataTable : field.Get("tTable"),
                    TableDSType = field.GetL("nTableDSType") == 0 ? VNDataStore.DataStoreType.Records : (VNDataStore.DataStoreType)field.GetL("nTableDSType"),
                    ChoiceTable = field.Get("tChoiceTable"),
                    ChoiceTable_DSType = (VNDataStore.DataStoreType)field.GetL("nChoiceTableDSType"),
                    ChoiceTable_IDField = field.Get("tChoiceTableIDField"),
                    ChoiceTable_NameField = field.Get("tChoiceTableNameField"),
                    ChoiceTable_Where = field.Get("tChoiceTableWhere")
                });
            }
        }

        public List<Field> List { get; } = new List<Field>();

        /// <summary>
        /// The field with that ID, null when the project has none.
        /// </summary>
        public Field GetField(int fieldID)
        {
            return List.FirstOrDefault(f => f.ID == fieldID);
        }

        public Field GetField(DeclaredDtsField field)
        {
            return GetField(field.ID);
        }

        /// <summary>
        /// The first field with that column name, compared without case.
        /// </summary>
        public Field GetFirstField(string name)
        {
            return List.FirstOrDefault(f => string.Equals(f.Name, name, System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The ID of the choice with that name among the choices of the field; ChoiceTable.ID_NotFound
        /// when it has no such choice or is no choice field.
        /// </summary>
        public int ConvertToChoiceID(DeclaredDtsField field, string choiceName)
        {
            ChoiceTable choices = GetField(field)?.ChoiceValues;
            return choices == null ? ChoiceTable.ID_NotFound : choices.GetID(choiceName);
        }

        /// <summary>
        /// The field with that global ID (byGID), or else with that column name or caption;
        /// compared without case.
        /// </summary>
        public Field GetField(string nameOrGID, bool byGID)
        {
            string text = (nameOrGID ?? "").Trim();
            return byGID ? List.FirstOrDefault(f => string.Equals(f.GID, text, System.StringComparison.OrdinalIgnoreCase))
                : GetFirstField(text) ?? List.FirstOrDefault(f => string.Equals(f.Caption, text, System.StringComparison.OrdinalIgnoreCase));
        }

        public bool Exists(int fieldID)
        {
            return GetField(fieldID) != null;
        }
    }
}
