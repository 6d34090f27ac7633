namespace CyneZo
{
    /// <summary>
    /// The data type of a field (nDataType in tblDtsFields): Numeric for numbers with decimals,
    /// Number for whole numbers. Choice is another name of SingleChoice.
    /// </summary>
    public enum DataType
    {
        Text = 0,
        Numeric = 1,
        Date = 2,
        SingleChoice = 3,
        Choice = 3,
        MultiChoice = 4,
        RecordsID = 5,
        DateTimeUTC = 6,
        FileTimeUTCLowResAsDate = 7,
        CenDate = 8,
        CenTime = 9,
        Number = 10
    }
}
