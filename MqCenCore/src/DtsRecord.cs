using System;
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

        private string ColumnOf(int fieldID)
        {
            return Project.Fields.GetField(fieldID)?.Name ?? "";
        }

        public object GetFieldValue(int fieldID)
        {
            return Row.GetO(ColumnOf(fieldID));
        }

        public string GetFieldValueS(int fieldID)
        {
            return Row.Get(ColumnOf(fieldID));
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

        public FieldValueCollection FieldValuesToSave()
        {
            return new FieldValueCollection(Project);
        }

        /// <summary>
        /// The values of the fields, as a collection.
        /// </summary>
        public FieldValueCollection GetMultipleFieldValues(params DeclaredDtsField[] fields)
        {
            FieldValueCollection values = new FieldValueCollection(Project);
            foreach (DeclaredDtsField field in fields)
            {
                values.Add(field.ID, GetFieldValue(field.ID));
            }
            return values;
        }

        public bool Update(FieldValueCollection values)
        {
            bool updated = Project.Records.Update(new[] { ID }, values);
            _row = null;
            return updated;
        }

        public bool UpdateField(int fieldID, object value)
        {
            FieldValueCollection values = FieldValuesToSave();
            values.Add(fieldID, value);
            return Update(values);
        }

        public bool UpdateField(DeclaredDtsField field, object value)
        {
            return UpdateField(field.ID, value);
        }
    }
}
