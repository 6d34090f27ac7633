using System;
using System.Collections.Generic;
using System.Linq;
using CyneZo;

namespace MqCenCore
{
    /// <summary>
    /// The values of a multi-choice field, stored as one text with the values separated by ';'.
    /// </summary>
    public class MultiChoiceValues
    {
        public MultiChoiceValues()
        {
        }

        public MultiChoiceValues(string value)
        {
            foreach (string item in Split(value))
            {
                Add(item);
            }
        }

        private static IEnumerable<string> Split(string value)
        {
            return (value ?? "").Split(SQLStatementBuilder.MC_VALUE_DELIMITER).Select(v => v.Trim()).Where(v => v.Length > 0);
        }

        public List<string> Values { get; } = new List<string>();

        /// <summary>
        /// The values as the field stores them.
        /// </summary>
        public string GetValue()
        {
            return string.Join(SQLStatementBuilder.MC_VALUE_DELIMITER.ToString(), Values);
        }

        /// <summary>
        /// Adds the value unless it is there already.
        /// </summary>
        public void Add(string value)
        {
            if (!Values.Contains(value))
            {
                Values.Add(value);
            }
        }

        public void Remove(string value)
        {
            Values.Remove(value);
        }

        /// <summary>
        /// The IDs of the values among the choices of the field: a value is a choice's ID or name.
        /// </summary>
        public List<int> ValueIDs(Field field)
        {
            ChoiceTable choices = field.ChoiceValues;
            List<int> ids = new List<int>();
            foreach (string value in Values)
            {
                int id = int.TryParse(value, out int number) ? number : choices?.GetID(value) ?? ChoiceTable.ID_NotFound;
                if (id != ChoiceTable.ID_NotFound)
                {
                    ids.Add(id);
                }
            }
            return ids;
        }

        /// <summary>
        /// Replaces each value that holds macros (%Column%) by what they give for the record; a macro
        /// that gives several values adds each.
        /// </summary>
        public void ResolveMacros(DtsRecord record)
        {
            List<string> resolved = Values.SelectMany(v => Split(MqMacroHelper.Resolve(v, record.GetColumnValue, false))).ToList();
            Values.Clear();
            resolved.ForEach(Add);
        }
    }
}
