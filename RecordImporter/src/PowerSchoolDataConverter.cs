using System.Data;
using System.Linq;
using MqCenCore;
using MqUtilsNET;

namespace RecordImporter
{
    /// <summary>
    /// Makes the users read from the PowerSchool API ready for the users import. Each row gets the
    /// school's location: the location given, else the one that the rule's Location default names by
    /// its full name (USA/Boston/North High), which then becomes that location's ID. The mapped
    /// values are then converted as the Excel users import converts its rows.
    /// </summary>
    public class PowerSchoolDataConverter : ExcelUsersDataConverter
    {
        public void ConvertAll(DataTable records, MqCensusSessionCore session, ImportRule rule, VNLocation location = null)
        {
            ImportDefaultValueField locationDefault = rule.DefaultValues.List.FirstOrDefault(v => v.FieldID == UserAccount.DtsFields.Location.ID);
            if (location == null && locationDefault != null && !locationDefault.DefaultValue.IsNumeric())
            {
                VNLocation named = session.Locations.FirstWithAnyKey(locationDefault.DefaultValue);
                if (named != null)
                {
                    rule.AddDefaultValue(UserAccount.DtsFields.Location, named.ID.ToString());
                }
            }
            if (location != null && records != null)
            {
                MappedField mapped = rule.MappedFields.FirstOrDefault(m => m.FieldID == UserAccount.DtsFields.Location.ID);
                if (mapped == null)
                {
                    mapped = new MappedField(session, rule.ID) { ExternalFieldName = UserAccount.DtsFields.Location.Name, FieldID = UserAccount.DtsFields.Location.ID };
                    rule.MappedFields.Add(mapped);
                }
                if (!records.Columns.Contains(mapped.ExternalFieldName))
                {
                    records.Columns.Add(mapped.ExternalFieldName, typeof(string));
                }
                foreach (DataRow row in records.Rows)
                {
                    row[mapped.ExternalFieldName] = location.ID.ToString();
                }
            }
            base.ConvertAll(records, session, rule);
        }
    }
}
