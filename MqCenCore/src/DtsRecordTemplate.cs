using CyneZo;

namespace MqCenCore
{
    /// <summary>
    /// Records made from a template record of the same project.
    /// </summary>
    public class DtsRecordTemplate
    {
        private readonly VNProject _project;

        public DtsRecordTemplate(VNProject project)
        {
            _project = project;
        }

        /// <summary>
        /// Adds a record with the values of the template record's fields, those given replacing
        /// theirs; the new record's ID, 0 when it couldn't be added.
        /// </summary>
        public int CreateRecord(int templateRecordID, FieldValueCollection values)
        {
            DtsRecord template = _project.Records.GetRecord(templateRecordID);
            if (template == null)
            {
                MqUtilsNET.MqEventLog.LogWarning("Project " + _project.Name + " has no template record " + templateRecordID);
                return 0;
            }
            FieldValueCollection newValues = _project.FieldValuesToSave();
            foreach (Field field in _project.Fields.List)
            {
                newValues.Add(field.ID, template.GetFieldValue(field.ID));
            }
            foreach (FieldValue value in values.List)
            {
                newValues.Add(value.ID, value.Value, value.Notes);
            }
            return _project.Records.Create(newValues);
        }
    }
}
