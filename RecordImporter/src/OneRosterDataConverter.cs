namespace RecordImporter
{
    /// <summary>
    /// Makes the users read from OneRoster ready for the users import, as the PowerSchool ones:
    /// the school's location on each row, then the mapped values converted.
    /// </summary>
    public class OneRosterDataConverter : PowerSchoolDataConverter
    {
    }
}
