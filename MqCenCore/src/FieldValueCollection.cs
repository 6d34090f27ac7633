using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    public static class DtsFieldDef
    {
        /// <summary>
        /// What a field's value is named by in JSON.
        /// </summary>
        public enum JSONPropertyMapping
        {
            useNameAsJSONProperty,
            useCaptionAsJSONProperty,
            useIDAsJSONProperty
        }
    }

    /// <summary>
    /// Values of fields of a project's records, at most one for each field ID.
    /// </summary>
    public class FieldValueCollection : IEnumerable<FieldValue>
    {
        public FieldValueCollection(VNProject project)
        {
            Project = project;
        }

        public VNProject Project { get; }
        public List<FieldValue> List { get; private set; } = new List<FieldValue>();
        public int Count => List.Count;

        /// <summary>
        /// Sets the field's value, replacing one it already has.
        /// </summary>
        public void Add(int fieldID, object value, string notes = "")
        {
            Remove(fieldID);
            List.Add(new FieldValue { ID = fieldID, Value = value, Notes = notes });
        }

        public void Add(DeclaredDtsField field, object value, string notes = "")
        {
            Add(field.ID, value, notes);
        }

        /// <summary>
        /// Adds the values of a request, "ID=value;ID=value" (see Load).
        /// </summary>
        public void Add(string fieldValues)
        {
            Load(fieldValues, ";");
        }

        public void Add(Field field, object value)
        {
            Add(field.ID, value);
        }

        /// <summary>
        /// The value of the project's field with that column name; a name that is no field of the
        /// project is left out.
        /// </summary>
        public void Add(string fieldName, object value)
        {
            Field field = Project?.Fields.GetFirstField(fieldName);
            if (field == null)
            {
                MqEventLog.LogWarning("No field " + fieldName + " in project " + Project?.Name + "; its value is not added.");
                return;
            }
            Add(field.ID, value);
        }

        /// <summary>
        /// Sets each of the values, replacing those the collection has for the same fields.
        /// </summary>
        public void Add(List<FieldValue> values)
        {
            foreach (FieldValue value in values.ToList())
            {
                Remove(value.ID);
                List.Add(new FieldValue { ID = value.ID, Value = value.Value, GlobalID = value.GlobalID, Notes = value.Notes });
            }
        }

        public void Add(FieldValueCollection values)
        {
            Add(values.List);
        }

        /// <summary>
        /// The value of the row's column for the field, when the row has that column.
        /// </summary>
        public void Add(VNDataRow row, string columnName, int fieldID)
        {
            object value = row.GetO(columnName);
            if (value != null)
            {
                Add(fieldID, value);
            }
        }

        /// <summary>
        /// Sets the field's value unless the collection has one already.
        /// </summary>
        public void AddIfNotInCollection(Field field, string value)
        {
            if (field != null && Get(field.ID) == null)
            {
                Add(field.ID, value);
            }
        }

        /// <summary>
        /// Adds the row's values of the enabled mapped fields (column ExternalFieldName to field
        /// FieldID); empty cells are left out, and a value already in the collection is replaced
        /// only when overwrite is set.
        /// </summary>
        public void Load(VNDataRow row, List<MappedField> mappedFields, bool overwrite = true)
        {
            foreach (MappedField mapped in mappedFields.Where(m => !m.Disabled && m.FieldID > 0))
            {
                object value = row.GetO(mapped.ExternalFieldName ?? "");
                if (MqCenUtils.IsNullOrEmpty(value) || (Project != null && !Project.Fields.Exists(mapped.FieldID)) || (!overwrite && Get(mapped.FieldID) != null))
                {
                    continue;
                }
                Add(mapped.FieldID, value is string text ? text.Trim() : value);
            }
        }

        public void Remove(int fieldID)
        {
            List.RemoveAll(fv => fv.ID == fieldID);
        }

        public void Remove(DeclaredDtsField field)
        {
            Remove(field.ID);
        }

        /// <summary>
        /// Keeps only the values of these fields.
        /// </summary>
        public void RemoveAllExcept(int[] fieldIDs)
        {
            List.RemoveAll(fv => !fieldIDs.Contains(fv.ID));
        }

        /// <summary>
        /// The field's value, null when the collection has none.
        /// </summary>
        public FieldValue Get(int fieldID)
        {
            return List.FirstOrDefault(fv => fv.ID == fieldID);
        }

        public FieldValue Get(DeclaredDtsField field)
        {
            return Get(field.ID);
        }

        public string GetValueS(DeclaredDtsField field)
        {
            return Get(field)?.ValueS ?? "";
        }

        public string GetValueS(Field field)
        {
            return Get(field.ID)?.ValueS ?? "";
        }

        public string GetValueS(int fieldID)
        {
            return Get(fieldID)?.ValueS ?? "";
        }

        public int GetValueL(DeclaredDtsField field)
        {
            return Get(field)?.ValueL ?? 0;
        }

        /// <summary>
        /// Whether the collection has a value of the field, and where in List.
        /// </summary>
        public bool Exists(int fieldID, out int position)
        {
            position = List.FindIndex(fv => fv.ID == fieldID);
            return position >= 0;
        }

        public bool Exists(Field field, out int position)
        {
            return Exists(field.ID, out position);
        }

        public IEnumerator<FieldValue> GetEnumerator()
        {
            return List.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Adds the values of "field=value" pairs separated by the delimiter; a field is given by its
        /// ID or its column name, pairs naming no field of the project are left out.
        /// </summary>
        public void Load(string fieldValues, string delimiter)
        {
            foreach (string pair in (fieldValues ?? "").Split(new[] { delimiter }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                int at = pair.IndexOf('=');
                string name = at > 0 ? pair.Substring(0, at).Trim() : "";
                Field field = int.TryParse(name, out int id) ? Project.Fields.GetField(id) : Project.Fields.GetFirstField(name);
                if (field == null)
                {
                    MqUtilsNET.MqEventLog.LogWarning("No field of project " + Project.Name + " in the value " + pair + "; it is left out.");
                }
                else
                {
                    Add(field.ID, pair.Substring(at + 1));
                }
            }
        }

        /// <summary>
        /// The values as "ID=value;ID=value", with each field's column name after its ID when
        /// withNames is set.
        /// </summary>
        public string ToStringIDs(bool withNames = false)
        {
            return string.Join(";", List.Select(fv => fv.ID + (withNames ? " " + Project?.Fields.GetField(fv.ID)?.Name : "") + "=" + fv.ValueS));
        }

        /// <summary>
        /// The values as a JSON object, each under its field's column name, caption (its column name
        /// when it has none) or ID.
        /// </summary>
        public string ToJSON(DtsFieldDef.JSONPropertyMapping mapping)
        {
            Dictionary<string, object> json = new Dictionary<string, object>();
            foreach (FieldValue value in List)
            {
                Field field = value.ID == 1 && Project?.Fields.GetField(1) == null ? Project?.GetIDField() : Project?.Fields.GetField(value.ID);
                string name = mapping == DtsFieldDef.JSONPropertyMapping.useIDAsJSONProperty || field == null ? value.ID.ToString()
                    : mapping == DtsFieldDef.JSONPropertyMapping.useCaptionAsJSONProperty && field.Caption != "" ? field.Caption : field.Name;
                json[name] = value.Value is DBNull ? null : value.Value;
            }
            return MqUtilsNET.VNString.JSON_Serialize(json);
        }

        public int[] IDs()
        {
            return List.Select(fv => fv.ID).ToArray();
        }

        public FieldValueCollection Clone()
        {
            FieldValueCollection clone = new FieldValueCollection(Project);
            clone.List = List.Select(fv => new FieldValue { ID = fv.ID, Value = fv.Value, GlobalID = fv.GlobalID, Notes = fv.Notes }).ToList();
            return clone;
        }
    }
}
