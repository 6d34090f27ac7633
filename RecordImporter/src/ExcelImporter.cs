/*
 * Imports user and asset records from spreadsheet and CSV files attached to import rules, applies
 * ticket updates from a single file, and provides setup and maintenance helpers for the import
 * configuration. For each rule that is forced or due, GetFilesToImport gathers the rule's stored
 * attachments, an optional extra path and the files in the rule's external folder. Each file is
 * then loaded, given a location column and mappings, and imported in batches. After that its temp
 * copy is restored, the file is backed up and its attachment entry is removed. A file that
 * CsvSplitter splits is not imported in this process; its parts go to child processes, throttled
 * by CPU load and by how many attachment paths contain "tmp". Rules and ProcessOtherFiles are
 * instance state shared across calls, so reusing one instance carries the loaded rules and a
 * cleared flag forward.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Globalization;

using MqCenCore;
using MqUtilsNET;
using CyneZo;

namespace RecordImporter
{
    /// <summary>
    /// Holds one session plus the mutable Rules and ProcessOtherFiles state. The public entry
    /// points are ImportUsers, ImportAssets, ImportHDTickets and AnythingToImport, along with the
    /// static setup helpers. LaunchMultipleVnconfigs blocks the calling thread with Thread.Sleep
    /// while it waits to start child processes, so an import that splits a file does not return
    /// until every part has been launched.
    /// </summary>
    public class ExcelImporter
    {

        /// <summary>
        /// Log slot passed both to rule.FinalizeImport and to ImportProcessParameters.LogNumber, so
        /// user and asset runs write to the same slot number.
        /// </summary>
        public const int LOG_NUMBER = 1;
        private readonly MqCensusSessionCore _session;
        /// <summary>
        /// Forwarded as VNConfig.Debug to every child process launched after a file is split.
        /// </summary>
        public bool Debug { get; set; }
        /// <summary>
        /// Shared by ImportUsers, ImportAssets and AnythingToImport. The two import methods load
        /// rules only when this is null, so a list already set by an earlier call is reused as it
        /// stands. AnythingToImport always reloads it for the type it is asked about.
        /// </summary>
        public List<ImportRule> Rules { get; set; }

        /// <summary>
        /// Number of parts requested from CsvSplitter.Split for a file; the constructor can replace
        /// the default of 10.
        /// </summary>
        private readonly int NumOfFilesToSplitInto = 10;
        /// <summary>
        /// Rows per batch in ProcessUserBatches and page size of the asset converter; the
        /// constructor can replace the default of 1000. ImportHDTickets uses its own fixed batch
        /// size instead.
        /// </summary>
        private readonly int BatchSize = 1000;
        /// <summary>
        /// Ceiling on child imports counted as running, where running means attachments whose path
        /// contains "tmp". A new part is launched only while fewer than 3 are found.
        /// </summary>
        private readonly int MAX_CONCURRENT_VNCONFIG = 3;
        /// <summary>
        /// Starts true and is set false when LoadAndSplitIfNeeded splits a file or when
        /// ImportAssets is handed a split part. Nothing in this class sets it back to true, so on
        /// this instance every later file loop stops after its first file.
        /// </summary>
        private bool ProcessOtherFiles;
        /// <summary>
        /// Launch threshold compared with VNProcess.GetCPU(): a part waits while the reading is 85
        /// or more.
        /// </summary>
        private const int LIMITCPU = 85;

        /// <summary>
        /// Milliseconds slept between throttle checks and again after each successful launch, which
        /// is 8 seconds each time.
        /// </summary>
        private const int WaitLaunch = 8000;

        /// <summary>
        /// Null batchSize or splitintoNumberoffiles keeps the field defaults. Rules starts null, so
        /// the first import call loads them, and ProcessOtherFiles starts true so every file is
        /// processed until a split occurs.
        /// </summary>
        public ExcelImporter(MqCensusSessionCore session, bool debug = false, int? batchSize = null, int? splitintoNumberoffiles = null)
        {
            _session = session;
            Debug = debug;
            BatchSize = batchSize ?? BatchSize;
            NumOfFilesToSplitInto = splitintoNumberoffiles ?? NumOfFilesToSplitInto;
            Rules = null;
            ProcessOtherFiles = true;
        }

        /// <summary>
        /// Every exception from the run is logged and swallowed. Because the method returns void,
        /// the caller gets no success flag, whereas ImportAssets returns one.
        /// </summary>
        public async void ImportUsers(bool forceImports = false, string filePath = "")
        {
            try
            {
                Setup();
                MqEventLog.LogInformation("ExcelImporter.ImportUsers - Start", MqEventLog.EventLogLevel.StraightToFile);
                bool importDone = false;
                if (Rules == null)
                {
                    // User-account rules are loaded only when no list is set yet, for example on
                    // the first call of a new instance.
                    Rules = ImportRuleCollection.Load(ImportRule.ImportEntityType.UserAccount, ImportRule.SourceSystemType.ExcelUserAccountsLoader, _session);
                }

                // Captured before any rule runs. After a successful rule, assets or users changed
                // since this moment get their organizational context refreshed.
                DateTime start = DateTime.Now;

                if (Rules != null && Rules.Count > 0)
                {
                    MqEventLog.LogInformation("ExcelImporter.ImportUsers. Executing # rules: " + Rules.Count, MqEventLog.EventLogLevel.StraightToFile);
                    foreach (ImportRule rule in Rules)
                    {
                        // Cleaning runs for every rule, including rules whose schedule is not yet
                        // due.
                        CleanAttachmentsTable(rule);
                        // forceImports bypasses the rule's own schedule check.
                        if (forceImports || rule.IsTimeToRun())
                        {
                            MqEventLog.LogInformation("ExcelImporter.ImportUsers. Executing # rule: " + rule.ID, MqEventLog.EventLogLevel.StraightToFile);
                            VNProject usersproject = _session.Projects.Get(VNProject.ProjTemplate.ImportConfigurationV2);
                            // The configuration project is opened before the files are gathered.
                            // The VNDtsAttachments built on its ImportFiles field for rule.ID is
                            // what later removes each imported file's entry.
                            _session.OpenProject(usersproject.ID, true);
                            VNAttachmentCollection files = GetFilesToImport(rule, filePath);
                            VNDtsAttachments attachments = new VNDtsAttachments(usersproject, usersproject.Fields.GetField(ConfigurationItem.DtsFields.ImportFiles), rule.ID);
                            MqEventLog.LogInformation("Starting to process " + files.Items.Count, MqEventLog.EventLogLevel.StraightToFile);
                            // One converter serves every file of this rule, so settings placed on
                            // it here, such as Schools, apply to each file.
                            ExcelUsersDataConverter dataConverter = new ExcelUsersDataConverter();

                            var powerSchoolImporter = new PowerSchoolExcelImporter(_session);
                            // PrepareImport looks at the whole file set first; only when it
                            // succeeds do its locations become the converter's Schools, before any
                            // single file is processed.
                            if (powerSchoolImporter.PrepareImport(files, _session))
                            {
                                dataConverter.Schools = powerSchoolImporter.PowerSchoolLocations;
                            }

                            foreach (VNAttachment file in files.Items)
                            {
                                // Any one successful file is enough to finalize the rule below.
                                if (ProcessUserFile(file, filePath, rule, dataConverter, attachments))
                                {
                                    importDone = true;
                                }
                                // Checked after the current file is handled. A file that triggered
                                // a split returns false from its import, so its attachment entry
                                // stays, and the remaining files are not processed in this call.
                                if (!ProcessOtherFiles)
                                {
                                    MqEventLog.LogInformationDebug("A large file was found, and split, we will not process other files.");
                                    break;
                                }
                            }

                            if (importDone)
                            {
                                // Finalization runs only when at least one file succeeded. The
                                // organizational context refresh then covers everything changed
                                // since start.
                                rule.FinalizeImport(LOG_NUMBER);
                                new AssetMaintenance(_session).SetAssigneeOrganizationalContext_AssetsOrUsersChangedSince(start);
                            }

                            MqEventLog.LogInformation("Finished importing users from all files in the rule.", MqEventLog.EventLogLevel.Important);
                        }
                    }
                }
                else
                {
                    MqEventLog.LogInformation("ExcelImporter.ImportUsers: there are no import rules to execute", MqEventLog.EventLogLevel.Important);
                }
                MqEventLog.LogInformation("ExcelImporter.ImportUsers - End", MqEventLog.EventLogLevel.StraightToFile);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Each file gets its own UserImportRule wrapper, whose definition is initialized before
        /// loading. The method returns true only when that file imported, and in that case its
        /// attachment entry is also removed.
        /// </summary>
        private bool ProcessUserFile(VNAttachment file, string filePath, ImportRule rule, ExcelUsersDataConverter dataConverter, VNDtsAttachments attachments)
        {
            bool ret = false;
            UserImportRule userImpRule = new UserImportRule(_session, rule);
            userImpRule.ImpRuleDefinition.InitializeImport(false);

            // An attachment with CompositeID 0, such as the extra entry GetFilesToImport adds for
            // a supplied path, is read from filePath when one was given. Every other attachment
            // goes through ResolveFilePath.
            string path = !string.IsNullOrEmpty(filePath) && file.CompositeID == 0
                ? filePath
                : ResolveFilePath(file);

            // The entry is removed only after a successful import, so a failed or split file stays
            // listed for a later call.
            if (ImportUsersFromFile(path, userImpRule, dataConverter))
            {
                RemoveAttachment(attachments, file, path);
                ret = true;
            }

            return ret;
        }

        /// <summary>
        /// Entries with a positive CompositeID are removed by that ID. Others, such as the extra
        /// file with CompositeID 0, are removed by the path that was read.
        /// </summary>
        private void RemoveAttachment(VNDtsAttachments attachments, VNAttachment file, string path)
        {
            if (file.CompositeID > 0)
            {
                attachments.Remove(file.CompositeID);
                return;
            }
            attachments.Remove(path);
        }

        private void Setup()
        {
        }

        /// <summary>
        /// Returns true only when the file exists, loads with at least one column and passes
        /// ConfigureUserImport. A missing file, an empty table, a split (null data) or any caught
        /// exception yields false, and exceptions are logged rather than rethrown.
        /// </summary>
        public bool ImportUsersFromFile(string filePath, UserImportRule userImpRule, ExcelUsersDataConverter dataConverter)
        {
            bool ret = false;
            try
            {
                if (!String.IsNullOrEmpty(filePath) && File.Exists(filePath))
                {
                    LogImportStart(filePath, userImpRule.ImpRuleDefinition.Logger);

                    DataTable userData = PrepareUserData(filePath, userImpRule, dataConverter);
                    // The temp path is created before any batch runs and is handed back to
                    // MqFileUtils.TmpFile with true in FinalizeUserImport.
                    string temp = CreateTempFile(filePath);

                    if (userData != null && userData.Columns.Count > 0)
                    {
                        string[] groups;

                        // The ref parameter lets the alternate-format cleanup replace the table. A
                        // false result, which happens only when that format's rule has no
                        // Organization, ends the import before any batch.
                        if (!ConfigureUserImport(ref userData, filePath, userImpRule, dataConverter, out groups))
                        {
                            return false;
                        }

                        ProcessUserBatches(userData, dataConverter, userImpRule, groups);
                        // Set to the full row count after all batches have run, regardless of how
                        // individual rows fared.
                        userImpRule.ImpRuleDefinition.TotalProcessed = userData.Rows.Count;

                        ret = true;

                        FinalizeUserImport(filePath, temp, userImpRule);
                    }
                }
                else
                {
                    MqEventLog.LogError("File:" + filePath + " doesn't exist");
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }

            return ret;
        }

        /// <summary>
        /// Order: the temp file is restored first, then the original is backed up, then completion
        /// is written to the rule's own logger.
        /// </summary>
        private void FinalizeUserImport(string filePath, string temp, UserImportRule userImpRule)
        {
            RestoreTempFile(temp);
            BackupFile(filePath);

            userImpRule.ImpRuleDefinition.Logger.LogInformation(
                $"{DateTime.Now}: Finished importing users from file: {filePath}", MqEventLog.EventLogLevel.Informative);
        }

        /// <summary>
        /// Returns false only for a detected alternate-format file whose rule has no Organization.
        /// Every other file passes with the default group list.
        /// </summary>
        private bool ConfigureUserImport(ref DataTable userData, string filePath, UserImportRule userImpRule, ExcelUsersDataConverter dataConverter, out string[] groups)
        {
            bool result = true;
            // by default, users will be added to the Users group
            groups = new string[] { UserGroup.BuiltinGroups.Users.Name };

            // Detection is based on the file path, and the flag is stored on the shared converter
            // so ConvertAll sees it for every batch of this file.
            dataConverter.IsPowerSchoolImport = PowerSchoolExcelImporter.IsPowerSchoolFile(filePath);
            if (dataConverter.IsPowerSchoolImport)
            {
                PowerSchoolExcelImporter.FixColumnsNames(userData);
                PowerSchoolExcelImporter.BeforeImportFile(filePath, userImpRule);

                // A null result from CleanFile keeps the table with the fixed column names.
                DataTable powerSchoolData = PowerSchoolExcelImporter.CleanFile(userData, userImpRule?.ImpRuleDefinition);
                if (powerSchoolData != null)
                {
                    userData = powerSchoolData;
                }

                if (userImpRule != null)
                {
                    // The rule's ImportSource is switched before the Organization check, so it
                    // stays switched even when the check fails.
                    userImpRule.ImpRuleDefinition.ImportSource = (int)ImportRule.SourceSystemType.PowerSchool;

                    if (userImpRule.ImpRuleDefinition.Organization == null)
                    {
                        MqEventLog.LogError("PowerSchool file detected but Organization is null.");
                        result = false;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Loads the file, which may split it, then adds a location column from the users project
        /// and loads the converter's additional mappings. When a split happened the loader returns
        /// null, and the location and mapping steps are skipped.
        /// </summary>
        private DataTable PrepareUserData(string filePath, UserImportRule userImpRule, ExcelUsersDataConverter dataConverter)
        {
            Profiler prof = new Profiler();
            prof.Start("ImportUsersFromFile");

            // 87 is forwarded unchanged as the task ID of child processes if this file is split.
            DataTable userData = LoadAndSplitIfNeeded(filePath, 87, userImpRule.ImpRuleDefinition);
            if (userData != null)
            {
                VNProject pusers = _session.Projects.GetUsersProject();
                pusers.Open();
                // Given the users project, AddLocationIfNeeded takes the caption of the
                // user-account Location field for the new column.
                userData = AddLocationIfNeeded(userData, pusers);
                dataConverter.LoadAdditionalMappings(userData, pusers, userImpRule.ImpRuleDefinition);

                userImpRule.ImpRuleDefinition.Logger.LogInformation(
                    $"Rows to import: {userData.Rows.Count}", MqEventLog.EventLogLevel.Informative);

                prof.Stop();
                prof.Finish();
            }
            return userData;
        }

        /// <summary>
        /// Writes the path, the long date and the long time on CRLF-separated lines at Informative
        /// level.
        /// </summary>
        private void LogImportStart(string filePath, BaseLogger logger)
        {
            logger.LogInformation("Importing from " + filePath + "\r\n" +
            DateTime.Now.ToLongDateString() + " " +
            DateTime.Now.ToLongTimeString() + "\r\n", MqEventLog.EventLogLevel.Informative);
        }

        private string CreateTempFile(string filePath)
        {
            return MqFileUtils.TmpFile(filePath);
        }

        private void RestoreTempFile(string temp)
        {
            if (!string.IsNullOrWhiteSpace(temp))
                MqFileUtils.TmpFile(temp, true);
        }

        private void BackupFile(string filePath)
        {
            MqFileUtils.Backup(filePath);
        }

        /// <summary>
        /// Looks up the most recent "bak" file for filePath's base name in the same folder. If one
        /// exists and the delta succeeds, lines found only in the current file go to
        /// filePath+"_add" and lines found only in the backup go to filePath+"_rem". Row IDs are
        /// read from the current file, the file is backed up, and the "_add" path is returned; for
        /// example, data.csv returns data.csv_add. Otherwise, or on error, the original path is
        /// returned and idsOfUnchangedRecords may stay null.
        /// </summary>
        public string ReplaceWithDeltaFile(string filePath, out List<string> idsOfUnchangedRecords)
        {
            string ret = filePath;
            idsOfUnchangedRecords = null;
            try
            {
                FileInfo lastBakFile = MqFileUtils.GetMostRecentFile(Path.GetDirectoryName(filePath), Path.GetFileNameWithoutExtension(filePath), "bak", filePath);
                if (lastBakFile != null)
                {
                    if (CreateDeltaFile(filePath, lastBakFile.FullName, filePath + "_add", filePath + "_rem"))
                    {
                        idsOfUnchangedRecords = CSV.GetIDsOfRows(filePath);
                        MqFileUtils.Backup(filePath);

                        ret = filePath + "_add";
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return ret;
        }

        /// <summary>
        /// Compares whole lines as sets with Except, so order and repeated lines are ignored. If
        /// file1 holds a, b, c and file2 holds b, c, d, the first output gets a and the second gets
        /// d. Errors are logged and the method returns false.
        /// </summary>
        private bool CreateDeltaFile(string file1Path, string file2Path, string fileToCreate_InFirstNotInSecond, string fileToCreate_InSecondNotInFirst)
        {
            bool ret = false;
            try
            {
                var file1 = File.ReadLines(file1Path);
                var file2 = File.ReadLines(file2Path);
                var file1_not_in_2 = file1.Except(file2);
                var file2_not_in_1 = file2.Except(file1);

                if (file1_not_in_2 != null)
                {
                    File.WriteAllLines(fileToCreate_InFirstNotInSecond, file1_not_in_2);
                    if (file2_not_in_1 != null)
                    {
                        File.WriteAllLines(fileToCreate_InSecondNotInFirst, file2_not_in_1);
                    }
                    ret = true;
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return ret;
        }

        /// <summary>
        /// Returns whether any file of any rule imported. If an exception is caught partway, the
        /// flag is returned as it stood at that point.
        /// </summary>
        public async Task<bool> ImportAssets(bool forceImports = false, string filePath = "")
        {
            bool importDone = false;
            try
            {
                MqEventLog.LogInformation("ExcelImporter.ImportAssets - Start", MqEventLog.EventLogLevel.StraightToFile);

                if (Rules == null)
                {
                    Rules = ImportRuleCollection.Load(ImportRule.ImportEntityType.Asset, ImportRule.SourceSystemType.ExcelUserAccountsLoader, _session);
                }

                if (Rules != null && Rules.Count > 0)
                {
                    MqEventLog.LogInformation("Starting to execute " + Rules.Count + " import rules.", MqEventLog.EventLogLevel.StraightToFile);
                    foreach (ImportRule rule in Rules)
                    {
                        CleanAttachmentsTable(rule);

                        if (forceImports || rule.IsTimeToRun())
                        {
                            MqEventLog.LogInformation("ExcelImporter.ImportAssets. Executing rule with ID: " + rule.ID, MqEventLog.EventLogLevel.StraightToFile);

                            // get the excels we need to import
                            VNAttachmentCollection files = null;
                            // A supplied filePath replaces the rule's files entirely: a single
                            // attachment on the resources project is built for it, so every due
                            // rule in this call imports that same file.
                            if (!String.IsNullOrWhiteSpace(filePath))
                            {
                                files = new VNAttachmentCollection(_session.Projects.GetResourcesProject());
                                VNAttachment attachment = new VNAttachment(_session.Projects.GetResourcesProject()) { FilePath = filePath };
                                files.Add(attachment);
                            }
                            else
                            {
                                files = GetFilesToImport(rule, filePath);
                            }


                            // For a path recognized as a split part, rule.InitializeImport is
                            // skipped and ProcessOtherFiles is cleared, so the loop below ends
                            // after this one file. Every other run initializes the rule once
                            // before its files.
                            if (!CsvSplitter.IsSplitFile(filePath))
                            {
                                rule.InitializeImport(false);
                            }
                            else
                            {
                                ProcessOtherFiles = false;
                            }

                            MqEventLog.LogInformation("Starting to import from " + files.Items.Count + " files.", MqEventLog.EventLogLevel.StraightToFile);
                            foreach (VNAttachment file in files.Items)
                            {
                                if (ImportAssetsFromFile(rule, file))
                                {
                                    importDone = true;
                                }

                                if (!ProcessOtherFiles)
                                {
                                    break;
                                }
                            }

                            // The rule is finalized only when at least one of its files imported.
                            if (importDone)
                            {
                                rule.FinalizeImport(LOG_NUMBER);
                            }
                        }
                    }
                }
                else
                {
                    MqEventLog.LogInformation("ExcelImporter.ImportAssets: there are no import rules to execute", MqEventLog.EventLogLevel.Important);
                }

                MqEventLog.LogInformation("ExcelImporter.ImportAssets - End", MqEventLog.EventLogLevel.StraightToFile);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return importDone;
        }

        /// <summary>
        /// The collection is built in this order: stored attachments limited by the rule's last
        /// run, the rule's own attachment import files, an optional extra path, and then files in
        /// the external folder. If any step throws, the error is logged and whatever was gathered
        /// so far is returned.
        /// </summary>
        public VNAttachmentCollection GetFilesToImport(ImportRule rule, string additionalFilePathToImport)
        {
            // get the attachment collection from the configuration item data
            VNProject configProj = _session.Projects.Get(VNProject.ProjTemplate.ImportConfigurationV2);
            VNAttachmentCollection collection = new VNAttachmentCollection(configProj);

            try
            {
                //To avoid news files being processed while still in the process of being filled and copied
                collection.Load(rule.ID, VNAttachment.CATEGORY_IMPORT_FILES, rule.ScheduledTask.LastRun);
                VNAttachmentCollection attachments = rule.GetAttachmentImportFiles();
                if (attachments != null)
                {
                    collection.Append(attachments);
                }

                //To add the same file we have send for post processing again
                if (!string.IsNullOrEmpty(additionalFilePathToImport) && File.Exists(additionalFilePathToImport))
                {
                    // CompositeID 0 makes ProcessUserFile read additionalFilePathToImport directly
                    // and makes RemoveAttachment remove the entry by path.
                    VNAttachment newAttachment = new VNAttachment(configProj)
                    {
                        Name = "extra File",
                        ID = 1,
                        CompositeID = 0,
                        FilePath = additionalFilePathToImport
                    };
                    collection.Add(newAttachment);
                    MqEventLog.LogInformation("Added file to import:" + additionalFilePathToImport);

                }

                // External folder files come last; the lookup returns null when it throws, and
                // that case is skipped here.
                VNAttachmentCollection externalFiles = GetExternalImportFolderFiles(rule);
                if (externalFiles != null)
                {
                    collection.Append(externalFiles);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return collection;
        }

        /// <summary>
        /// The folder is the installation's external imports folder with the rule ID appended, e.g.
        /// a subfolder named 12 for rule 12. Only .xlsx, .xls, .csv and .json files are taken, and
        /// null is returned if the lookup throws.
        /// </summary>
        private VNAttachmentCollection GetExternalImportFolderFiles(ImportRule rule)
        {
            VNAttachmentCollection col = null;
            try
            {
                string externalFilesPath = Path.Combine(BRAVOVIOInstallationPaths.ExternalImportsFolder(), rule.ID.ToString());

                string[] extensions = new string[] { ".xlsx", ".xls", ".csv", ".json" };

                col = rule.DtsRecord.GetAttachmentsInFolder(externalFilesPath, extensions);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }

            return col;
        }

        /// <summary>
        /// Files are filtered by the extension from Path.GetExtension, which includes the leading
        /// dot (e.g. ".csv"), against the supported set. Each remaining file produces one line with
        /// its name and the validator's errors. If no file qualifies, the fixed "Nothing to check."
        /// text is returned instead of an empty string.
        /// </summary>
        public string ValidateFiles(string[] files, int configurationId)
        {
            HashSet<string> validExtensions = ImportRule.GetSupportFormats();
            StringBuilder builder = new StringBuilder();

            //Ignore file types we don't support
            foreach (string f in files.Where((f) => { return validExtensions.Contains(Path.GetExtension(f)); }).ToArray())
            {
                ExcelImportValidator validator = new ExcelImportValidator(_session, f, configurationId);
                builder.AppendLine($"File: {Path.GetFileName(f)} Result: {validator.GetErrors()}");
            }

            if (builder.Length > 0)
                return builder.ToString();
            return "Nothing to check.";
        }

        /// <summary>
        /// Deletes every mapping row of the assets-from-Excel configuration item whose external
        /// column name is not Name, Asset Type or Allocated to Person, then logs the statement
        /// text.
        /// </summary>
        public void RemoveOldStuff_forAssets()
        {
            List<string> recognizedColumns = new List<string>() { "Name", "Asset Type", "Allocated to Person" };
            SQLStatementBuilder statementBuilder = new SQLStatementBuilder();
            statementBuilder.Start_Delete("tblImp_MappingField");
            statementBuilder.AddNotINCondition("tExternalFieldName", recognizedColumns);
            statementBuilder.AddEqualCondition("nID", ConfigurationSetupData.WELL_KNOW_ITEM_ID.IMPORT_ASSETS_FROM_EXCEL);

            VNProject configProj = _session.Projects.Get(VNProject.ProjTemplate.ImportConfigurationV2);
            configProj.DataStore(VNDataStore.DataStoreType.SQL).ExecuteNonQuery(statementBuilder);

            MqEventLog.LogInformation("Sql to remove fields" + statementBuilder, MqEventLog.EventLogLevel.StraightToFile);
        }

        /// <summary>
        /// Scans the imports folder and all of its subfolders for .csv files and converts each one
        /// into an XML file beside it.
        /// </summary>
        public void ConvertAllImportCSVs()
        {
            var Files = Directory.GetFiles(BRAVOVIOInstallationPaths.ImportsFolder(), "*.csv", SearchOption.AllDirectories);
            Converter converter = new Converter();

            foreach (var file in Files)
            {
                //Skip converting the files that are already downloaded as XML in the subfolder Backup
                if (Path.GetFileName(Path.GetDirectoryName(file)) == "Backup")
                {
                    continue;
                }

                MqEventLog.LogInformation("Call convert to csv for " + file);
                // The output keeps the folder and base name, so a subfolder file users.csv becomes
                // users.xml next to it.
                ExtDataConversionParams parms = new ExtDataConversionParams();
                parms.OutputFolderPath = Path.GetDirectoryName(file);
                parms.OutputFileName = Path.GetFileNameWithoutExtension(file) + ".xml";
                converter.ConvertCSVToXML(file, parms);
            }
        }

        /// <summary>
        /// Reads the import-file attachment rows and removes, through an attachment set scoped to
        /// rule.ID, every entry whose file is no longer on disk. Errors are logged and not
        /// rethrown, so an import run continues after a failed cleanup.
        /// </summary>
        public void CleanAttachmentsTable(ImportRule rule)
        {
            try
            {
                List<VNAttachment> processedfiles = GetElementsFromAttachmentTable();

                VNProject projectconfig = this._session.Projects.Get(VNProject.ProjTemplate.ImportConfigurationV2);
                Field field = projectconfig.Fields.GetField(ConfigurationItem.DtsFields.ID);
                VNDtsAttachments attachments = new VNDtsAttachments(projectconfig, field, rule.ID);
                MqEventLog.LogInformationDebug("Found:" + processedfiles.Count);
                foreach (VNAttachment attach in processedfiles)
                {
                    // Entries absent from both configuration import folders are removed. Exist
                    // also returns false when its own check throws, so such entries are removed as
                    // well.
                    if (!Exist(attach))
                    {
                        MqEventLog.LogInformationDebug("Going to delete from Table:" + attach.Name);
                        attachments.Remove(attach.Name);
                    }
                    else
                    {
                        MqEventLog.LogInformationDebug(attach.Name + " Hasn't been processed");
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Selects every tblAttachments row with a non-null tAttachments in the import-files
        /// category; the query has no rule filter. On error it returns whatever was collected
        /// before the failure, possibly an empty list.
        /// </summary>
        private List<VNAttachment> GetElementsFromAttachmentTable()
        {
            List<VNAttachment> attachments = new List<VNAttachment>();
            try
            {
                VNProject projectconfig = this._session.Projects.Get(VNProject.ProjTemplate.ImportConfigurationV2);
                SQLStatementBuilder statement = new SQLStatementBuilder();
                statement.SelectAll("tblAttachments");
                statement.AddCondition_IsNotNull("tAttachments");
                statement.AddEqualCondition("nCategory", VNAttachment.CATEGORY_IMPORT_FILES);
                VNDataRowCollection records = projectconfig.DataStore(VNDataStore.DataStoreType.SQL).ExecuteQuery_GetRows(statement.GetSQL());
                if (records != null)
                {
                    foreach (VNDataRow row in records)
                    {
                        VNAttachment attachment = new VNAttachment(row.DataRow);
                        attachments.Add(attachment);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return attachments;
        }

        /// <summary>
        /// Checks for the file under the configuration imports folder in two subfolders, one named
        /// after the users-from-Excel item ID and one after the assets-from-Excel item ID. It
        /// returns true if either path exists.
        /// </summary>
        private bool Exist(VNAttachment attachment)
        {
            bool fileexist = false;
            try
            {
                string folderpath = BRAVOVIOInstallationPaths.ConfigurationImportsFolder();
                string filename = attachment.Name;
                string pathcurrent = Path.Combine(folderpath, ConfigurationSetupData.WELL_KNOW_ITEM_ID.IMPORT_USERS_FROM_EXCEL.ToString(), filename);
                string pastconfigpath = Path.Combine(folderpath, ConfigurationSetupData.WELL_KNOW_ITEM_ID.IMPORT_ASSETS_FROM_EXCEL.ToString(), filename);
                MqEventLog.LogInformationDebug("File :" + attachment.Name + "  Path for: " + pathcurrent);
                MqEventLog.LogInformationDebug("File :" + attachment.Name + " Path for : " + pastconfigpath);
                fileexist = (File.Exists(pathcurrent) || File.Exists(pastconfigpath));
                MqEventLog.LogInformationDebug("File status for :" + attachment.Name + " exists: " + fileexist.ToString());
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return fileexist;
        }

        /// <summary>
        /// Returns true once the file has loaded and been backed up, even when it had zero rows,
        /// which is logged as an error. A missing file, null data or a caught exception returns
        /// false.
        /// </summary>
        public bool ImportHDTickets(string filePath)
        {
            bool ret = false;
            try
            {
                if (!String.IsNullOrEmpty(filePath) && File.Exists(filePath))
                {
                    DataTable srcData = FileLoader.GetSrcData(filePath, true);
                    if (srcData != null)
                    {
                        VNProject projTickets = _session.Projects.Get(VNProject.ProjTemplate.HelpDeskTickets);
                        int batchSize = 1000;

                        if (srcData.Rows.Count > 0)
                        {
                            // Batches of 1000 rows: 2300 rows give batches starting at 0, 1000 and
                            // 2000, the last holding 300 rows. Each copied batch table is disposed
                            // after import.
                            for (int i = 0; i < srcData.Rows.Count; i += batchSize)
                            {
                                var batch = srcData.AsEnumerable().Skip(i).Take(batchSize);
                                if (batch.Any())
                                {
                                    DataTable batchData = batch.CopyToDataTable();
                                    DateTime startBatch = DateTime.Now;
                                    MqEventLog.LogInformationDebug($"{startBatch}: Importing records from {i} to {i + batchSize}");
                                    ImportHDTickets_Batch(batchData, true, "Issue ID", projTickets);
                                    MqEventLog.LogInformationDebug($"{startBatch}: Imported records from {i} to {i + batchSize}");
                                    batchData.Dispose();
                                }
                            }
                        }
                        else
                        {
                            MqEventLog.LogError("The file has no records to import in the first sheet");
                        }
                        MqFileUtils.Backup(filePath);

                        ret = true;
                    }
                    else
                    {
                        MqEventLog.LogError("No data was retrieved from the file: " + filePath);
                    }
                }
                else
                {
                    MqEventLog.LogError("File:" + filePath + " doesn't exist");
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }

            return ret;
        }

        /// <summary>
        /// Each row's "Issue ID" column is read as the target record ID; rows with no matching
        /// record are skipped. The DateofIncident, DateofRepair and ModifiedDate columns are
        /// written to the submitted date, closed date and activity log fields. An exception stops
        /// the rest of the batch and is logged.
        /// </summary>
        private void ImportHDTickets_Batch(DataTable importRecords, bool onlyUpdate, string idExtField, VNProject tgtProject)
        {
            try
            {
                VNDataTable importData = new VNDataTable(importRecords);

                foreach (DataRow r in importRecords.Rows)
                {
                    VNDataRow dr = new VNDataRow(r);
                    int reportItemId = dr.GetL(idExtField);

                    DtsRecord tgtRec = tgtProject.Records.GetRecord(reportItemId, true);

                    if (tgtRec != null)
                    {
                        FieldValueCollection fv = tgtProject.FieldValuesToSave();

                        fv.Add(dr, "DateofIncident", HDTicket.DtsFields.Submitted_Date.ID);
                        fv.Add(dr, "DateofRepair", HDTicket.DtsFields.ClosedDate.ID);
                        fv.Add(dr, "ModifiedDate", HDTicket.DtsFields.ActivityLog.ID);
                        tgtRec.Update( fv);
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        private bool ImportAssetsFromFile(ImportRule rule, VNAttachment file)
        {
            bool retVal = false;

            try
            {
                // The start is logged with the stored FilePath, before ResolveFilePath may replace
                // it with the attachment's storage path.
                LogImportStart(file.FilePath, rule.Logger);

                string filePath = ResolveFilePath(file);

                VNProject projectAssets = this._session.Projects.Get(VNProject.ProjTemplate.Assets);
                // The assets project is opened before preparation because its fields supply the
                // location column caption and the converter mappings.
                this._session.OpenProject(projectAssets.ID, true);

                DataTable assetData = PrepareAssetData(filePath, projectAssets, rule);
                if (assetData != null)
                {
                    string temp = CreateTempFile(filePath);

                    ExcelAssetsDataConverter converter = CreateAssetConverter(assetData, projectAssets, rule);

                    // The rows are materialized into a list so ProcessAssetBatches can slice them
                    // with GetRange.
                    var rows = assetData.AsEnumerable().ToList();
                    int count = rows.Count;

                    var importProcess = CreateAssetImportProcess(projectAssets, rule, filePath, count);

                    ProcessAssetBatches(rows, converter, importProcess);

                    // Set before finalization, so if FinalizeAssetImport throws, the catch logs
                    // the error and the method still returns true.
                    retVal = true;

                    FinalizeAssetImport(filePath, temp, rule, file, importProcess);
                }
                else
                {
                    MqEventLog.LogWarning("No data to import from file " + filePath);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }

            return retVal;
        }

        /// <summary>
        /// 108 is forwarded unchanged as the task ID of child processes if the file is split. A
        /// split yields null and no location column; otherwise the assets Location field caption
        /// names the added column.
        /// </summary>
        private DataTable PrepareAssetData(string filePath, VNProject projectAssets, ImportRule rule)
        {
            Profiler prof = new Profiler();
            prof.Start("GetSrcData");

            DataTable assetData = LoadAndSplitIfNeeded(filePath, 108, rule);

            prof.Stop();
            prof.Finish();

            DataTable result = null;
            if (assetData != null)
            {
                result = AddLocationIfNeeded(assetData, projectAssets);
            }

            return result;
        }

        /// <summary>
        /// Mappings are loaded from the full table before batching, and the page size comes from
        /// BatchSize.
        /// </summary>
        private ExcelAssetsDataConverter CreateAssetConverter(DataTable assetData, VNProject projectAssets, ImportRule rule)
        {
            ExcelAssetsDataConverter converter = new ExcelAssetsDataConverter(_session, rule);
            converter.LoadAdditionalMappings(assetData, projectAssets, rule);
            converter.PageSize = BatchSize;

            return converter;
        }

        /// <summary>
        /// Counters are reset on start only for part 1 of a split file; part 2 and later parts, and
        /// unsplit files, keep them. The header is logged and committed before the process is
        /// built, so it is recorded even if a batch fails.
        /// </summary>
        private ImportProcess<DataRow, AssetBase, List<DataRow>> CreateAssetImportProcess(VNProject projectAssets, ImportRule rule, string filePath, int count)
        {
            string firstLogHeader = BuildImportHeader("assets", filePath, count);

            bool resetCounters = false;

            if (CsvSplitter.IsSplitFile(filePath) && CsvSplitter.TryGetPartNumber(filePath, out int fileNumber))
            {
                if (fileNumber == 1)
                {
                    resetCounters = true;
                }
            }

            ImportProcessParameters parameters = new ImportProcessParameters()
            {
                FirstLogHeader = firstLogHeader,
                ResetCountersOnStart = resetCounters,
                EstimatedTotalToProcess = count,
                LogNumber = LOG_NUMBER
            };

            rule.Logger.LogInformation(firstLogHeader, MqEventLog.EventLogLevel.Informative);
            rule.CommitLog(parameters.LogNumber);

            return new ImportProcess<DataRow, AssetBase, List<DataRow>>(projectAssets, rule, parameters);
        }

        /// <summary>
        /// The split check uses the stored file.FilePath, and progress is added to the stored total
        /// only for split parts. Removal uses CompositeID when positive; otherwise it uses just the
        /// file name of the resolved path, unlike the user path, which removes by the full path.
        /// </summary>
        private void FinalizeAssetImport(string filePath, string temp, ImportRule rule,
            VNAttachment file, ImportProcess<DataRow, AssetBase, List<DataRow>> importProcess)
        {
            RestoreTempFile(temp);
            BackupFile(filePath);

            MqEventLog.LogInformation("Finished importing from file :" + filePath, MqEventLog.EventLogLevel.Informative, nameof(FinalizeAssetImport));

            VNProject projectConfig = _session.Projects.Get(VNProject.ProjTemplate.ImportConfigurationV2);

            if (CsvSplitter.IsSplitFile(file.FilePath))
            {
                KeeptheProgressifPart(importProcess, projectConfig);
            }

            VNDtsAttachments attachments = new VNDtsAttachments(projectConfig,
                projectConfig.Fields.GetField(ConfigurationItem.DtsFields.ImportFiles), rule.ID);

            if (file.CompositeID > 0)
            {
                attachments.Remove(file.CompositeID);
                return;
            }

            MqEventLog.LogInformation("now deleting from VnAttachments", MqEventLog.EventLogLevel.StraightToFile, nameof(FinalizeAssetImport));
            attachments.Remove(Path.GetFileName(filePath));
        }

        private DateTime ExtractDateFromFileName(string filePath)
        {
            DateTime fileNameDate = DateTime.MinValue;

            if (!string.IsNullOrWhiteSpace(filePath))
            {
                Match match = Regex.Match(Path.GetFileNameWithoutExtension(filePath), @"(\d{8}_\d{6})");
                if (match.Success)
                {
                    fileNameDate = DateTime.ParseExact(match.Groups[1].Value, "yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
                }
            }

            return fileNameDate;
        }

        /// <summary>
        /// Adds this part's processed count to the Total_Processed field of the asset importer
        /// record: a stored 400 plus 250 from this part gives 650, with the old and new values in
        /// the change note. Errors are logged and not rethrown.
        /// </summary>
        private void KeeptheProgressifPart(ImportProcess<DataRow, AssetBase, List<DataRow>> importProcess, VNProject projectConfig)
        {
            try
            {
                int current = importProcess.Progress.TotalProcessed;
                DtsRecord rec = projectConfig.Records.GetRecordByRecordID(ConfigurationItem.RecordIDs.ASSET_IMPORTER);
                int totalProcesed = rec.GetFieldValueL(ConfigurationItem.DtsFields.Total_Processed);
                int newTotal = totalProcesed + current;
                rec.UpdateField(ConfigurationItem.DtsFields.Total_Processed, newTotal, $"MultiFileImport old:{totalProcesed}, new:{newTotal}");
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Uses the attachment's FilePath when a file exists there. Otherwise it asks the
        /// attachment for its path under the ImportFiles field.
        /// </summary>
        private string ResolveFilePath(VNAttachment file)
        {
            string filePath = file.FilePath;
            if (!File.Exists(filePath))
            {
                filePath = file.Path(ConfigurationItem.DtsFields.ImportFiles.GID);
            }
            return filePath;
        }

        /// <summary>
        /// The whole file is loaded before CsvSplitter.Split decides whether to split it. A
        /// non-empty part list means the data is discarded, every part is handed to a child process
        /// before this call returns, and ProcessOtherFiles is cleared. Callers therefore receive
        /// null and import nothing from this file in the current process.
        /// </summary>
        private DataTable LoadAndSplitIfNeeded(string filePath, int task, ImportRule rule)
        {
            DataTable assetData = FileLoader.GetSrcData(filePath, true);

            List<string> convertedFiles = CsvSplitter.Split(assetData, filePath, NumOfFilesToSplitInto);
            if (convertedFiles != null && convertedFiles.Any())
            {
                assetData = null;
                string exePath = VNProcess.GetCurrentVNConfigProcessPath();
                LaunchMultipleVnconfigs(task, convertedFiles, exePath, Debug, rule);
                ProcessOtherFiles = false;
            }
            else
            {
                MqEventLog.LogInformationDebug("Processing stopped due to file split.");
            }
            return assetData;
        }

        /// <summary>
        /// For each part, the throttle re-reads the rule's files on every check. It launches when
        /// the CPU reading is below 85 and fewer than 3 tmp paths are found; for example, 2 running
        /// at 60 launches, while 3 running sleeps 8 seconds and checks again. After each launch it
        /// sleeps another 8 seconds. A failed launch is logged, and the next part still proceeds.
        /// </summary>
        public void LaunchMultipleVnconfigs(int taskID, List<string> filesArguments, string exePath, bool debug, ImportRule rule)
        {
            VNConfig config = new VNConfig(exePath) { TaskID = taskID, Debug = debug };

            foreach (string fileArg in filesArguments)
            {
                //check if we should wait for less running processes
                while (true)
                    {
                        VNAttachmentCollection attachements = GetFilesToImport(rule, string.Empty);
                        // Counts attachments whose FilePath contains "tmp" in any letter case;
                        // these are treated as imports already running.
                        int RunningProcesses =
                        attachements.Items.Count(item => !string.IsNullOrEmpty(item.FilePath) &&
                        item.FilePath.IndexOf("tmp", StringComparison.OrdinalIgnoreCase) >= 0);

                        MqEventLog.LogWarning($"Thread={Thread.CurrentThread.ManagedThreadId}, " +
                        $"Running={RunningProcesses}," +
                        $"Files returned: {attachements.Items.Count}");

                        if (VNProcess.GetCPU() < LIMITCPU && RunningProcesses < MAX_CONCURRENT_VNCONFIG)
                    {
                        break;
                    }
                    else
                    {
                        MqEventLog.LogInformationDebug($"Waiting to launch VNConfig. CPU: {VNProcess.GetCPU()}, Running: {RunningProcesses}");
                        Thread.Sleep(WaitLaunch);
                    }
                }


                if (config.RunWithFileArgument(fileArg))
                {
                    MqEventLog.LogInformationDebug($"{fileArg} sent to run");
                    Thread.Sleep(WaitLaunch);
                }
                else
                {
                    MqEventLog.LogError($"Couldn't launch the vnconfig {fileArg}");
                }
            }
        }

        /// <summary>
        /// Builds the header text; for example, 2500 assets from C:\in\a.csv gives "Importing 2500
        /// assets from C:\in\a.csv" followed by CRLF, then the long date and time and another CRLF.
        /// </summary>
        private string BuildImportHeader(string entity, string filePath, int count)
        {
            return string.Format("Importing {0} {1} from {2}\r\n", count, entity, filePath) +
                   DateTime.Now.ToLongDateString() + " " +
                   DateTime.Now.ToLongTimeString() + "\r\n";
        }

        /// <summary>
        /// With 2500 rows and a BatchSize of 1000, batches start at 0, 1000 and 2000, the last
        /// holding 500 rows. Each batch is copied to its own table, converted in place by
        /// ConvertAll, imported into the given groups, and then disposed.
        /// </summary>
        private void ProcessUserBatches(DataTable userData, ExcelUsersDataConverter dataConverter, UserImportRule rule, string[] groups)
        {
            int batchSize = BatchSize;
            int rowCount = userData.Rows.Count;

            for (int i = 0; i < rowCount; i += batchSize)
            {
                var batch = userData.AsEnumerable().Skip(i).Take(batchSize);
                if (batch.Any())
                {
                    DataTable batchData = batch.CopyToDataTable();
                    dataConverter.ConvertAll(batchData, _session, rule.ImpRuleDefinition);

                    // import users as user accounts
                    List<UserAccountBase> importedUsers = new List<UserAccountBase>();
                    rule.Import<UserAccountBase>(batchData, groups, importedUsers);

                    batchData.Dispose();
                }
            }
        }

        /// <summary>
        /// With 2500 rows and a PageSize of 1000, the sizes are 1000, 1000 and 500, because
        /// Math.Min caps the last range at count minus i. The header changes per batch, e.g.
        /// "Importing from row 2000 to 2500".
        /// </summary>
        private void ProcessAssetBatches(List<DataRow> rows, ExcelAssetsDataConverter converter,
           ImportProcess<DataRow, AssetBase, List<DataRow>> importProcess)
        {
            for (int i = 0, count = rows.Count; i < count; i += converter.PageSize)
            {
                int size = Math.Min(converter.PageSize, count - i);
                List<DataRow> batch = rows.GetRange(i, size);

                importProcess.Parameters.FirstLogHeader = $"Importing from row {i} to {i + size}";
                importProcess.Import(batch, ref batch, converter);
            }
        }

        /// <summary>
        /// The column caption comes from the asset Location field, or from the user-account
        /// Location field when the project uses the user accounts template. Location levels come
        /// from the project's session, and the table returned by CreateLocationColumnInDataTable
        /// replaces the input.
        /// </summary>
        private DataTable AddLocationIfNeeded(DataTable assetData, VNProject project)
        {
            Field locationField = project?.Fields.GetField(Asset.DtsFields.Location);

            if (project.TemplateID == VNProject.ProjTemplate.UserAccounts)
                locationField = project.Fields.GetField(UserAccount.DtsFields.Location);

            return VNLocationCollection.CreateLocationColumnInDataTable(assetData,
                locationField?.Caption, VNLocationCollection.GetLocationsLevels(project.Session));
        }

        /// <summary>
        /// A non-blank filepath returns true without loading rules. Otherwise Rules is reloaded for
        /// the given type and the first rule that has any files decides the result. A missing
        /// Organization or a file still in process returns false, and otherwise the result is true;
        /// rules without files are skipped, and if none has files the result stays false. Errors
        /// are logged and give false.
        /// </summary>
        public bool AnythingToImport(ImportRule.ImportEntityType type, string filepath = "")
        {
            bool ret = false;
            try
            {
                if (_session != null)
                {
                    if (!string.IsNullOrWhiteSpace(filepath))
                    {
                        ret = true;
                    }
                    else
                    {
                        Rules = ImportRuleCollection.Load(type, ImportRule.SourceSystemType.ExcelUserAccountsLoader, _session);
                        foreach (ImportRule rule in Rules)
                        {
                            var collection = GetFilesToImport(rule, filepath);
                            if (collection != null)
                            {
                                if (collection.Items?.Count > 0)
                                {
                                    if (MissingParameters(rule))
                                    {
                                        ret = false;
                                        break;
                                    }
                                    if (AnotherImportRunning(rule, collection.Items))
                                    {
                                        ret = false;
                                        break;
                                    }
                                    ret = true;
                                    break;
                                }
                            }
                        }
                        MqEventLog.LogInformationDebug($"Fast Excel Loader Loaded {Rules.Count} rules, Result:{ret}");
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return ret;
        }

        ///Check if another process is running and submit a ticket if that is the case.
        private bool AnotherImportRunning(ImportRule rule, List<VNAttachment> items)
        {
            bool ret = false;
            // The first item whose path contains "tmp", matched case-sensitively, marks another
            // import as running. A ticket naming the rule ID and that path is then submitted using
            // the session's public URL.
            var inprocess = items.Find(x => x.FilePath.Contains("tmp"));
            if (inprocess != null)
            {
                VZClientVNS client = new VZClientVNS();
                client.SubmitTicket(this._session.PublicURL(),
                         "TMP Files found",
                         "Found a File to process but also Files being processed." +
                         $"RuleID:{rule.ID}," +
                         $"item:{inprocess.FilePath}. " +
                         $"{"<Local Computer Info>"}",
                         VZClientVNS.Category.Misc);
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// Returns true, after logging an error, when the rule's Organization is null or its text
        /// form is blank.
        /// </summary>
        private bool MissingParameters(ImportRule rule)
        {
            bool ret = false;
            if (rule.Organization == null || string.IsNullOrWhiteSpace(rule.Organization.ToString()))
            {
                ret = true;
                MqEventLog.LogError("The excel configuration needs to have the Organization set before we continue with the excel import");
            }
            return ret;
        }

        /// <summary>
        /// Changes only three fields on the record: Enabled is set to 2, and the interval becomes
        /// 365 * 24 = 8760 in hours units, which is a one-year interval.
        /// </summary>
        public static void DisableScheduledImport(VNProject proj, int recordId)
        {
            DtsRecord conFig = proj.Records.GetRecord(recordId, false);
            FieldValueCollection fvc = proj.FieldValuesToSave();
            fvc.Add(ConfigurationItem.DtsFields.Enabled, 2);
            fvc.Add(ConfigurationItem.DtsFields.Interval, 365 * 24);
            fvc.Add(ConfigurationItem.DtsFields.IntervalUnits, (int)ScheduledTask.IntervalUnitsEnum.Hours);
            conFig.Update(fvc);
        }

        /// <summary>
        /// Opens the configuration project, adds the log fields and the assets-from-Excel
        /// configuration data, then adds the DisableAutomations field to the assets project. The
        /// assets project is reloaded afterwards so its field list includes the new field.
        /// </summary>
        public static void SetupAssets(MqCensusSessionCore session)
        {
            VNProject projectconfig = session.OpenProject((int)VNProject.ProjTemplate.ImportConfigurationV2, true);
            ConfigurationSetup csetup = new ConfigurationSetup(projectconfig);
            csetup.Setup_LogFields();

            ConfigurationSetupData csdata = new ConfigurationSetupData(projectconfig);
            csdata.Setup_ImportAssetsFromExcel();

            VNProject projectassets = session.OpenProject((int)VNProject.ProjTemplate.Assets, true);
            DtsFieldsMgr dtsfieldsMgr = new DtsFieldsMgr(session, projectassets);
            dtsfieldsMgr.Add(Asset.DtsFields.DisableAutomations);
            projectassets.Reload();
        }

        /// <summary>
        /// Sets the visible fields of the users-from-Excel configuration record to the twelve
        /// listed field IDs.
        /// </summary>
        public static void SetupUsers(VNProject proj)
        {
            DtsRecord config = proj.Records.GetRecord(ConfigurationSetupData.WELL_KNOW_ITEM_ID.IMPORT_USERS_FROM_EXCEL, false);
            config.SetVisibleFields(
                ConfigurationItem.DtsFields.Name.ID,
                ConfigurationItem.DtsFields.Description.ID,
                ConfigurationItem.DtsFields.LastRun.ID,
                ConfigurationItem.DtsFields.ImportFiles.ID,
                ConfigurationItem.DtsFields.Total_Errors.ID,
                ConfigurationItem.DtsFields.Total_Added.ID,
                ConfigurationItem.DtsFields.Total_Processed.ID,
                ConfigurationItem.DtsFields.Total_Synchronized.ID,
                ConfigurationItem.DtsFields.Log.ID,
                ConfigurationItem.DtsFields.Organization.ID,
                ConfigurationItem.DtsFields.Advanced.ID,
                ConfigurationItem.DtsFields.LogLevel.ID);
        }
    }
}
