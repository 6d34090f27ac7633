/*
 * Prepares PowerSchool CSV exports for the user import and filters their rows. PrepareImport finds
 * attachments named like PowerSchool exports. With the PowerSchool user rule disabled it removes
 * and backs them up. Otherwise it renames singular file names to plural ones, drops student, staff
 * and schools files according to the rule's import types, and loads school locations from the
 * schools export before removing it. For each file, BeforeImportFile sets the Category default
 * value from the file name and clears old PowerSchool IDs. FixColumnsNames maps headers to field
 * names, and CleanFile removes graduated, inactive, excluded and duplicate rows.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.IO;
using System.Data;
using System.Linq;
using CyneZo;

namespace RecordImporter
{
    public class PowerSchoolExcelImporter

    {
        /// <summary>
        /// Target names for CheckAndCorrectFileNames, which renames files that carry the singular
        /// names below to these plural ones.
        /// </summary>
        public const string EMAILEXPORT = "PSStudentEmailsExport.csv";
        public const string SCHOOLSEXPORT = "PSSchoolsExport.csv";
        public const string STUDENTSEXPORT = "PSStudentsExport.csv";
        public const string TEACHERSEXPORT = "PSTeachersExport.csv";

        /// <summary>
        /// Singular variants accepted as input; EMAILSEXPORT holds the same text as EMAILEXPORT.
        /// </summary>
        public const string EMAILSEXPORT = "PSStudentEmailsExport.csv";
        public const string SCHOOLEXPORT = "PSSchoolExport.csv";
        public const string STUDENTEXPORT = "PSStudentExport.csv";
        public const string TEACHEREXPORT = "PSTeacherExport.csv";
        /// <summary>
        /// Student status column read by RemoveInactive. After FixColumnsNames the header is
        /// "Enrollment Status"; DataColumnCollection and DataRow name lookups ignore case, so this
        /// lower-case name still matches it.
        /// </summary>
        private const string ENROLLMENT = "enrollment status";
        /// <summary>
        /// Email column header. FixColumnsNames maps TEACHERS.Email_Addr to it, and
        /// RemoveDuplicates uses it as the second duplicate key.
        /// </summary>
        public const string EMAIL = @"Email 1";
        /// <summary>
        /// Session used when CreatePowerSchoolLocations builds a new PowerSchoolLocations.
        /// </summary>
        private MqCensusSessionCore _session;

        /// <summary>
        /// Starts as an empty set built from the session. It is replaced by the schools file's
        /// contents when student or staff import runs, and becomes null if loading that file fails.
        /// </summary>
        public PowerSchoolLocations PowerSchoolLocations { get; private set; }

        public PowerSchoolExcelImporter(MqCensusSessionCore session)
        {
            _session = session;
            PowerSchoolLocations = new PowerSchoolLocations(session);
        }

        /// <summary>
        /// Runs last in PrepareFilesIfNeeded. When students or staff are imported, the schools
        /// export is only read for locations and is then taken out of the collection so it is not
        /// imported as users. When both are off, the collection is asked to remove SCHOOLEXPORT.
        /// </summary>
        private void CleanStudentsandTeachers(bool students, bool teachers, VNAttachmentCollection files)
        {
            try
            {
                if (students || teachers)
                {
                    if (files.Exists(PowerSchoolExcelImporter.SCHOOLSEXPORT))
                    {
                        MqEventLog.LogInformationDebug(@"Found PowerSchool schools File to import");
                        // CreatePowerSchoolLocations returns null on failure, and that null
                        // replaces the locations built in the constructor.
                        PowerSchoolLocations = CreatePowerSchoolLocations(files);
                        if (files.Remove(PowerSchoolExcelImporter.SCHOOLSEXPORT))
                        {
                            MqEventLog.LogWarning(@"PowerSchool Schools File Removed from being processed.");
                        }
                    }
                }
                else
                {
                    MqEventLog.LogWarning(@"Checked for Users Import settings:Users and Staff is off,Removing Schools import");

                    files.Remove(PowerSchoolExcelImporter.SCHOOLEXPORT);
                }
            } catch (Exception ex)

            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Renames on disk every listed file whose path contains a singular export name, giving it
        /// the plural name, then rewrites the caller's list in place. Example:
        /// ".../PSTeacherExport.csv" becomes ".../PSTeachersExport.csv". A plural name never
        /// contains its singular form, so renamed paths are not matched again by another key.
        /// </summary>
        private void CheckAndCorrectFileNames(List<string> idsOfFiles)
        {
            

            try
            {
                Dictionary<string, string> wrongNames = new Dictionary<string, string>
                {
                    {EMAILEXPORT,EMAILSEXPORT},
                    {SCHOOLEXPORT,SCHOOLSEXPORT},
                    {STUDENTEXPORT,STUDENTSEXPORT},
                    {TEACHEREXPORT,TEACHERSEXPORT},
                };
                // Edits go to a copy, so the query over idsOfFiles is not changed while it is
                // being enumerated by the Remove and Add calls.
                List<string> fnames = new List<string>(idsOfFiles);
                foreach (string incorrect in wrongNames.Keys)
                {
                    foreach (string id in from f in idsOfFiles where f.Contains(incorrect) select f)
                    {

                        string correct = wrongNames[incorrect];
                        string corrected = id.Replace(incorrect, correct);
                        MqFileUtils.RenameFile(id, corrected);
                        fnames.Remove(id);
                        fnames.Add(corrected);

                    }
                } 
                // Reached only when no rename throws; otherwise the caller's list keeps its old
                // names, even for files already renamed on disk.
                idsOfFiles.Clear();
                idsOfFiles.AddRange(fnames);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            
        }

        /// <summary>
        /// When students are imported, asks the collection to put the email export first; the
        /// returned flag only decides whether the log line is written. When students are off, both
        /// the email and the student exports are removed.
        /// </summary>
        private void CleanStudents(bool students, VNAttachmentCollection files)
        {
            try
            {
                if (students)
                {
                    if (files.MakeFirst(EMAILEXPORT))
                    {
                        MqEventLog.LogInformationDebug(@"Found PowerSchool Special File:" + EMAILEXPORT);
                    }
                }
                else
                {
                    MqEventLog.LogWarning(@"Checked for Users Import settings:Users is off");
                    files.Remove(EMAILEXPORT);
                    files.Remove(PowerSchoolExcelImporter.STUDENTSEXPORT);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
        /// <summary>
        /// Filters a loaded user table in a fixed order: graduated rows, then inactive rows (only
        /// when the rule gives a Category default value), then rows in the excluded staff category,
        /// then duplicates. Each step returns its input unchanged when it removes nothing or fails.
        /// An exception here leaves the table as filtered up to that point.
        /// </summary>
        public static DataTable CleanFile(DataTable users, ImportRule rule)
        {
            DataTable oDataTable = users;
            // Category is empty when the rule, its default values or a Category entry are absent,
            // and an empty category skips RemoveInactive.
            string category = rule?.DefaultValues?.List?.FirstOrDefault(a => a.FieldID == UserAccount.DtsFields.Category.ID)?.DefaultValue ?? string.Empty;
            try
            {
                int originalCount = oDataTable.Rows.Count;
                oDataTable = RemoveGraduated(oDataTable);
                if (!string.IsNullOrWhiteSpace(category))
                {
                    oDataTable = RemoveInactive(oDataTable, category);
                }
                if (!string.IsNullOrWhiteSpace(rule.Exclude))
                {
                    oDataTable = RemoveExcluded(oDataTable, rule.Exclude);
                }
                // RemoveDuplicates reverses the row order, so the returned table lists rows in the
                // reverse of the file's order.
                oDataTable = RemoveDuplicates(oDataTable);
                MqEventLog.LogInformationDebug($"{originalCount} before Cleaning, " + $"{oDataTable.Rows.Count} after Cleaning.");
            }
           

            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return oDataTable;
        }

        /// <summary>
        /// Reads a number from the "ExcludeStaffWithCategory=" entry of the semicolon-separated
        /// exclude string and keeps only rows whose Category parses to a different number. Example:
        /// "A=1;ExcludeStaffWithCategory=3" gives 3, so rows with Category 3, a blank Category or a
        /// non-numeric Category are dropped. A missing, non-numeric or non-positive value turns the
        /// filter off, and if no row would remain the input is returned.
        /// </summary>
        private static DataTable RemoveExcluded(DataTable odatatable, string exclude)
        {
            DataTable result = odatatable;
            try
            {
                const string prefix = "ExcludeStaffWithCategory=";
                string? targetCategoryStr = exclude.Split(';').FirstOrDefault(x => x.StartsWith(prefix))?.Split('=')[1];
                int targetCategoryParsed = (targetCategoryStr != null && int.TryParse(targetCategoryStr, out int p)) ? p : -1;
                if (targetCategoryParsed > 0)
                {
                    EnumerableRowCollection<DataRow> withoutExcluded = odatatable.AsEnumerable().Where(row =>
                                             int.TryParse(row[UserAccount.DtsFields.Category.Name]?.ToString(), out int cat) &&
                                             cat != targetCategoryParsed);
                    // CopyToDataTable throws on an empty sequence; this check keeps the original
                    // table in that case.
                    if (withoutExcluded.Any())
                    {
                        DataTable filteredStaff = withoutExcluded.CopyToDataTable();
                        int removedExcluded = odatatable.Rows.Count - filteredStaff.Rows.Count;
                        if (removedExcluded > 0)
                        {
                            result = filteredStaff;
                            MqEventLog.LogInformationDebug($"Removed {removedExcluded} users that were in" +
                                                           $" the {targetCategoryParsed} (Staff) category");
                        }
                    }
                }
            }
            catch (Exception ex) { MqEventLog.LogError(ex); }
            return result;
        }

        /// <summary>
        /// When the table has a Groups column (teacher files map TEACHERS.StaffStatus to it), the
        /// category is forced to the built-in Employees group name. A non-blank category then adds
        /// its group to a new array, and the caller's array is not modified.
        /// </summary>
        internal static string[] GroupSetter(string? category, string[] groups, DataColumnCollection columns, MqCensusSessionCore _session)
        {
            if (columns.Contains("Groups"))
            {
                category = UserGroup.BuiltinGroups.Employees.Name;
            }
            if (!string.IsNullOrWhiteSpace(category))
            {
                groups = groups.Concat(new[] { UserGroup.GetFromCategory(category, _session) }).ToArray();
            }
            return groups;
        }

        /// <summary>
        /// Keeps rows whose status column parses to the active code: 1 in "Status" for the Employee
        /// category, and 0 in "enrollment status" for any other category. Rows with a blank or
        /// non-numeric status are dropped as well. Without the column nothing is filtered. If no
        /// row matches, CopyToDataTable throws and the input is returned after logging.
        /// </summary>
        private static DataTable RemoveInactive(DataTable users, string category)
        {
            DataTable result = users;
            try
            {
                int activeCode = 0;
                string enrollmentStatusColumnName = PowerSchoolExcelImporter.ENROLLMENT;
                if (category == UserAccount.CategoryEnum.Employee.ToString())
                {
                    activeCode = 1;
                    enrollmentStatusColumnName = "Status";
                }

                if (users.Columns.Contains(enrollmentStatusColumnName))
                {
                    DataTable filteredWithoutInactive = users.AsEnumerable().Where(row => int.TryParse(row[enrollmentStatusColumnName]?.ToString(), out int cat) && cat == activeCode).CopyToDataTable();
                    int removedExcluded = users.Rows.Count - filteredWithoutInactive.Rows.Count;
                    if (removedExcluded > 0)
                    {
                        result = filteredWithoutInactive;
                        MqEventLog.LogInformationDebug($"Removed {removedExcluded} " + "users that were set as inactive.");
                    }
                }
            }
            catch (Exception ex) { MqEventLog.LogError(ex); }
            return result;
        }

        /// <summary>
        /// Drops users whose Location is 999999 and logs each one by ID and full name. The kept
        /// table holds only rows with a numeric Location other than 999999, so non-numeric
        /// locations go too, but the table is replaced only when at least one graduate exists.
        /// Example: 10 rows, 2 at 999999 and 1 blank, give 7 rows. If every row is a graduate,
        /// CopyToDataTable throws and the input is returned.
        /// </summary>
        private static DataTable RemoveGraduated(DataTable users)
        {
            DataTable result = users;
            try
            {
                if (users.Columns.Contains(UserAccount.DtsFields.Location.Name))
                {
                    List<DataRow> graduatesList = users.AsEnumerable()
                                .Where(row => int.TryParse(row[UserAccount.DtsFields.Location.Name]?.ToString(), out int loc) && loc == 999999).ToList();

                    foreach (DataRow graduate in graduatesList)
                    {
                        // A row may lack the ID or name columns, so placeholders are logged
                        // instead.
                        string idString = !graduate.Table.Columns.Contains(UserAccount.DtsFields.ID.Name) ? "(Unknown ID)" : (graduate[UserAccount.DtsFields.ID.Name]?.ToString() ?? "(Unknown ID)");
                        string nameString = !graduate.Table.Columns.Contains(UserAccount.DtsFields.Full_Name.Name) ? "(Unknown Name)" : (graduate[UserAccount.DtsFields.Full_Name.Name]?.ToString() ?? "(Unknown Name)");

                        MqEventLog.LogInformationDebug($"Removed graduated user: {idString} - {nameString}");
                    }

                    DataTable filteredActive = users.AsEnumerable()
                                .Where(row => int.TryParse(row[UserAccount.DtsFields.Location.Name]?.ToString(), out int loc) && loc != 999999).CopyToDataTable();

                    int removedGraduated = graduatesList.Count();
                    if (removedGraduated > 0)
                    {
                        result = filteredActive;
                        MqEventLog.LogInformationDebug($"Removed {removedGraduated} users that were in the 999999 (Graduated) school");
                    }
                }
            }
            catch (Exception ex)
            { MqEventLog.LogError(ex); }
            return result;
        }

        /// <summary>
        /// Reverses the rows so that the per-key pass, which keeps the first occurrence, keeps the
        /// last one from the file. It then removes duplicates by organisation ID and then by email.
        /// Example: rows A and B, both with ID 42 and in that order, become B, A, and only B stays.
        /// The reversal runs outside the try, so on an empty table the exception from
        /// CopyToDataTable reaches the caller.
        /// </summary>
        private static DataTable RemoveDuplicates(DataTable users)
        {
            DataTable result = users.AsEnumerable().Reverse().CopyToDataTable();
            MqEventLog.LogInformationDebug("DataTable Reversed.");
            try
            {
                result = RemoveDuplicates(result, UserAccount.DtsFields.IDWithinOrganization_EmployeeID_StudentID.Name);
                result = RemoveDuplicates(result,EMAIL);
            }
            catch (Exception ex) { MqEventLog.LogError(ex); }
            return result;
        }

        /// <summary>
        /// The first row for each value of columnName is kept. Rows with an empty or missing key
        /// are all kept. Field&lt;string&gt; throws on a
        /// non-string column; in that case the input is returned unchanged.
        /// </summary>
        private static DataTable RemoveDuplicates(DataTable users, string columnName)
        {
            DataTable result = users;
            try
            {
                if (users.Columns.Contains(columnName))
                {
                    HashSet<string?> seenKeys = new();

                    List<DataRow> filteredDistinctRows = users.AsEnumerable()
                        .Where(row =>
                        {
                            string? key = row.Field<string>(columnName);
                            // Example: keys x, "", x, "" keep rows 1, 2 and 4, because Add returns
                            // false for the second x.
                            return string.IsNullOrEmpty(key) || seenKeys.Add(key);
                        }).ToList();

                    int removedDuplicates = users.Rows.Count - filteredDistinctRows.Count;
                    if (removedDuplicates > 0)
                    {
                        // Rows are copied only when something was removed; otherwise the same
                        // table instance is returned.
                        result = filteredDistinctRows.CopyToDataTable();
                        MqEventLog.LogInformationDebug($"Removed {removedDuplicates} " +
                                                       $"users with duplicate Information,Based on {columnName}");
                    }
                }
            }
            catch (Exception ex) { MqEventLog.LogError(ex); }
            return result;
        }

        /// <summary>
        /// Called for each import file. It sets the Category default value from the file name, then
        /// takes the sync behaviour from the first enabled PowerSchool user rule, mapping 0 to
        /// NEW_ITEMS_ONLY. It also marks the source as PowerSchool and clears the stored
        /// PowerSchool IDs.
        /// </summary>
        internal static void BeforeImportFile(string filePath, UserImportRule userImpRule)
        {
            SetCategory(userImpRule, filePath);
            ImportRule rule = ImportRuleCollection.GetFirstEnabled(
                            ImportRule.ImportEntityType.User, 
                            ImportRule.SourceSystemType.PowerSchool, 
                            userImpRule.ImpRuleDefinition.Session);

            userImpRule.ImpRuleDefinition.ImportNewItemsAndSync = rule.ImportNewItemsAndSync == 0 ? (int)ImportRule.ImportNewAndSyncUpdatesBehavior.NEW_ITEMS_ONLY : rule.ImportNewItemsAndSync;
            userImpRule.ImpRuleDefinition.ImportSource = (int)ImportRule.SourceSystemType.PowerSchool;
            ClearOldPowerSchoolIDs(userImpRule.ImpRuleDefinition.Session);
        }

        

        /// <summary>
        /// A Category entry tagged with ConditionValue "PS-NOW" marks one this code created; it is
        /// reused and overwritten for each file. Otherwise a new tagged entry is built from the
        /// file name and appended, unless the name yields no category.
        /// </summary>
        private static void SetCategory(UserImportRule userImpRule, string filePath)
        {
            try
            {
                var category = userImpRule.ImpRuleDefinition.DefaultValues.List.FirstOrDefault(a => a.FieldID == UserAccount.DtsFields.Category.ID);
                if (category?.ConditionValue == "PS-NOW")
                {
                    category.DefaultValue = GetCategoryFromFile(filePath);
                    MqEventLog.LogInformationDebug("Category was set thought File.");
                }
                else
                {
                    category = PowerSchoolExcelImporter.CreateCategoryDefaultValue(filePath, userImpRule.ImpRuleDefinition.Session);
                    if (category != null)
                    {
                        category.ConditionValue = "PS-NOW";
                        userImpRule.ImpRuleDefinition.DefaultValues.List.Add(category);
                    }
                }
                if (category != null)
                {
                    MqEventLog.LogInformationDebug($"Category set to:{category.DefaultValue}");
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }


        /// <summary>
        /// Sets the PowerSchool external ID to NULL on every tblUser row whose value starts with a
        /// character from the LIKE bracket set [s,t]. A null session skips the update.
        /// </summary>
        private static void ClearOldPowerSchoolIDs(MqCensusSessionCore session)
        {
            try
            {
                if (session != null)
                {
                    SQLStatementBuilder sb = new SQLStatementBuilder();
                    sb.Start_Update("tblUser");
                    sb.AddUpdateSetToNull(MqCenCore.UserAccount.DtsFields.ExternalID_PowerSchool.Name);
                    sb.AndToWhere_Simple(MqCenCore.UserAccount.DtsFields.ExternalID_PowerSchool.Name + " LIKE '[s,t]%'");
                    session.Projects.GetUsersProject().ExecuteNonQuery(sb);
                } 
            }
            
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Loads locations from the schools export found by its exact name. Returns null if the
        /// export is missing or if loading throws.
        /// </summary>
        private PowerSchoolLocations CreatePowerSchoolLocations(VNAttachmentCollection files)
        {
            PowerSchoolLocations powerSchoolLocations = null;
            try
            {
                int index = files.GetIndex(PowerSchoolExcelImporter.SCHOOLSEXPORT);
                if (index > -1)
                {
                    powerSchoolLocations = new PowerSchoolLocations(_session);
                    powerSchoolLocations.Load(files.Items[index]);
                }
            }
            catch (Exception ex) { MqEventLog.LogError(ex); }
            return powerSchoolLocations;
        }

        /// <summary>
        /// Builds a string-typed default value for the Category field from the file name. Returns
        /// null when no category can be derived or on failure.
        /// </summary>
        internal static ImportDefaultValueField? CreateCategoryDefaultValue(string filePath, MqCensusSessionCore session)
        {
            ImportDefaultValueField? result = null;
            try
            {
                string category = GetCategoryFromFile(filePath);
                if (!string.IsNullOrWhiteSpace(category))
                {
                    result = new ImportDefaultValueField(session, (int)ImportRule.ImportDataType.STRING)
                    {
                        DefaultValue = category,
                        FieldID = UserAccount.DtsFields.Category.ID
                    };
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return result;
        }

        /// <summary>
        /// Maps a path to a category name. The exact export names are checked first,
        /// case-sensitively; then the lower-cased path is searched for "teacher" before "student".
        /// Example: "staff_teachers.csv" gives Employee, "Students2.csv" gives Student, and
        /// "schools.csv" gives an empty string.
        /// </summary>
        internal static string GetCategoryFromFile(string filePath)
        {
            string result = string.Empty;
            try
            {
                if (filePath.Contains(EMAILEXPORT) || filePath.Contains(PowerSchoolExcelImporter.STUDENTSEXPORT))
                {
                    result = UserAccount.CategoryEnum.Student.ToString();
                }
                else if (filePath.Contains(PowerSchoolExcelImporter.TEACHERSEXPORT))
                {
                    result = UserAccount.CategoryEnum.Employee.ToString();
                }
                else
                {
                    filePath = filePath.ToLowerInvariant();
                    if (filePath.Contains("teacher"))
                    {
                        result = UserAccount.CategoryEnum.Employee.ToString();
                    }
                    else if (filePath.Contains("student"))
                    {
                        result = UserAccount.CategoryEnum.Student.ToString();
                    }
                }
                MqEventLog.LogInformationDebug($"Category reader:{result}");
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return result;
        }
        /// <summary>
        /// Takes the named files out of the collection, then backs them up through MqFileUtils.
        /// </summary>
        private static void RemoveFilesFromBeingProcessed(List<string> tobeCleared, VNAttachmentCollection items)
        {
            try
            {
                items.Remove(tobeCleared);
                MqFileUtils.Backup(tobeCleared);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            
        }
        /// <summary>
        /// Returns the names of attachments that contain any singular or plural export name as a
        /// substring, so prefixed names also match. The list is empty when there are no items or on
        /// failure.
        /// </summary>
        private static List<string> GetIdsForPSFiles(List<VNAttachment> items)
        {
            List<string> result = new List<string>();
            try
            {
                if (items.Any())
                {
                    List<string> filesnames = new List<string>()
                   { EMAILEXPORT,EMAILSEXPORT, SCHOOLSEXPORT,SCHOOLEXPORT
                   , STUDENTSEXPORT,STUDENTEXPORT, TEACHERSEXPORT,TEACHEREXPORT };

                    result = (from e in items
                              where filesnames.Any(k => e.Name.Contains(k))
                              select e.Name).ToList();
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return result;
        }
        /// <summary>
        /// Unlike GetIdsForPSFiles, this requires the bare file name to equal one of the export
        /// names exactly, using case-sensitive string equality.
        /// </summary>
        internal static bool IsPowerSchoolFile(string filePath)
        {
            bool result = false;
            try
            {
                string fileFullName = Path.GetFileName(filePath);
                string[] powerSchollFiles = [TEACHERSEXPORT, TEACHEREXPORT,
                                             STUDENTSEXPORT,STUDENTEXPORT,
                                             EMAILEXPORT, EMAILSEXPORT,
                                             SCHOOLSEXPORT,SCHOOLEXPORT];
                result = powerSchollFiles.Contains(fileFullName);
                MqEventLog.LogInformationDebug($"Result:{fileFullName} a powerSchoolFile:{result}");
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return result;
        }


        /// <summary>
        /// Returns true whenever PowerSchool files are present, whether they were removed because
        /// the rule is disabled or prepared for import. Returns false when there are none or on
        /// failure. GetFirst is used, so a disabled rule is still found and its Enabled flag is
        /// checked.
        /// </summary>
        public bool PrepareImport(VNAttachmentCollection files, MqCensusSessionCore session)
        {
            bool result = false;
            try
            {
                if (files.Items.Count > 0)
                {
                    var idsOfFiles = GetIdsForPSFiles(files.Items);
                    if (idsOfFiles.Count > 0)
                    {
                        var rule = ImportRuleCollection.GetFirst(
                            ImportRule.ImportEntityType.User, 
                            ImportRule.SourceSystemType.PowerSchool,
                            session);
                        if (!rule.Enabled)
                        {
                            MqEventLog.LogWarning("PowerSchool is off, deleting files");
                            if (idsOfFiles.Count > 0)
                            {
                                RemoveFilesFromBeingProcessed(idsOfFiles, files);
                            }
                        }
                        else
                        {
                            PrepareFilesIfNeeded(idsOfFiles, rule, files);
                        }
                        result = true;
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return result;
        }

        /// <summary>
        /// File names are corrected on disk before the per-type steps run. Students and staff are
        /// cleaned before the schools step. With no types selected, the student, staff and schools
        /// steps do not run.
        /// </summary>
        private void PrepareFilesIfNeeded(List<string> idsOfFiles,ImportRule rule, VNAttachmentCollection files)
        {
            try
            {
                CheckAndCorrectFileNames(idsOfFiles);
                // Selected values are compared against the literal texts "Students" and "Staff".
                var toImport = rule.DtsRecord.GetFieldValueMC(MqCenCore.ConfigurationItem.DtsFields.TypesToImport_PowerSchool).Values;
                MqEventLog.LogInformationDebug(@"Checked for Users Import settings:Types to import:" + toImport.Count);
                if (toImport.Count > 0)
                {
                    var students = toImport.Contains("Students");
                    var teachers = toImport.Contains("Staff");
                    CleanStudents(students, files);
                    CleanTeachers(teachers, files);
                    CleanStudentsandTeachers(students, teachers, files);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Renames PowerSchool headers in place, to import field names, using the teacher map and
        /// then the student map. The same table instance is returned. A null or empty table is
        /// returned as it is.
        /// </summary>
        internal static DataTable FixColumnsNames(DataTable data)
        {
            DataTable result = data;
            if (data != null)
            {
                try
                {
                    if (data?.Rows?.Count > 0)
                    {
                        PrintColumnsNames(data);
                        Dictionary<string, string> teachersReplaceNames = new Dictionary<string, string>
                        {
                            { "TEACHERS.ID", "Unique ID" },
                            { "TEACHERS.First_Name", "First Name" },
                            { "TEACHERS.Last_Name", "Last Name" },
                            { "TEACHERS.Middle_Name", "Middle Name" },
                            { "TEACHERS.TeacherNumber", "Employee ID" },
                            { "TEACHERS.Email_Addr", EMAIL },
                            { "TEACHERS.Lunch_ID", "Lunch ID" },
                            { "TEACHERS.SchoolID", "Location" },
                            { "TEACHERS.Status", "Status" },
                            { "TEACHERS.StaffStatus", "Groups" }
                        };

                        Dictionary<string, string> studentsReplaceNames = new Dictionary<string, string>
                        {
                            { "STUDENTS.ID", "Unique ID" },
                            { "STUDENTS.First_Name", "First Name" },
                            { "STUDENTS.Last_Name", "Last Name" },
                            { "STUDENTS.Middle_name", "Middle Name" },
                            { "STUDENTS.Student_Number", "ID Within Organization" },
                            { "STUDENTS.Lunch_ID", "Lunch ID" },
                            { "STUDENTS.SchoolID", "Location" },
                            { "STUDENTS.Enroll_Status", "Enrollment Status" },
                            { "STUDENTS.Mother", "Parent Name" },
                            { "STUDENTS.Father", "Parent 2 Name" },
                            { "STUDENTS.GuardianEmail", "Parent Email" },
                            { "STUDENTS.Gender", "Gender" },
                            { "STUDENTS.Grade_Level", "Grade Level" }
                        };
                        result = FixColumnsNamesWithDictonary(data,teachersReplaceNames);
                        result = FixColumnsNamesWithDictonary(data, studentsReplaceNames);
                    }
                }
                catch (Exception ex)
                {
                    MqEventLog.LogError(ex);
                }
            }
            return result;
        }

        /// <summary>
        /// The loop changes only ColumnName, not the membership of the collection. A target name
        /// already used by another column makes the setter throw DuplicateNameException, which is
        /// logged here; renames made before that point stay applied.
        /// </summary>
        private static DataTable FixColumnsNamesWithDictonary(DataTable data, Dictionary<string,string> dictonary)
        {
            DataTable result = data;
            try
            {
                foreach (DataColumn column in data.Columns)
                {
                    if (dictonary.ContainsKey(column.ColumnName))
                    {
                        string oldName = column.ColumnName;
                        column.ColumnName = dictonary[oldName];
                        MqEventLog.LogInformationDebug($"Renamed column '{oldName}' to '{column.ColumnName}'.");
                    }
                }
                result = data;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return result;
        }

        /// <summary>
        /// Logs the headers as they arrive, comma-separated, before any renaming.
        /// </summary>
        private static void PrintColumnsNames(DataTable data)
        {
            try
            {
                List<string> columns = new List<string>();
                foreach (DataColumn column in data.Columns)
                {
                    columns.Add(column.ColumnName);
                }
                MqEventLog.LogInformationDebug("Extracted columns from DataTable: " + string.Join(", ", columns));
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// When staff are off, removes only the plural teacher export from the collection.
        /// </summary>
        private void CleanTeachers(bool teachers, VNAttachmentCollection files)
        {
            try
            {
                if (!teachers)
                {
                    MqEventLog.LogWarning(@"Checked for Users Import settings:Staff is off");
                    files.Remove(PowerSchoolExcelImporter.TEACHERSEXPORT);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
