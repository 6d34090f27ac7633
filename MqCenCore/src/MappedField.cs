using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CyneZo;

namespace MqCenCore
{
    /// <summary>
    /// How an import rule maps a column (or property) of the source, ExternalFieldName, to a field
    /// of the project it imports into: a row of tblImp_MappingField in the configurations project's
    /// database (nID is the rule's ID). A mapping of a project (nProjectID) applies only to that one.
    /// </summary>
    public class MappedField
    {
        public const string TBL_MAPPING_FIELD = "tblImp_MappingField";

        public MappedField(MqCensusSessionCore session, int ruleID)
        {
            Session = session;
            RuleID = ruleID;
        }

        [Newtonsoft.Json.JsonIgnore]
        public MqCensusSessionCore Session { get; }
        public int RuleID { get; }
        public string ExternalFieldName { get; set; } = "";
        public int FieldID { get; set; }
        public int ProjectID { get; set; }
        public bool Disabled { get; set; }

        /// <summary>
        /// A value that is no choice of the field yet becomes a new choice.
        /// </summary>
        public bool CreateChoiceValIfMissing { get; set; }

        /// <summary>
        /// Whether the mapping applies to an import into the project: one made for no project in
        /// particular applies to any project that has the field.
        /// </summary>
        public bool IsValidForSpecificImport(VNProject project)
        {
            return (ProjectID == 0 || ProjectID == project.ID) && project.Fields.Exists(FieldID);
        }

        /// <summary>
        /// The rule's mappings, in the order they were made.
        /// </summary>
        public static List<MappedField> Load(MqCensusSessionCore session, int ruleID)
        {
            VNDataStore ds = session.Settings.ConfigurationProject?.DataStore(VNDataStore.DataStoreType.Records);
            if (ds == null || ruleID <= 0)
            {
                return new List<MappedField>();
            }
            DataTable rows = ds.ExecuteQuery("SELECT * FROM [" + TBL_MAPPING_FIELD + "] WHERE [nID] = @p0 ORDER BY [nMappingID]", ruleID).Tables[0];
            return rows.Rows.Cast<DataRow>().Select(r => new VNDataRow(r)).Select(r => new MappedField(session, ruleID)
            {
                ExternalFieldName = r.Get("tExternalFieldName"),
                FieldID = r.GetL("nFieldID"),
                ProjectID = r.GetL("nProjectID"),
                Disabled = r.GetB("bDisabled"),
                CreateChoiceValIfMissing = r.GetB("bCreateChoiceValIfMissing")
            }).ToList();
        }
    }

    /// <summary>
    /// A row of the source seen through the rule's mappings: a field's value is the cell of the
    /// column mapped to it.
    /// </summary>
    public class MappedDataRow
    {
        private readonly List<MappedField> _mappedFields;

        public MappedDataRow(List<MappedField> mappedFields, DataRow row)
        {
            _mappedFields = mappedFields ?? new List<MappedField>();
            VNDataRow = new VNDataRow(row);
        }

        public VNDataRow VNDataRow { get; }

        /// <summary>
        /// The name of the column the first mapping of the field names, "" when none does.
        /// </summary>
        public string ColumnOf(DeclaredDtsField field)
        {
            return _mappedFields.FirstOrDefault(m => m.FieldID == field.ID)?.ExternalFieldName ?? "";
        }

        /// <summary>
        /// The text of the column mapped to the field, "" when none is or the row has no such column.
        /// </summary>
        public string Get(DeclaredDtsField field)
        {
            return VNDataRow.Get(ColumnOf(field));
        }

        /// <summary>
        /// Writes the value into the column mapped to the field, when there is one.
        /// </summary>
        public void Set(DeclaredDtsField field, string value)
        {
            VNDataRow.Set(ColumnOf(field), value);
        }
    }

    /// <summary>
    /// A group (or organizational unit, given as a path /a/b) of the source, and the program's group
    /// its members go to: a row of tblImp_MappingGroups (nID is the rule's ID).
    /// </summary>
    public class MappedEntity
    {
        public string ExternalName { get; set; } = "";
        public string InternalName { get; set; } = "";

        public bool IsOU => ExternalName.StartsWith("/");
    }

    /// <summary>
    /// The group mappings of an import rule.
    /// </summary>
    public class MappedEntityCollection
    {
        public const string TBL_MAPPING_GROUPS = "tblImp_MappingGroups";

        public List<MappedEntity> List { get; } = new List<MappedEntity>();

        public static MappedEntityCollection Load(MqCensusSessionCore session, int ruleID)
        {
            MappedEntityCollection groups = new MappedEntityCollection();
            VNDataStore ds = session.Settings.ConfigurationProject?.DataStore(VNDataStore.DataStoreType.Records);
            if (ds != null && ruleID > 0)
            {
                foreach (DataRow row in ds.ExecuteQuery("SELECT [tExternalName], [tInternalName] FROM [" + TBL_MAPPING_GROUPS + "] WHERE [nID] = @p0 ORDER BY [tExternalName]", ruleID).Tables[0].Rows)
                {
                    groups.List.Add(new MappedEntity { ExternalName = VNDataRow.Get(row, "tExternalName"), InternalName = VNDataRow.Get(row, "tInternalName") });
                }
            }
            return groups;
        }

        public bool AllExternalGroupsAreOUs()
        {
            return List.Count > 0 && List.All(g => g.IsOU);
        }

        public IEnumerable<string> GetExternalOUs()
        {
            return List.Where(g => g.IsOU).Select(g => g.ExternalName);
        }

        /// <summary>
        /// The program's groups (separated by ';') that the source's groups map to, compared without case.
        /// </summary>
        public string GetGroupsListFromExtGroups(List<string> externalGroups)
        {
            return Join(List.Where(g => !g.IsOU && externalGroups.Any(e => string.Equals(e, g.ExternalName, StringComparison.OrdinalIgnoreCase))));
        }

        /// <summary>
        /// The program's groups (separated by ';') of the mapped units that hold the unit at that
        /// path: /school/staff is in /school.
        /// </summary>
        public string GetGroupsListFromOU(string ou)
        {
            string path = (ou ?? "").TrimEnd('/') + "/";
            return Join(List.Where(g => g.IsOU && path.StartsWith(g.ExternalName.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase)));
        }

        private static string Join(IEnumerable<MappedEntity> groups)
        {
            return string.Join(";", groups.Select(g => g.InternalName).Distinct());
        }
    }
}
