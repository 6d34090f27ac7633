namespace MqCenCore
{
    /// <summary>
    /// Values of the assets' Source_Type field: the source system an asset was imported from (that of
    /// the import rule, ImportRule.SourceSystemType).
    /// </summary>
    public enum SourceTypeFieldValues
    {
        ChromeOS = ImportRule.SourceSystemType.GSuite
    }
}
