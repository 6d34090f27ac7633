using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyneZo;
using MqUtilsNET;
using CI = MqCenCore.ConfigurationItem.DtsFields;

namespace MqCenCore
{
    /// <summary>
    /// An import rule: a configuration item (a record of the configurations project) that says what
    /// to import from where (EntityType, SourceType and the source's address and keys), how the
    /// source's columns map to fields (tblImp_MappingField), the values every record gets
    /// (tblImp_DefaultValues), the groups it maps (tblImp_MappingGroups), when it runs, and keeps the
    /// totals and the log of its last run.
    /// </summary>
    public class ImportRule
    {
        /// <summary>
        /// What the rule imports (the EntityType field).
        /// </summary>
        public enum ImportEntityType
        {
            Assets = 1, Asset = 1,
            Users = 2, User = 2, UserAccount = 2,
            COMPUTER = 3
        }

        /// <summary>
        /// Where the rule imports from (the SourceType field, also ImportSource). Names that callers
        /// use for the same source share its value.
        /// </summary>
        public enum SourceSystemType
        {
            BRAVOVIO_CENSUS_WIN_10 = 1,
            JAMF_Pro = 2,
            Excel = 3, ExcelUserAccountsLoader = 3, ExcelOrStudentFile = 3,
            OneRoster = 4,
            GSuite = 5, GoogleWorkspaceAPI = 5,
            PowerSchool = 38
        }

        public enum ImportEntityAssetTypes
        {
            Computers = 1,
            Devices = 2
        }

        /// <summary>
        /// Whether the rule adds new records, updates the ones it finds, or both (the
        /// ImportNewItemsAndSync field; 0 is unset and does both).
        /// </summary>
        public enum ImportNewItemsAndSyncEnum
        {
            ADD_AND_SYNC = 1,
            ImportOnly = 2,
            SyncOnly = 3
        }

        /// <summary>
        /// The same values as ImportNewItemsAndSyncEnum, to compare with ImportNewItemsAndSync.
        /// </summary>
        public static class ImportUpdateType
        {
            public const int AddNew = (int)ImportNewItemsAndSyncEnum.ImportOnly;
            public const int SyncExisting = (int)ImportNewItemsAndSyncEnum.SyncOnly;
        }

        public enum ImportNewAndSyncUpdatesBehavior
        {
            NEW_ITEMS_ONLY = ImportNewItemsAndSyncEnum.ImportOnly
        }

        public enum ImportDataType
        {
            STRING = 0
        }

        /// <summary>
        /// Rules the program itself refers to by their record ID.
        /// </summary>
        public static class ImpRuleID
        {
            public const int LOGIN_AZURE_MSA = 40;
        }

        private ScheduledTask _scheduledTask;

        /// <summary>
        /// A rule kept in memory only, with no record.
        /// </summary>
        public ImportRule(MqCensusSessionCore session)
        {
            Session = session;
            MappedFields = new List<MappedField>();
            MappedGroups = new MappedEntityCollection();
            DefaultValues = new ImportDefaultValueFieldCollection();
            ConfigurationItem = new ConfigurationItem(session);
        }

