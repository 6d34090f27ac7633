namespace RecordImporter.Enums
{
    /// <summary>
    /// The kinds of value the importers tell apart when they copy a property into a field.
    /// </summary>
    public enum PropertyValueType
    {
        Unknown = 0,
        StringType = 1,
        IntegerType = 2,
        DateTimeType = 3,
        CollectionType = 4
    }

    /// <summary>
    /// Sources whose assets are told apart (the assets' Source_Type field).
    /// </summary>
    public enum ImportSource
    {
        VZ_ASSET = 100,
        VECDISCOVERY = 101
    }
}
