/*
 * Declares the numbers and column names the program uses for records of the configuration
 * projects, plus a small object that holds one such record. Several enums take their values from
 * VNProject.ProjTemplate or ImportRule.SourceSystemType, so their members equal those values and
 * compare directly once cast. RecordIDs names records by their nID, and DtsFields pairs each field
 * number with its column name. A ConfigurationItem starts with no record; setting ID fetches it
 * through the session's Settings, and ID reads 0 until then.
 */
using CyneZo;

namespace MqCenCore
{
    /// <summary>
    /// A configuration item: a record of the configurations project (template Configurations), such
    /// as an import rule, a scheduled task or a group of settings.
    /// </summary>
    public class ConfigurationItem
    {
        /// <summary>
        /// The kinds of configuration item, each kept in the project of that template.
        /// </summary>
        public enum ConfigurationItemType
        {
            /// <summary>
            /// Taken from the template enum, so casting a ConfigurationItemType to
            /// VNProject.ProjTemplate gives the template of the project that keeps the item.
            /// </summary>
            Oauth2Token = VNProject.ProjTemplate.Oauth2Token,
            ConfigurationSetup = VNProject.ProjTemplate.ConfigurationSetup
        }

        /// <summary>
        /// Configuration items the program itself refers to by their record ID.
        /// </summary>
        public enum RecordIDs
        {
            /// <summary>
            /// Each value is a record's nID; changing a number points the code at a different
            /// record.
            /// </summary>
            CONFIG_ITEM_FIRST = 1,
            OtherServicesConfig_OneRoster = 2,
            LifeCycleActionsExec_Task = 3,
            ExeSWDisc = 4,
            MoneyTransactionsImport = 5,
            CalculateDepreciation = 6,
            StartReconcileInstallations = 7,
            RemoveSample = 8,
            EXT_SCCM = 9,
            EXT_Solarwinds = 10,
            EXT_VecDiscovery = 11,
            /// <summary>The import of assets from Excel files (ConfigurationSetupData.WELL_KNOW_ITEM_ID.IMPORT_ASSETS_FROM_EXCEL).</summary>
            ASSET_IMPORTER = 34
        }

        /// <summary>
        /// The sign-in services of a mail service's OAuth2 authorization (its SourceType): the import
        /// sources of Entra ID and Google.
        /// </summary>
        public static class ConfigSource
        {
            /// <summary>
            /// Constant ints cast from ImportRule's source types, so an int read from SourceType
            /// can be compared with them without a cast.
            /// </summary>
            public const int SSO_AZURE = (int)ImportRule.SourceSystemType.BRAVOVIO_CENSUS_WIN_10;
            /// <summary>
            /// (int)ConfigurationType.GSuiteIntegration and (int)SourceSystemType.GSuite below hold
            /// this same number.
            /// </summary>
            public const int SSO_GSUITE = (int)ImportRule.SourceSystemType.GSuite;
        }

        /// <summary>
        /// Kinds of configuration item (its Type).
        /// </summary>
        public enum ConfigurationType
        {
            /// <summary>
            /// The same number as the GSuite source type, so a GSuite item's Type and SourceType
            /// can hold equal values.
            /// </summary>
            GSuiteIntegration = ImportRule.SourceSystemType.GSuite
        }

        /// <summary>
        /// The sources of configuration items (SourceType), as the import rules' sources.
        /// </summary>
        public enum SourceSystemType
        {
            /// <summary>
            /// Mirrors one member of ImportRule.SourceSystemType with the same value; other sources
            /// have no name in this enum.
            /// </summary>
            GSuite = ImportRule.SourceSystemType.GSuite
        }

        /// <summary>
        /// IDs of the SyncCustomFields field's choices.
        /// </summary>
        public static class SyncCustomFieldsOptions
        {
            /// <summary>
            /// A choice ID to compare with SyncCustomFields values; the field's other choices have
            /// no constant here.
            /// </summary>
            public const int REFRESH_EXISTING_FIELDS_HISTORY = 2;
        }