        /// <summary>
        /// The rule of the configuration item's record.
        /// </summary>
        public ImportRule(MqCensusSessionCore session, DtsRecord record) : this(session)
        {
            DtsRecord = record;
            ID = record.ID;
            Name = record.GetFieldValueS(CI.Name);
            TenantID = record.GetFieldValueS(CI.TenantID);
            ClientID = record.GetFieldValueS(CI.ClientID);
            SecretKey = record.GetFieldValueS(CI.SecretKey);
            ServiceURL = record.GetFieldValueS(CI.ServiceURL);
            TokenURL = record.GetFieldValueS(CI.TokenURL);
            UserName = record.GetFieldValueS(CI.UserName);
            PassWord = record.GetFieldValueS(CI.PassWord);
            Filter = record.GetFieldValueS(CI.Filter);
            Source_Filter_1 = record.GetFieldValueS(CI.Source_Filter_1);
            Source_Filter_2 = record.GetFieldValueS(CI.Source_Filter_2);
            Exclude = record.GetFieldValueS(CI.Exclude);
            ExcludeUserFields = record.GetFieldValueS(CI.ExcludeUserFields);
            UniqueFields = record.GetFieldValueS(CI.UniqueFields);
            Domain = record.GetFieldValueS(CI.Domain);
            Configuration = record.GetFieldValueS(CI.Configuration);
            ImportSource = record.GetFieldValueL(CI.SourceType);
            ImportNewItemsAndSync = record.GetFieldValueL(CI.ImportNewItemsAndSync);
            ImportAuthType = record.GetFieldValueL(CI.ImportAuthType);
            Enabled = record.GetFieldValueYN(CI.Enabled) == YesNo.Values.Yes;
            MaxToProcess = record.GetFieldValueL(CI.MaximumItems);
            SyncUsers = record.GetFieldValueYN(CI.SyncUsers) == YesNo.Values.Yes;
            SyncCustomFields = record.GetFieldValueYN(CI.SyncCustomFields);
            UpdateGroupsFromSource = record.GetFieldValueYN(CI.UpdateGroupsFromSource) == YesNo.Values.Yes;
            string onlySync = record.GetFieldValueS(CI.OnlySyncFields);
            OnlySyncFields = onlySync.Trim() == "" ? null : new MultiChoiceValues(onlySync).Values.Select(v => MqCenUtils.IfNullL(v)).ToArray();
            int organization = record.GetFieldValueL(CI.Organization);
            Organization = organization > 0 ? session.Organizations.Get(organization) : null;
            int logLevel = record.GetFieldValueL(CI.LogLevel);
            if (logLevel > 0)
            {
                Logger.CurrentLogLevel = logLevel;
            }
            ConfigurationItem.ID = ID;
            ConfigurationItem.BlockAfter = record.GetFieldValueL(CI.BlockAfter);
            GetMappedFields();
            MappedGroups = MappedEntityCollection.Load(session, ID);
            DefaultValues = ImportDefaultValueFieldCollection.Load(session, ID);
        }

        public int ID { get; }
        public string Name { get; } = "";
        public MqCensusSessionCore Session { get; }
        public DtsRecord DtsRecord { get; }
        public ConfigurationItem ConfigurationItem { get; }
        public BaseLogger Logger { get; } = new BaseLogger();
        public List<MappedField> MappedFields { get; private set; }
        public MappedEntityCollection MappedGroups { get; private set; }
        public ImportDefaultValueFieldCollection DefaultValues { get; private set; }

        /// <summary>
        /// The organization the imported records belong to (the Organization field).
        /// </summary>
        public OrganizationAccount Organization { get; set; }

        public string TenantID { get; } = "";
        public string ClientID { get; } = "";
        public string SecretKey { get; } = "";
        public string ServiceURL { get; } = "";
        public string TokenURL { get; } = "";
        public string UserName { get; } = "";
        public string PassWord { get; } = "";
        public string Filter { get; } = "";
        public string Source_Filter_1 { get; set; } = "";
        public string Source_Filter_2 { get; set; } = "";
        public string Domain { get; } = "";
        public string Configuration { get; } = "";

        /// <summary>
        /// Options and fields the import leaves out ("field;field;Name=value").
        /// </summary>
        public string Exclude { get; } = "";

        /// <summary>
        /// The users' fields the import leaves out (IDs or names separated by ';').
        /// </summary>
        public string ExcludeUserFields { get; } = "";

        /// <summary>
        /// The source's column that identifies a record when it has no external ID.
        /// </summary>
        public string UniqueFields { get; } = "";

        /// <summary>
        /// The source (a SourceSystemType value).
        /// </summary>
        public int ImportSource { get; set; }

        /// <summary>
        /// An ImportNewItemsAndSyncEnum value, 0 when unset.
        /// </summary>
        public int ImportNewItemsAndSync { get; set; }

        /// <summary>
        /// The authentication new users get; 0 leaves it.
        /// </summary>
        public int ImportAuthType { get; }

        public bool Enabled { get; }

        /// <summary>
        /// The most items one run processes; 0 is no limit.
        /// </summary>
        public int MaxToProcess { get; }

        public bool SyncUsers { get; }
        public YesNo.Values SyncCustomFields { get; }
        public bool UpdateGroupsFromSource { get; }

        /// <summary>
        /// When set, only these fields of the users are saved.
        /// </summary>
        public int[] OnlySyncFields { get; }

        /// <summary>
        /// The groups found for each user (by ID) during the run, to sync afterwards.
        /// </summary>
        public Dictionary<int, List<string>> ProcessedItems { get; } = new Dictionary<int, List<string>>();

        public int TotalProcessed { get; set; }
        public int TotalAdded { get; set; }
        public int TotalSynchronized { get; set; }
        public int TotalErrors { get; set; }

        public ScheduledTask ScheduledTask => GetScheduledTask();

        public ScheduledTask GetScheduledTask()
        {
            return _scheduledTask ?? (_scheduledTask = new ScheduledTask(DtsRecord.Project, ID));
        }

