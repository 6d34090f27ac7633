using System.Collections.Generic;
using System.Linq;
using CyneZo;

namespace MqCenCore
{
    /// <summary>
    /// Values of fields of a project's records, at most one for each field ID.
    /// </summary>
    public class FieldValueCollection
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

        public void Remove(int fieldID)
        {
            List.RemoveAll(fv => fv.ID == fieldID);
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

        public int GetValueL(DeclaredDtsField field)
        {
            return Get(field)?.ValueL ?? 0;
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
