using System.Collections.Generic;

namespace CyneZo
{
    /// <summary>
    /// The definition of a choice table as registered in tblDtsFieldValueTables, with the choices a
    /// new table starts with: names (new IDs), an enum (its values as IDs) or IDs with names.
    /// </summary>
    public class ChoiceTableDef
    {
        public int ID { get; set; }
        public string SourceTableName { get; set; } = "";
        public VNDataStore.DataStoreType DSType { get; set; }
        public string Caption { get; set; } = "";
        public bool CustomOrder { get; set; }
        public bool Editable { get; set; }
        public bool FilterContext { get; set; }
        public int FilterProject { get; set; }
        public ChoiceTable.Type ListType { get; set; }
        public string[] DefaultChoices { get; set; }
        public System.Type DefaultChoicesEnum { get; set; }
        public Dictionary<int, string> DefaultChoicesDict { get; set; }
    }
}
