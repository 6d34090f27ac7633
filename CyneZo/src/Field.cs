namespace CyneZo
{
    /// <summary>
    /// How a field's table relates to its project's records (nRelationshipType).
    /// </summary>
    public enum TableRelationshipType
    {
        None = 0,
        SingleChild = 1,
        MultipleChild = 2
    }

    /// <summary>
    /// The definition of a field (a row of tblDtsFields): its column Name in Table, and for choice
    /// fields the choice table it takes its values from.
    /// </summary>
    public class Field
    {
        public int ID { get; set; }
        public string Name { get; set; } = "";
        public string Caption { get; set; } = "";
        /// <summary>
        /// The field's global ID, the same in every project: its column name.
        /// </summary>
        public string GID => Name;
        public DataType DataType { get; set; }
        /// <summary>
        /// Whether the field is shown to users (fVisible; a field that doesn't say is).
        /// </summary>
        public bool Visible { get; set; } = true;
        public TableRelationshipType RelationshipType { get; set; }
        public string Table { get; set; } = "";
        public VNDataStore.DataStoreType TableDSType { get; set; }
        public string ChoiceTable { get; set; } = "";
        public VNDataStore.DataStoreType ChoiceTable_DSType { get; set; }
        public string ChoiceTable_IDField { get; set; } = "";
        public string ChoiceTable_NameField { get; set; } = "";
        public string ChoiceTable_Where { get; set; } = "";
        /// <summary>
        /// The data stores of the field's project, where its choice table is.
        /// </summary>
        public VNDataStoreCollection DataStores { get; set; }

        /// <summary>
        /// The field's choice table; null when it takes its values from none.
        /// </summary>
        public CyneZo.ChoiceTable ChoiceValues => string.IsNullOrEmpty(ChoiceTable) || DataStores == null ? null : new CyneZo.ChoiceTable(this, DataStores);

        /// <summary>
        /// The value to store for a single choice field: a choice's name gives its ID, a name that is
        /// no choice null (the field holds IDs); an ID and the values of other fields stay as they are.
        /// </summary>
        public string ConvertToChoiceIDIfNeeded(string value)
        {
            if (DataType != DataType.SingleChoice || string.IsNullOrWhiteSpace(value) || int.TryParse(value.Trim(), out _))
            {
                return value;
            }
            int id = ChoiceValues?.GetID(value.Trim()) ?? CyneZo.ChoiceTable.ID_NotFound;
            return id == CyneZo.ChoiceTable.ID_NotFound ? null : id.ToString();
        }
    }
}