        /// <summary>
        /// Numbers run from 1 to 76 in order; one list serves every kind of item kept in these
        /// projects, and the names are the columns the records are read and written by.
        /// </summary>
        public static class DtsFields
        {
            /// <summary>
            /// The same column name as Asset's ID field.
            /// </summary>
            public static readonly DeclaredDtsField ID = new DeclaredDtsField(1, "nID");
            public static readonly DeclaredDtsField Name = new DeclaredDtsField(2, "Name");
            public static readonly DeclaredDtsField Description = new DeclaredDtsField(3, "Description");
            public static readonly DeclaredDtsField Type = new DeclaredDtsField(4, "Type");
            public static readonly DeclaredDtsField SourceType = new DeclaredDtsField(5, "SourceType");
            public static readonly DeclaredDtsField EntityType = new DeclaredDtsField(6, "EntityType");
            public static readonly DeclaredDtsField Enabled = new DeclaredDtsField(7, "Enabled");
            public static readonly DeclaredDtsField Interval = new DeclaredDtsField(8, "Interval");
            public static readonly DeclaredDtsField IntervalUnits = new DeclaredDtsField(9, "IntervalUnits");
            public static readonly DeclaredDtsField LastRun = new DeclaredDtsField(10, "LastRun");
            public static readonly DeclaredDtsField Log = new DeclaredDtsField(11, "Log");
            /// <summary>
            /// Log2 and the Total_*2 fields, numbers 12 and 18 to 20, are a second set beside Log
            /// and the Total_* counters.
            /// </summary>
            public static readonly DeclaredDtsField Log2 = new DeclaredDtsField(12, "Log2");
            public static readonly DeclaredDtsField LogLevel = new DeclaredDtsField(13, "LogLevel");
            public static readonly DeclaredDtsField Total_Added = new DeclaredDtsField(14, "Total_Added");
            public static readonly DeclaredDtsField Total_Processed = new DeclaredDtsField(15, "Total_Processed");
            public static readonly DeclaredDtsField Total_Synchronized = new DeclaredDtsField(16, "Total_Synchronized");
            public static readonly DeclaredDtsField Total_Errors = new DeclaredDtsField(17, "Total_Errors");
            public static readonly DeclaredDtsField Total_Added2 = new DeclaredDtsField(18, "Total_Added2");
            public static readonly DeclaredDtsField Total_Processed2 = new DeclaredDtsField(19, "Total_Processed2");
            public static readonly DeclaredDtsField Total_Synchronized2 = new DeclaredDtsField(20, "Total_Synchronized2");
            public static readonly DeclaredDtsField Organization = new DeclaredDtsField(21, "Organization");
            public static readonly DeclaredDtsField TenantID = new DeclaredDtsField(22, "TenantID");
            public static readonly DeclaredDtsField ClientID = new DeclaredDtsField(23, "ClientID");
            public static readonly DeclaredDtsField SecretKey = new DeclaredDtsField(24, "SecretKey");
            public static readonly DeclaredDtsField AccessToken = new DeclaredDtsField(25, "AccessToken");
            public static readonly DeclaredDtsField RefreshToken = new DeclaredDtsField(26, "RefreshToken");
            public static readonly DeclaredDtsField ExpirationDate = new DeclaredDtsField(27, "ExpirationDate");
            public static readonly DeclaredDtsField AuthEndPoint = new DeclaredDtsField(28, "AuthEndPoint");
            public static readonly DeclaredDtsField TokenEnd = new DeclaredDtsField(29, "TokenEnd");
            public static readonly DeclaredDtsField Scope = new DeclaredDtsField(30, "Scope");
            public static readonly DeclaredDtsField MailClientID = new DeclaredDtsField(31, "MailClientID");
            public static readonly DeclaredDtsField MailSecret = new DeclaredDtsField(32, "MailSecret");
            public static readonly DeclaredDtsField Configuration = new DeclaredDtsField(33, "Configuration");
            public static readonly DeclaredDtsField EntitiesToSynchronize = new DeclaredDtsField(34, "EntitiesToSynchronize");
            public static readonly DeclaredDtsField AddNewUserDepts = new DeclaredDtsField(35, "AddNewUserDepts");
            public static readonly DeclaredDtsField AddAssetsFields = new DeclaredDtsField(36, "AddAssetsFields");
            public static readonly DeclaredDtsField AddAssetsUniqueFields = new DeclaredDtsField(37, "AddAssetsUniqueFields");
            public static readonly DeclaredDtsField Advanced = new DeclaredDtsField(38, "Advanced");
            /// <summary>
            /// This class does not load this field into its BlockAfter property; the two are joined
            /// only by whoever reads and saves them.
            /// </summary>
            public static readonly DeclaredDtsField BlockAfter = new DeclaredDtsField(39, "BlockAfter");
            public static readonly DeclaredDtsField Start_Date = new DeclaredDtsField(40, "Start_Date");
            public static readonly DeclaredDtsField End_Date = new DeclaredDtsField(41, "End_Date");
            public static readonly DeclaredDtsField Exclude = new DeclaredDtsField(42, "Exclude");
            public static readonly DeclaredDtsField Filter = new DeclaredDtsField(43, "Filter");
            public static readonly DeclaredDtsField ImportFiles = new DeclaredDtsField(44, "ImportFiles");
            public static readonly DeclaredDtsField ImportLocations = new DeclaredDtsField(45, "ImportLocations");
            public static readonly DeclaredDtsField Information = new DeclaredDtsField(46, "Information");
            public static readonly DeclaredDtsField LastDeprovisionedTS = new DeclaredDtsField(47, "LastDeprovisionedTS");
            public static readonly DeclaredDtsField LastImportedItem = new DeclaredDtsField(48, "LastImportedItem");
            public static readonly DeclaredDtsField LastNewTS = new DeclaredDtsField(49, "LastNewTS");
            public static readonly DeclaredDtsField MaximumItems = new DeclaredDtsField(50, "MaximumItems");
            /// <summary>
            /// Its choices are IDs such as SyncCustomFieldsOptions.REFRESH_EXISTING_FIELDS_HISTORY.
            /// </summary>
            public static readonly DeclaredDtsField SyncCustomFields = new DeclaredDtsField(51, "SyncCustomFields");
            public static readonly DeclaredDtsField TypesToImport_OneRoster = new DeclaredDtsField(52, "TypesToImport_OneRoster");
            public static readonly DeclaredDtsField TypesToImport_PowerSchool = new DeclaredDtsField(53, "TypesToImport_PowerSchool");
            public static readonly DeclaredDtsField UseLocalConnector = new DeclaredDtsField(54, "UseLocalConnector");
            public static readonly DeclaredDtsField VisibleFields = new DeclaredDtsField(55, "VisibleFields");
            public static readonly DeclaredDtsField ServiceURL = new DeclaredDtsField(56, "ServiceURL");
            public static readonly DeclaredDtsField TokenURL = new DeclaredDtsField(57, "TokenURL");
            /// <summary>
            /// UserName (58) and Username (74) are different columns whose names differ only in
            /// case, as are PassWord (59) and Password (75); pick them by their declaration, not by
            /// typing the name.
            /// </summary>
            public static readonly DeclaredDtsField UserName = new DeclaredDtsField(58, "UserName");
            public static readonly DeclaredDtsField PassWord = new DeclaredDtsField(59, "PassWord");
            public static readonly DeclaredDtsField Source_Filter_1 = new DeclaredDtsField(60, "Source_Filter_1");
            public static readonly DeclaredDtsField Source_Filter_2 = new DeclaredDtsField(61, "Source_Filter_2");
            public static readonly DeclaredDtsField ExcludeUserFields = new DeclaredDtsField(62, "ExcludeUserFields");
            public static readonly DeclaredDtsField UniqueFields = new DeclaredDtsField(63, "UniqueFields");
            public static readonly DeclaredDtsField ImportNewItemsAndSync = new DeclaredDtsField(64, "ImportNewItemsAndSync");
            public static readonly DeclaredDtsField ImportAuthType = new DeclaredDtsField(65, "ImportAuthType");
            public static readonly DeclaredDtsField SyncUsers = new DeclaredDtsField(66, "SyncUsers");
            public static readonly DeclaredDtsField UpdateGroupsFromSource = new DeclaredDtsField(67, "UpdateGroupsFromSource");
            public static readonly DeclaredDtsField OnlySyncFields = new DeclaredDtsField(68, "OnlySyncFields");
            public static readonly DeclaredDtsField Domain = new DeclaredDtsField(69, "Domain");
            public static readonly DeclaredDtsField RunNow = new DeclaredDtsField(70, "RunNow");
            // An HTTP proxy (item 493 of the Oauth2Token items, with Domain), and the IsLocked mark of a
            // run (ConfigurationSetup).
            public static readonly DeclaredDtsField Method = new DeclaredDtsField(71, "Method");
            public static readonly DeclaredDtsField HostName = new DeclaredDtsField(72, "HostName");
            public static readonly DeclaredDtsField Port = new DeclaredDtsField(73, "Port");
            /// <summary>
            /// Username, field 74, not UserName, field 58.
            /// </summary>
            public static readonly DeclaredDtsField Username = new DeclaredDtsField(74, "Username");
            /// <summary>
            /// Password, field 75, not PassWord, field 59.
            /// </summary>
            public static readonly DeclaredDtsField Password = new DeclaredDtsField(75, "Password");
            public static readonly DeclaredDtsField IsLocked = new DeclaredDtsField(76, "IsLocked");
        }

        /// <summary>
        /// No record is read here; DtsRecord stays null and ID reads 0 until ID is set.
        /// </summary>
        public ConfigurationItem(MqCensusSessionCore session)
        {
            Session = session;
        }

        /// <summary>
        /// Its Settings supply the record whenever ID is set.
        /// </summary>
        public MqCensusSessionCore Session { get; }

        /// <summary>
        /// The item's record ID; setting it reads the item's record.
        /// </summary>
        public int ID
        {
            // Reads 0 when no record has been fetched.
            get => DtsRecord?.ID ?? 0;
            // Every set fetches the record again and replaces DtsRecord, even for the same ID; for
            // example, ID = 3 reads the record that RecordIDs.LifeCycleActionsExec_Task names.
            set => DtsRecord = Session.Settings.GetRecord(value);
        }

        /// <summary>
        /// Only the ID setter assigns it, so the record and ID always agree.
        /// </summary>
        public DtsRecord DtsRecord { get; private set; }

        /// <summary>
        /// The count after which risky actions are blocked (the BlockAfter field); set in memory, the
        /// caller saves it.
        /// </summary>
        public int BlockAfter { get; set; }
    }
}
