using System;
using System.Linq;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// One record of a project. Its row is read when a value is first asked for, and again after an
    /// update.
    /// </summary>
    public class DtsRecord
    {
        private VNDataRow _row;

        public const string FLD_REVISION = "nRevision";

        /// <summary>
        /// How a record is tracked (the Track_As field).
        /// </summary>
        public enum TrackingState
        {
            Item = 0,
            Container = 1
        }

        public DtsRecord(MqCensusSessionCore session, VNProject project, int id)
        {
            Session = session;
            Project = project;
            ID = id;
        }

        public MqCensusSessionCore Session { get; }
        public VNProject Project { get; }
        public int ID { get; }

        private VNDataRow Row
        {
            get
            {
                if (_row == null)
                {
                    System.Data.DataTable table = Project.DataStore(VNDataStore.DataStoreType.Records).ExecuteQuery(
                        "SELECT * FROM " + MqCenUtils.BracketString(Project.MainDataTable) + " WHERE [" + DtsRecordCollection.FLD_ID + "] = @p0", ID).Tables[0];
                    _row = table.Rows.Count > 0 ? new VNDataRow(table.Rows[0]) : new VNDataRow();
                }
                return _row;
            }
        }

        /// <summary>
        /// Whether a choice field's value is given as the choice's ID (the default) or its name.
        /// </summary>
        public bool GetChoiceFieldValueAsID { get; set; } = true;

        private string ColumnOf(int fieldID)
        {
            return Project.Fields.GetField(fieldID)?.Name ?? "";
        }

        public object GetFieldValue(int fieldID)
        {
            return Row.GetO(ColumnOf(fieldID));
        }

        /// <summary>
        /// The value of the column, null when the record has no such column.
        /// </summary>
        public object GetColumnValue(string columnName)
        {
            return Row.DataRow != null && Row.DataRow.Table.Columns.Contains(columnName) ? Row.DataRow[columnName] : null;
        }

        public string GetFieldValueS(int fieldID)
        {
            Field field = Project.Fields.GetField(fieldID);
            string value = Row.Get(field?.Name ?? "");
            ChoiceTable choices = GetChoiceFieldValueAsID || value == "" ? null : field.ChoiceValues;
            return choices == null ? value : choices.GetName(MqCenUtils.IfNullL(value));
        }

        public string GetFieldValueS(DeclaredDtsField field)
        {
            return GetFieldValueS(field.ID);
        }

        public int GetFieldValueL(DeclaredDtsField field)
        {
            return Row.GetL(ColumnOf(field.ID));
        }

        public DateTime GetFieldValueD(DeclaredDtsField field)
        {
            return Row.GetD(ColumnOf(field.ID));
        }

        public decimal GetFieldValueC(DeclaredDtsField field)
        {
            return Row.GetC(ColumnOf(field.ID));
        }

        public MultiChoiceValues GetFieldValueMC(DeclaredDtsField field)
        {
            return new MultiChoiceValues(GetFieldValueS(field));
        }

        public FieldValueCollection FieldValuesToSave()
        {
            return new FieldValueCollection(Project);
        }

        /// <summary>
        /// The values of the fields, as a collection.
        /// </summary>
        public FieldValueCollection GetMultipleFieldValues(params DeclaredDtsField[] fields)
        {
            return GetMultipleFieldValues(fields.Select(f => f.ID).ToArray());
        }

        /// <summary>
        /// The values of the fields, choices as their names when GetChoiceFieldValueAsID is off; the ID
        /// field (1) is the record's ID when the project doesn't name it.
        /// </summary>
        public FieldValueCollection GetMultipleFieldValues(params int[] fieldIDs)
        {
            FieldValueCollection values = new FieldValueCollection(Project);
            foreach (int fieldID in fieldIDs)
            {
                Field field = Project.Fields.GetField(fieldID);
                values.Add(fieldID, field == null && fieldID == 1 ? ID : !GetChoiceFieldValueAsID && field?.ChoiceValues != null ? GetFieldValueS(fieldID) : GetFieldValue(fieldID));
            }
            return values;
        }

        /// <summary>
        /// The record's revision (nRevision, 0 for a record that has none).
        /// </summary>
        public int GetRevision()
        {
            return MqCenUtils.IfNullL(GetColumnValue(FLD_REVISION));
        }

        /// <summary>
        /// The values of the fields as a JSON object, by the fields' column names.
        /// </summary>
        public string GetJSON(int[] fieldIDs)
        {
            return GetMultipleFieldValues(fieldIDs).ToJSON(DtsFieldDef.JSONPropertyMapping.useNameAsJSONProperty);
        }

        /// <summary>
        /// Whether the session's user may see the record: it is one of the project's records.
        /// </summary>
        public bool IsAccessibleToMe => Project.Records.Exists(ID);

        public bool Update(FieldValueCollection values)
        {
            bool updated = Project.Records.Update(new[] { ID }, values);
            _row = null;
            return updated;
        }

        public bool UpdateField(int fieldID, object value, string notes = "")
        {
            FieldValueCollection values = FieldValuesToSave();
            values.Add(fieldID, value, notes);
            return Update(values);
        }

        public bool UpdateField(DeclaredDtsField field, object value, string notes = "")
        {
            return UpdateField(field.ID, value, notes);
        }
    }
}
