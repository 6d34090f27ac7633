namespace CyneZo
{
    /// <summary>
    /// The data type of a field (nDataType in tblDtsFields). Choice and Number are other names of
    /// SingleChoice and Numeric.
    /// </summary>
    public enum DataType
    {
        Text = 0,
        Numeric = 1,
        Number = 1,
        Date = 2,
        SingleChoice = 3,
        Choice = 3,
        MultiChoice = 4,
        RecordsID = 5,
        DateTimeUTC = 6,
        FileTimeUTCLowResAsDate = 7,
        CenDate = 8,
        CenTime = 9
    }
}