        public bool IsTimeToRun()
        {
            return DtsRecord != null && GetScheduledTask().IsTimeToRun();
        }

        /// <summary>
        /// The file formats the importers read.
        /// </summary>
        public static HashSet<string> GetSupportFormats()
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".xlsx", ".xls", ".csv", ".json" };
        }

        /// <summary>
        /// Starts a run: the totals and the groups found start from nothing; with clearLog the log
        /// starts empty too, else the run's entries are added to it.
        /// </summary>
        public void InitializeImport(bool clearLog = true)
        {
            TotalProcessed = TotalAdded = TotalSynchronized = TotalErrors = 0;
            ProcessedItems.Clear();
            if (clearLog)
            {
                Logger.Clear();
                DtsRecord?.UpdateField(CI.Log, "");
            }
        }

        /// <summary>
        /// Ends a run: saves the totals and the time into the fields of the log number (1 or 2), and
        /// the log.
        /// </summary>
        public void FinalizeImport(int logNumber)
        {
            SetLastRunData(logNumber);
            CommitLog(logNumber);
        }

        public void SetLastRunData(int logNumber)
        {
            if (DtsRecord == null)
            {
                return;
            }
            FieldValueCollection values = DtsRecord.FieldValuesToSave();
            values.Add(CI.LastRun, DateTime.Now);
            values.Add(logNumber == 2 ? CI.Total_Added2 : CI.Total_Added, TotalAdded);
            values.Add(logNumber == 2 ? CI.Total_Processed2 : CI.Total_Processed, TotalProcessed);
            values.Add(logNumber == 2 ? CI.Total_Synchronized2 : CI.Total_Synchronized, TotalSynchronized);
            values.Add(CI.Total_Errors, TotalErrors);
            DtsRecord.Update(values);
        }

        /// <summary>
        /// Adds the entries logged since the last commit to the rule's log (Log, or Log2 for log 2).
        /// </summary>
        public void CommitLog(int logNumber, object notification = null)
        {
            string entries = Logger.Text;
            if (DtsRecord != null && entries != "")
            {
                DeclaredDtsField log = logNumber == 2 ? CI.Log2 : CI.Log;
                DtsRecord.UpdateField(log, DtsRecord.GetFieldValueS(log) + entries);
            }
            Logger.Clear();
        }

        /// <summary>
        /// Reads the rule's mappings again (leaving out those added in memory).
        /// </summary>
        public void GetMappedFields()
        {
            MappedFields = MappedField.Load(Session, ID);
        }

        /// <summary>
        /// The files attached to the rule's ImportFiles field with one of the extensions (the
        /// importers' formats when none are given).
        /// </summary>
        public VNAttachmentCollection GetAttachmentImportFiles(List<string> extensions = null)
        {
            VNAttachmentCollection files = new VNAttachmentCollection(DtsRecord.Project);
            files.Load(ID, VNAttachment.CATEGORY_IMPORT_FILES);
            HashSet<string> formats = extensions == null ? GetSupportFormats() : new HashSet<string>(extensions, StringComparer.OrdinalIgnoreCase);
            files.Items.RemoveAll(f => !formats.Contains(Path.GetExtension(f.Name)));
            return files;
        }

        public FieldValueCollection GetDefaultValues(VNProject project)
        {
            return DefaultValues.GetFieldValueCollection(project);
        }

        /// <summary>
        /// Gives the field that default for this run (not saved with the rule).
        /// </summary>
        public void AddDefaultValue(DeclaredDtsField field, string value)
        {
            DefaultValues.List.RemoveAll(v => v.FieldID == field.ID);
            DefaultValues.List.Add(new ImportDefaultValueField(Session, (int)ImportDataType.STRING) { FieldID = field.ID, DefaultValue = value });
        }

        /// <summary>
        /// The assets' fields named in Exclude (by ID or name), which the import doesn't save.
        /// </summary>
        public IEnumerable<Field> GetAssetFieldsToRemove()
        {
            return FieldsNamed(Session.Projects.GetResourcesProject(), Exclude);
        }

        /// <summary>
        /// The users' fields named in ExcludeUserFields (by ID or name), which the import doesn't save.
        /// </summary>
        public IEnumerable<Field> GetUserFieldsToRemove()
        {
            return FieldsNamed(Session.Projects.GetUsersProject(), ExcludeUserFields);
        }

        private static List<Field> FieldsNamed(VNProject project, string list)
        {
            if (project == null)
            {
                return new List<Field>();
            }
            return (list ?? "").Split(';', ',').Select(n => n.Trim()).Where(n => n != "" && !n.Contains("="))
                .Select(n => int.TryParse(n, out int id) ? project.Fields.GetField(id) : project.Fields.GetField(n, false))
                .Where(f => f != null).ToList();
        }

        /// <summary>
        /// Where the run starts in the source's changes: the parameters' time when they give one,
        /// else the rule's last completed run.
        /// </summary>
        public DateTime GetTimestampToImportFrom(VNProject project, ImportProcessParameters parameters)
        {
            return parameters != null && parameters.ImportFromTS != DateTime.MaxValue ? parameters.ImportFromTS : GetLastCompletedImportTS(project);
        }

        /// <summary>
        /// When the rule's last run was completed (its LastRun).
        /// </summary>
        public DateTime GetLastCompletedImportTS(VNProject project)
        {
            return DtsRecord?.GetFieldValueD(CI.LastRun) ?? DateTime.MinValue;
        }

        /// <summary>
        /// The assets of the project this rule imported at or after the time.
        /// </summary>
        public int CountImportedSince_Assets(VNProject project, DateTime since)
        {
            return MqCenUtils.IfNullL(project.DataStore(VNDataStore.DataStoreType.Records).ExecuteScalar("SELECT COUNT(*) FROM " + MqCenUtils.BracketString(project.MainDataTable) +
                " WHERE [" + Asset.DtsFields.IntegrationSource.Name + "] = @p0 AND [" + Asset.DtsFields.Last_Imported_Date.Name + "] >= @p1", ID, since));
        }

        /// <summary>
        /// The latest time this rule imported an asset of the project, MinValue when it imported none.
        /// </summary>
        public DateTime LastTSRecordImported_Assets(VNProject project)
        {
            object last = project.DataStore(VNDataStore.DataStoreType.Records).ExecuteScalar("SELECT MAX([" + Asset.DtsFields.Last_Imported_Date.Name + "]) FROM " +
                MqCenUtils.BracketString(project.MainDataTable) + " WHERE [" + Asset.DtsFields.IntegrationSource.Name + "] = @p0", ID);
            return MqCenUtils.IsNullOrEmpty(last) ? DateTime.MinValue : MqCenUtils.IfNullDate(last);
        }

        public override string ToString()
        {
            return Name + " (" + ID + ")";
        }
    }

    /// <summary>
    /// The import rules of a session: the configuration items of the configurations project with
    /// an EntityType and a SourceType.
    /// </summary>
    public static class ImportRuleCollection
    {
        public static List<ImportRule> Load(ImportRule.ImportEntityType entityType, ImportRule.SourceSystemType sourceType, MqCensusSessionCore session)
        {
            VNProject project = session.Settings.ConfigurationProject;
            if (project == null)
            {
                return new List<ImportRule>();
            }
            int[] ids = project.DataStore(VNDataStore.DataStoreType.Records).Execute_GetIDs("SELECT [" + DtsRecordCollection.FLD_ID + "] FROM " + MqCenUtils.BracketString(project.MainDataTable) +
                " WHERE [" + CI.EntityType.Name + "] = @p0 AND [" + CI.SourceType.Name + "] = @p1 ORDER BY [" + DtsRecordCollection.FLD_ID + "]", (int)entityType, (int)sourceType);
            return ids.Select(id => new ImportRule(session, project.Records.GetRecord(id, false))).ToList();
        }

        public static List<ImportRule> LoadEnabled(ImportRule.ImportEntityType entityType, ImportRule.SourceSystemType sourceType, MqCensusSessionCore session)
        {
            return Load(entityType, sourceType, session).Where(r => r.Enabled).ToList();
        }

        /// <summary>
        /// The rule of the configuration item with that ID, null when there is none.
        /// </summary>
        public static ImportRule Get(int ruleID, MqCensusSessionCore session)
        {
            DtsRecord record = session.Settings.GetRecord(ruleID);
            return record == null ? null : new ImportRule(session, record);
        }

        public static ImportRule GetFirst(ImportRule.ImportEntityType entityType, ImportRule.SourceSystemType sourceType, MqCensusSessionCore session)
        {
            return Load(entityType, sourceType, session).FirstOrDefault();
        }

        public static ImportRule GetFirstEnabled(ImportRule.ImportEntityType entityType, ImportRule.SourceSystemType sourceType, MqCensusSessionCore session)
        {
            return LoadEnabled(entityType, sourceType, session).FirstOrDefault();
        }
    }
}
