using System;
using System.Linq;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// A record that the program saves values into, with what a save is asked to do and what it did.
    /// </summary>
    public abstract class UpdatableDtsRecord
    {
        public class UpdateParams
        {
            /// <summary>
            /// A field that already has a value keeps it.
            /// </summary>
            public bool OnlySaveFieldsIfEmptyInTheDB { get; set; }

            /// <summary>
            /// Only the values that differ from the record's are saved.
            /// </summary>
            public bool CheckFieldsChangedBeforeSaving { get; set; }
        }

        public class UpdateResults
        {
            public string Message { get; set; } = "";
        }

        /// <summary>
        /// The value that empties a field (stored as NULL).
        /// </summary>
        public const string NULL_VALUE = "<mqnull>";

        /// <summary>
        /// The values as they are stored: NULL_VALUE is NULL, a single choice field given a choice's
        /// name gets the choice's ID (a location's also by its full path).
        /// </summary>
        public static FieldValueCollection PrepareValues(VNProject project, FieldValueCollection values)
        {
            FieldValueCollection prepared = values.Clone();
            foreach (FieldValue value in prepared.List)
            {
                if (value.Value as string == NULL_VALUE)
                {
                    value.Value = null;
                }
                Field field = project.Fields.GetField(value.ID);
                if (field != null && field.DataType == DataType.SingleChoice && value.Value is string text)
                {
                    value.Value = field.ChoiceTable == VNLocation.TBL_LOCATIONS && text.Contains("/") ? project.Session.Locations.FirstWithAnyKey(text)?.ID.ToString() : field.ConvertToChoiceIDIfNeeded(text);
                }
            }
            return prepared;
        }
    }

    /// <summary>
    /// The history of one record: its fields' changes as the project's history table keeps them.
    /// </summary>
    public class DtsRecHistory
    {
        private readonly DtsRecord _record;

        public DtsRecHistory(DtsRecord record)
        {
            _record = record;
        }

        public DtsRecHistoryChange GetMostRecentChange(DeclaredDtsField field)
        {
            return _record.Project.Records.GetMostRecentChange(_record.ID, field.ID);
        }
    }

    public class DtsRecHistoryChange
    {
        public DateTime TimeStamp { get; set; }
        public string Value { get; set; }
        public string Notes { get; set; }
    }
}
