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
            // The SMTP server the mail service sends through (SMTPSettings).
            Host,
            [DefaultValue("25")]
            Port,
            Username,
            Password,
            LoginDomain,
            /// <summary>STARTTLS (Yes/No).</summary>
            EnableTLC,
            /// <summary>SSL from the start (Yes/No).</summary>
            EnableSSL,
            /// <summary>The sender of mail that names none, when Username is no e-mail address.</summary>
            Sender,
            /// <summary>Yes stops all sending.</summary>
            DisableSMTP,
            /// <summary>The most mails sent in one pass.</summary>
            [DefaultValue("100")]
            SendCycle,
            OrganizationMainService,
            PROFILE_FIELD_IDs_SIS,
            UserImportVirtualRecordUniqueFields,
            MqActionsMode,
            MqEmploymentStatusMode,
            GSuiteIntegration,
            MSAZURE_ENABLE,
            /// <summary>The address users reach the program at, such as https://assets.example.org.</summary>
            PublicURL
        }

        /// <summary>
        /// The properties a project can have, stored in tblProperties of its own database.
        /// </summary>
        public enum Property
        {
            /// <summary>Seconds to wait for an IMAP server to answer a connection.</summary>
            ConnectTimeoutImap,
            /// <summary>Seconds to wait for an IMAP server's answer.</summary>
            ReadTimeoutImap
        }

        public const string TBL_PROPERTIES = "tblProperties";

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

        /// <summary>
        /// Stores the setting's value, adding its row when it has none.
        /// </summary>
        public void SetSettingValue(Setting setting, string value)
        {
            VNDataStore ds = _session.DataStore(VNDataStore.DataStoreType.VN_GLOBAL_AND_PROJECTS_SETTINGS_DATASTORE);
            if (ds.ExecuteNonQuery("UPDATE [" + TBL_SETTINGS + "] SET [tValue] = @p1 WHERE [tName] = @p0", -1, setting.ToString(), value) == 0)
            {
                ds.ExecuteNonQuery("INSERT INTO [" + TBL_SETTINGS + "] ([tName], [tValue]) VALUES (@p0, @p1)", -1, setting.ToString(), value);
            }
        }

        /// <summary>
        /// The value of the project's property, null when the project has none.
        /// </summary>
        public object GetPropertyValue(Property property, VNProject project)
        {
            object value = project.DataStore(VNDataStore.DataStoreType.Records).ExecuteScalar("SELECT [tValue] FROM [" + TBL_PROPERTIES + "] WHERE [tName] = @p0", property.ToString());
            return value is DBNull ? null : value;
        }

        /// <summary>
        /// The configuration item of that type and ID, null when there is none.
        /// </summary>
        public DtsRecord GetRecord(ConfigurationItem.ConfigurationItemType configurationItemType, int configurationItemID)
        {
            return _session.Projects.Get((VNProject.ProjTemplate)configurationItemType)?.Records.GetRecord(configurationItemID, true);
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

        public DtsRecord GetRecord(ConfigurationItem.RecordIDs recordID)
        {
            return GetRecord((int)recordID);
        }

        public ScheduledTask GetScheduledTask(ConfigurationItem.RecordIDs recordID)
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
