using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// One record of a project. Its row is read when a value is first asked for, and again after an
    /// update.
    /// </summary>
    public class DtsRecord : UpdatableDtsRecord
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

        /// <summary>
        /// The record's changes, as the project's history keeps them.
        /// </summary>
        public DtsRecHistory History => new DtsRecHistory(this);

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

        /// <summary>
        /// A yes/no field: Yes for 1 (or true), No otherwise.
        /// </summary>
        public YesNo.Values GetFieldValueYN(DeclaredDtsField field)
        {
            return GetFieldValueL(field) == (int)YesNo.Values.Yes ? YesNo.Values.Yes : YesNo.Values.No;
        }

        /// <summary>
        /// The ID of the choice a single choice field holds.
        /// </summary>
        public int GetSingleChoiceFieldValueID(DeclaredDtsField field)
        {
            return GetFieldValueL(field);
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
        /// The record's revision (nRevision, 0 for a record that has none): a project with a revision
        /// field starts its new records at 1.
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

        /// <summary>
        /// Writes the values as the parameters say: only into empty fields, only the values that
        /// changed; a single choice field given a choice's name gets its ID. results tells why the
        /// values couldn't be saved ("" when they were).
        /// </summary>
        public bool Update(FieldValueCollection values, UpdateParams updateParams, out UpdateResults results)
        {
            results = new UpdateResults();
            FieldValueCollection toSave = PrepareValues(Project, values);
            foreach (FieldValue value in values.List.ToList())
            {
                string current = MqCenUtils.IfNull(GetFieldValue(value.ID));
                if ((updateParams?.OnlySaveFieldsIfEmptyInTheDB == true && current != "") ||
                    (updateParams?.CheckFieldsChangedBeforeSaving == true && current == MqCenUtils.IfNull(toSave.Get(value.ID)?.Value)))
                {
                    toSave.Remove(value.ID);
                }
            }
            bool updated = Update(toSave);
            results.Message = updated ? "" : "Record " + ID + " of " + Project.Name + " could not be saved.";
            return updated;
        }

        /// <summary>
        /// Writes the values; with checkFieldsChangedBeforeSaving only those that differ from the record's.
        /// </summary>
        public bool Update(FieldValueCollection values, bool checkFieldsChangedBeforeSaving)
        {
            return Update(values, new UpdateParams { CheckFieldsChangedBeforeSaving = checkFieldsChangedBeforeSaving }, out _);
        }

        /// <summary>
        /// Whether the record is one of the query's; no query gives none.
        /// </summary>
        public bool InQuery(VNQuery query)
        {
            if (query == null)
            {
                return false;
            }
            ConditionExpressionCollection conditions = query.ConditionExpressions.Clone();
            conditions.AndEquals(Project.GetIDField(), ID);
            return Project.Records.GetCount(conditions) > 0;
        }

        /// <summary>
        /// Shows only these fields on the record (the VisibleFields field of a configuration item).
        /// </summary>
        public bool SetVisibleFields(params int[] fieldIDs)
        {
            return UpdateField(ConfigurationItem.DtsFields.VisibleFields, string.Join(SQLStatementBuilder.MC_VALUE_DELIMITER.ToString(), fieldIDs));
        }

        /// <summary>
        /// The files of the folder with one of the extensions (compared without case), as
        /// attachments of this record; none when the folder is missing.
        /// </summary>
        public VNAttachmentCollection GetAttachmentsInFolder(string folder, string[] extensions)
        {
            VNAttachmentCollection attachments = new VNAttachmentCollection(Project);
            if (Directory.Exists(folder))
            {
                foreach (string file in Directory.GetFiles(folder).Where(f => extensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase)).OrderBy(f => f))
                {
                    attachments.Add(new VNAttachment(Project) { ID = ID, CompositeID = VNAttachment.NOT_STORED, Name = file, FilePath = file });
                }
            }
            return attachments;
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
