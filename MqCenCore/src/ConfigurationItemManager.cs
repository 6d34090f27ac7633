using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// The program's settings: a row of tblSettings (tName, tValue) in the settings data store for each
    /// setting that has a value. A setting without a row has its default.
    /// </summary>
    public class ConfigurationItemManager
    {
        public const string TBL_SETTINGS = "tblSettings";

        /// <summary>
        /// The settings, stored under these names; DefaultValue gives the value of a setting that
        /// isn't stored.
        /// </summary>
        public enum Setting
        {
            InboundMailBoxFull,
            AlwaysUnarchivedEmails,
            MailIntegrUseTidyDLL,
            MailboxSetting,
            UseDotNetSmtpMailSender,
            CompanyEmailFromAddr,
            /// <summary>Minutes between two mail checks.</summary>
            [DefaultValue("2")]
            RefreshTime,
            Username,
            Port,
            EnableTLC,
            OrganizationMainService,
            PROFILE_FIELD_IDs_SIS,
            UserImportVirtualRecordUniqueFields,
            MqActionsMode,
            MqEmploymentStatusMode,
            GSuiteIntegration,
            EnginePropertyAzureAutEnabled,
            MSAZURE_ENABLE,
            /// <summary>The address users reach the program at, such as https://assets.example.org.</summary>
            PublicURL
        }

        private readonly MqCensusSessionCore _session;

        public ConfigurationItemManager(MqCensusSessionCore session)
        {
            _session = session;
        }

        public static string GetDefaultValue(Setting setting)
        {
            DefaultValueAttribute attribute = typeof(Setting).GetField(setting.ToString()).GetCustomAttribute<DefaultValueAttribute>();
            return attribute == null ? "" : Convert.ToString(attribute.Value);
        }

        public string GetSettingValue(Setting setting)
        {
            object value = _session.DataStore(VNDataStore.DataStoreType.VN_GLOBAL_AND_PROJECTS_SETTINGS_DATASTORE)
                .ExecuteScalar("SELECT [tValue] FROM [" + TBL_SETTINGS + "] WHERE [tName] = @p0", setting.ToString());
            return value == null || value is DBNull ? GetDefaultValue(setting) : MqCenUtils.IfNull(value);
        }

        public int GetSettingValueL(Setting setting)
        {
            return MqCenUtils.IfNullL(GetSettingValue(setting));
        }

        /// <summary>
        /// The project of the configuration items (settings records, import rules, scheduled tasks).
        /// </summary>
        public VNProject ConfigurationProject => _session.Projects.Get(VNProject.ProjTemplate.Configurations);

        /// <summary>
        /// The configuration item with that record ID, null when there is none.
        /// </summary>
        public DtsRecord GetRecord(int recordID)
        {
            return ConfigurationProject?.Records.GetRecord(recordID);
        }

        public ScheduledTask GetScheduledTask(int recordID)
        {
            return new ScheduledTask(ConfigurationProject, recordID);
        }

        public YesNo.Values GetSettingValueYN(Setting setting)
        {
            return MqCenUtils.IfNullBoolean(GetSettingValue(setting)) ? YesNo.Values.Yes : YesNo.Values.no;
        }

        /// <summary>
        /// The IDs of the Google Workspace integrations: the import rules whose source is Google.
        /// </summary>
        public IEnumerable<int> GetGoogleIntegrationIDs()
        {
            VNProject project = ConfigurationProject;
            return project == null ? new int[0] : project.DataStore(VNDataStore.DataStoreType.Records).Execute_GetIDs("SELECT [" + DtsRecordCollection.FLD_ID + "] FROM " +
                MqCenUtils.BracketString(project.MainDataTable) + " WHERE [" + ConfigurationItem.DtsFields.SourceType.Name + "] = @p0 ORDER BY [" + DtsRecordCollection.FLD_ID + "]",
                (int)ImportRule.SourceSystemType.GSuite);
        }
    }
}
