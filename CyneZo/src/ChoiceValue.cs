using System;
using System.Collections.Generic;
using System.Linq;
using MqUtilsNET;

namespace CyneZo
{
    /// <summary>
    /// One row of a choice table: its ID, name, custom order number (nChoiceID) and dependent value
    /// (nDependentFieldID).
    /// </summary>
    public class ChoiceValue
    {
        public const string FLD_CUSTOM_ID = "nChoiceID";
        public const string FLD_DEPENDENT_VALUE = "nDependentFieldID";
        public const string FLD_LAST_IMPORTED = "Last_Imported_Date";

        public int ID { get; set; }
        public string Name { get; set; } = "";
        public int CustomID { get; set; }
        public int DependentValue { get; set; }

        public void Load(VNDataRow row, ChoiceTable table)
        {
            ID = row.GetL(table.IDField);
            Name = row.Get(table.NameField);
            CustomID = row.GetL(FLD_CUSTOM_ID);
            DependentValue = row.GetL(FLD_DEPENDENT_VALUE);
        }

        /// <summary>
        /// Writes the values to the columns of this choice's row.
        /// </summary>
        private void Save(ChoiceTable table, string[] columns, object[] values)
        {
            string sets = string.Join(", ", columns.Select((column, i) => MqCenUtils.BracketString(column) + " = @p" + i));
            string sql = "UPDATE " + MqCenUtils.BracketString(table.SourceTableName) + " SET " + sets +
                " WHERE " + MqCenUtils.BracketString(table.IDField) + " = @p" + columns.Length;
            table.ChoicesDataStore.ExecuteNonQuery(sql, -1, values.Concat(new object[] { ID }).ToArray());
        }

        public void Rename(string newName, ChoiceTable table)
        {
            Save(table, new[] { table.NameField }, new object[] { newName });
            Name = newName;
        }

        /// <summary>
        /// Takes the name of newValue and, where they are set (not 0), its custom ID and dependent value.
        /// </summary>
        public void Update(ChoiceValue newValue, ChoiceTable table)
        {
            List<string> columns = new List<string> { table.NameField };
            List<object> values = new List<object> { newValue.Name };
            if (newValue.CustomID != 0 && table.Table.FieldExists(FLD_CUSTOM_ID))
            {
                columns.Add(FLD_CUSTOM_ID);
                values.Add(newValue.CustomID);
                CustomID = newValue.CustomID;
            }
            if (newValue.DependentValue != 0 && table.Table.FieldExists(FLD_DEPENDENT_VALUE))
            {
                columns.Add(FLD_DEPENDENT_VALUE);
                values.Add(newValue.DependentValue);
                DependentValue = newValue.DependentValue;
            }
            Save(table, columns.ToArray(), values.ToArray());
            Name = newValue.Name;
        }

        /// <summary>
        /// Records now as the time the choice was last imported.
        /// </summary>
        public void SetImportedTS(ChoiceTable table)
        {
            Save(table, new[] { FLD_LAST_IMPORTED }, new object[] { DateTime.Now });
        }
    }
}
