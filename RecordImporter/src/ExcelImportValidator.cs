/*
 * Checks an Excel, CSV or JSON import file against the active import configuration before records
 * are imported, and collects readable messages about the problems it finds. The constructor does
 * all the work: it picks the target project from the configuration ID and builds a
 * DTSRecordImporter for it. It then loads the file through FileLoader.GetSrcData and runs
 * column-name checks followed by per-row checks, all of which append to the shared _errors list.
 * Callers read the outcome afterwards through GetListErrors or GetErrors. When any message was
 * recorded, the temporary copy of the file is renamed with an ".err" suffix.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using MqCenCore;
using MqUtilsNET;

namespace RecordImporter
{
    /// <summary>
    /// Performs validation once, at construction; a new instance is needed for each file or
    /// configuration.
    /// </summary>
    public class ExcelImportValidator
    {
        private readonly MqCensusSessionCore _session;
        /// <summary>
        /// Holds messages in the order they were found: column problems first, then row problems,
        /// row by row. When the session is null it is never created, so GetListErrors returns null.
        /// </summary>
        private readonly List<string> _errors;
        public string TempFile { get; set; }
        public DTSRecordImporter Records { get; set; }
        /// <summary>
        /// Created on the first department lookup and then reused for every later row.
        /// </summary>
        private RolesMgr _roles;

        /// <summary>
        /// Set by SetProject; at most one of IsUsers, IsLocations and IsAssets is true, and none is
        /// true for an unrecognised configuration.
        /// </summary>
        private bool IsUsers { get; set; }
        private VNProject Project { get; set; }
        private bool IsAssets { get; set; }
        private bool IsLocations { get; set; }

        /// <summary>
        /// Column names accepted for asset imports without an importability check, and exempt from
        /// empty-cell warnings for every import type; matching ignores case.
        /// </summary>
        private static readonly HashSet<string> SpecialColumns =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Building", "Floor", "Room",
                "Country", "City", "Room Sub-location",
                "Cabinet / Server Rack", "Enclosure", "Bay / Unit",
                "Unique ID"
            };





        /// <summary>
        /// Limits per-row checks to the first 500 data rows; later rows are loaded but never
        /// examined.
        /// </summary>
        private const int MAXROWSCHECK = 500;
        /// <summary>
        /// Matched with a case-sensitive substring test, so "Start Date" is checked but "date" or
        /// "DATE" is not.
        /// </summary>
        private const string DATE = "Date";

        /// <summary>
        /// A null or whitespace file leaves Records built but skips all checks, so no errors are
        /// reported and TempFile stays empty.
        /// </summary>
        public ExcelImportValidator(MqCensusSessionCore session, string file, int configurationID = 0)
        {
           
            MqEventLog.LogInformationDebug("Starting process File:"+ file);
            if (session != null)
            {
               
                _session = session;
                _errors = new List<string>();
                TempFile = string.Empty;

                // SetProject must run before Records is constructed, because DTSRecordImporter
                // receives Project and IsImportable depends on it.
                var rule = ImportRuleCollection.Get(configurationID,session);
                SetProject(configurationID);
                Records = new DTSRecordImporter(rule, Project);

                if (!string.IsNullOrWhiteSpace(file))
                {
                    var excelInformation = FileLoader.GetSrcData(file, false);
                    TempFile = MqFileUtils.TmpFile(file, false);

                    // A missing, unreadable or row-less file adds nothing to _errors; it is only
                    // logged.
                    if (excelInformation != null && excelInformation.Rows.Count > 0)
                    {
                        MqEventLog.LogInformationDebug($"Excel file got:{excelInformation.Rows.Count} rows");
                        ValidateData(excelInformation);
                        
                        MqEventLog.LogInformationDebug($"Finished with File:{TempFile}. " +
                                                       $"Found {_errors.Count} errors");
                        // The same TempFile path is passed to MqFileUtils.TmpFile with true on
                        // both branches; only the error branch then renames it.
                        if (_errors.Count > 0)
                        {
                            if (SetAsErrorfile(TempFile))
                                MqEventLog.LogInformationDebug("Finished renaming.");
                        }
                        else
                        {
                            MqFileUtils.TmpFile(TempFile, true);
                        }
                    }
                    else
                    {
                        MqEventLog.LogError("Couldn't find/load the file or loaded empty");
                    }
                }
            }
            else
            {
                MqEventLog.LogError("Could process the File,since i got a empty session.");
            }

            
      
        }
        
        
        
       
        /// <summary>
        /// Returns true only when the move succeeded; a missing file or an exception from the move
        /// yields false after logging.
        /// </summary>
        private bool SetAsErrorfile(string file)
        {
            var success = false;
            try
            {
                if (!string.IsNullOrWhiteSpace(file) && System.IO.File.Exists(file))
                {
                    file = MqFileUtils.TmpFile(file,true);
                    System.IO.File.Move(file, file + ".err");
                    success = true;
                }
                else
                {
                    MqEventLog.LogError("RenameFile:Couldn't update file");
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return success;
        }


        /// <summary>
        /// Starts from the resources project, so asset imports and unrecognised IDs both end on it;
        /// if a lookup throws, Project keeps whatever was last assigned.
        /// </summary>
        private void SetProject(int configurationID)
        {
            IsUsers = false;
            IsLocations = false;
            IsAssets = false;
            try
            {
                Project = _session.Projects.GetResourcesProject();

                switch (configurationID)
                {
                    case ConfigurationSetupData.WELL_KNOW_ITEM_ID.IMPORT_USERS_FROM_EXCEL:
                        IsUsers = true;
                        Project = _session.Projects.GetUsersProject();
                        break;
                    case ConfigurationSetupData.WELL_KNOW_ITEM_ID.IMPORT_LOCATIONS_FROM_EXCEL:
                        IsLocations = true;
                        Project = _session.Projects.Get(VNProject.ProjTemplate.Locations);
                        break;
                    case ConfigurationSetupData.WELL_KNOW_ITEM_ID.IMPORT_ASSETS_FROM_EXCEL:
                        IsAssets = true;
                        break;
                    // Because all three flags stay false here, ValidateColumnsName later reports
                    // every column of such a file as invalid.
                    default:
                        MqEventLog.LogInformationDebug(
                            $"Unknown configuration ID: {configurationID}. Using default project.");
                        Project = _session.Projects.GetResourcesProject();
                        break;
                }


            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
        
        
        

        public List<string> GetListErrors()
        {
            return _errors;
        }
        /// <summary>
        /// Joins the messages with "|"; when there are none it returns the fixed "No error Found"
        /// text instead of an empty string.
        /// </summary>
        public string GetErrors()
        {
            var str = "No error Found";
            try
            {
                if (_errors.Any())
                {
                    str = string.Join("|", _errors);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return str;
        }

        /// <summary>
        /// Column names are checked once before any row, and an exception anywhere stops the
        /// remaining rows without discarding messages already recorded.
        /// </summary>
        private void ValidateData(DataTable excelInformation)
        {
            try
            {
                ValidateColumnsName(excelInformation.Columns);

                // For example, a sheet with 1200 data rows has only rows 1 to 500 checked, while a
                // sheet with 40 rows has all 40 checked.
                var rowCount = Math.Min(MAXROWSCHECK, excelInformation.Rows.Count);

                for (var rowIndex = 0; rowIndex < rowCount; rowIndex++)
                {
                    var row = excelInformation.Rows[rowIndex];

                    // A row counts as empty when every cell is null or whitespace; DBNull cells
                    // print as an empty string and so count as blank.
                    if (!row.ItemArray.All(field => field == null || string.IsNullOrWhiteSpace(field.ToString())))
                    {
                        CheckForEmptyCells(excelInformation, row, rowIndex);
                        // The row validators receive this 1-based number, whereas
                        // CheckForEmptyCells receives the 0-based index and adds 1 itself, so all
                        // messages show the same row number.
                        var rownumber = rowIndex + 1;
                        ValidateLocations(row, rownumber);
                        ValidateUserInformation(row, rownumber);
                        ValidateDate(row, rownumber);
                        ValidateDepartments(row, rownumber);
                        ValidateAssetType(row, rownumber);
                    }
                    else
                    {
                        MqEventLog.LogInformationDebug($"Row {rowIndex + 1} is empty.");
                        _errors.Add($"Row {rowIndex+1} is empty.");
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);

            }
        }

        /// <summary>
        /// Runs only for asset imports and checks every column whose name contains the asset-type
        /// field identifier, so more than one such column may be checked in the same row.
        /// </summary>
        private void ValidateAssetType(DataRow row, int rowIndex)
        {
            try
            {
                if (IsAssets)
                {
                    foreach (DataColumn column in row.Table.Columns)
                    {
                        if (column.ColumnName.Contains(Asset.DtsFields.AssetType.GID))
                        {
                            var columnValue = row[column].ToString();
                            if (!string.IsNullOrWhiteSpace(columnValue) &&
                                !ValidateType(columnValue))
                            {
                                MqEventLog.LogInformationDebug($"Invalid AssetType in column '{column.ColumnName}' at row {rowIndex}");
                                _errors.Add($"Invalid Asset type in column '{column.ColumnName}' at row {rowIndex}: {columnValue}");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Loads the session's asset types on first use when the list is empty; any exception
        /// counts as an unknown type.
        /// </summary>
        private bool ValidateType(string type)
        {
            var success = false;
            try
            {
                if (_session.AssetTypes.List.Count == 0)
                {
                    _session.AssetTypes.Load();
                }
                
                success = _session.AssetTypes.Exists(type);

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);            
            }

            return success;
        }

        /// <summary>
        /// Every column whose name contains "Department" (case-sensitive) is checked, whatever the
        /// import type. Blank cells are skipped, and because this method has no try block, an
        /// exception propagates to ValidateData and ends row processing.
        /// </summary>
        private void ValidateDepartments(DataRow row, int rowIndex)
        {
            //check "Department" within te name of the field
            foreach (DataColumn column in row.Table.Columns)
            {
                if (column.ColumnName.Contains("Department"))
                {

                    var columnValue = row[column].ToString();
                    if (!string.IsNullOrWhiteSpace(columnValue) &&
                        !ValidateDepartment(columnValue))
                    {
                        MqEventLog.LogInformationDebug($"Invalid Department in column '{column.ColumnName}' at row {rowIndex}");
                        _errors.Add($"Invalid department in column '{column.ColumnName}' at row {rowIndex}: {columnValue}");
                    }

                }
            }
        }

        /// <summary>
        /// Looks the value up as a Department role; a failed lookup or an exception both count as
        /// not found.
        /// </summary>
        private bool ValidateDepartment(string depto)
        {
            var success = false;
            try
            {
                if (_roles == null)
                {
                    _roles = new RolesMgr(_session);
                }

                success = _roles.Exists(Role.Type.Department, depto);
                
                
              
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return success;
        }

        /// <summary>
        /// Each column is accepted or rejected by the checker for the current import type; with no
        /// type flag set, every column is rejected.
        /// </summary>
        private void ValidateColumnsName(DataColumnCollection columns)
        {
            try
            {
                foreach (DataColumn column in columns)
                {
                    bool columnHasDesiredName = false;

                    if (IsUsers)
                    {
                        columnHasDesiredName = IsValidColumnNameUser(column.ColumnName);
                    }
                    else if (IsLocations)
                    {
                        columnHasDesiredName = IsValidColumnNameLocations(column.ColumnName);
                    }
                    else if (IsAssets)
                    {
                        columnHasDesiredName = IsValidColumnNameAsset(column.ColumnName);
                    }
                   
                    
                    MqEventLog.LogInformationDebug($"Column Name:{column.ColumnName} was deemed:{columnHasDesiredName}");

                    if (!columnHasDesiredName)
                    {
                        // Because columns are checked before rows, this project header becomes the
                        // first message whenever any column is rejected.
                        if (!_errors.Any())
                        {
                           _errors.Add($"Processing  {Project.Name} project");
                        }
                        MqEventLog.LogInformation($"Invalid column name: {column.ColumnName}");
                        _errors.Add($" Invalid column name: {column.ColumnName} The Column must match a valid " +
                                    $"BRAVOVIO field name or caption in this project,");
                    }
                }
                
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        private bool IsValidColumnNameLocations(string columnName)
        {
            var success = false;
            try
            {
                if(!string.IsNullOrWhiteSpace(columnName))
                    success = IsValidColumnName(columnName);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return success;
        }

        /// <summary>
        /// Unlike the user and location checks, this trims the name first, so " Floor " matches the
        /// SpecialColumns entry "Floor".
        /// </summary>
        private bool IsValidColumnNameAsset(string columnName)
        {
            var success = false;
            if (!string.IsNullOrWhiteSpace(columnName))
            {
                columnName = columnName.Trim();
                try
                {
                    if (!SpecialColumns.Contains(columnName))
                        success = IsValidColumnName(columnName);
                    else
                        success = true;
                }
                catch (Exception ex)
                {
                    MqEventLog.LogError(ex);
                    success = false;
                }
            }

           
            return success;
        }

        /// <summary>
        /// Delegates to Records.IsImportable for the configured project; an exception counts as not
        /// importable.
        /// </summary>
        private bool IsValidColumnName(string columnName)
        {
            bool success = false;
            try
            {
                success = Records.IsImportable(columnName);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return success;
        }


        private bool IsValidColumnNameUser(string columnName)
        {
            bool success = false;
            try
            {
                if (!string.IsNullOrWhiteSpace(columnName))
                    success = IsValidColumnName(columnName);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return success;
        }

        /// <summary>
        /// An empty cell is reported only when some other row has data in that column and the
        /// column is not in SpecialColumns; a column empty everywhere produces no messages.
        /// </summary>
        private void CheckForEmptyCells(DataTable table, DataRow row, int rowIndex)
        {
            DataColumnCollection columns = table.Columns;
            try
            {
                for (int columnIndex = 0; columnIndex < columns.Count; columnIndex++)
                {
                    if (row.IsNull(columnIndex) || string.IsNullOrWhiteSpace(row[columnIndex].ToString()))
                    {
                        var currentCollumn= columns[columnIndex].ColumnName;

                        // The special-column test uses the untrimmed header here, unlike
                        // IsValidColumnNameAsset.
                        if (ColumnHasDataBeyondFirstRow(table, columnIndex) &&
                            !SpecialColumns.Contains(currentCollumn))
                        {
                            MqEventLog.LogInformationDebug($"Empty cell at row {rowIndex + 1}, column {columnIndex + 1}");
                            var overCollumnIndex = columnIndex + 1;
                            _errors.Add($"EMPTY CELL: " +
                                        $"[COLUMN:'{currentCollumn}', {overCollumnIndex}, ROW {rowIndex + 1}] " +
                                        "This cell contains no data but other rows in the import have data for this " +
                                        "column. The import will be able to continue if it's not a required field " +
                                        "in BRAVOVIO, but we wanted to alert you.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }


        /// <summary>
        /// Scans every loaded row from index 1 onward, ignoring MAXROWSCHECK, and returns at the
        /// first non-blank value. Example: in a three-row table with values at index 0 only, this
        /// returns false.
        /// </summary>
        private bool ColumnHasDataBeyondFirstRow(DataTable table, int colIndex)
        {
            for (var r = 1; r < table.Rows.Count; r++)
            {
                var v = table.Rows[r][colIndex];
                if (v != DBNull.Value && !string.IsNullOrWhiteSpace(v.ToString()))
                    return true;
            }
            return false;
        }


        /// <summary>
        /// Accepts names that start with a letter followed by letters, digits, spaces, underscores
        /// or hyphens; "Room 2" passes and "2nd Room" fails.
        /// </summary>
        private bool ValidateColumnNameGeneral(string columnName)
        {
            var success = false;
            try
            {
                success = Regex.IsMatch(columnName, @"^[A-Za-z][A-Za-z0-9 _-]*$");
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return success;
        }
        private void ValidateLocations(DataRow row, int rowIndex)
        {
            try
            {
                ValidateLocation("Location", row, rowIndex);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);

            }

        }

        /// <summary>
        /// Only runs when the sheet has a column with the given name; a non-blank value fails when
        /// no session location matches it under any of its keys.
        /// </summary>
        private void ValidateLocation(string columnName, DataRow row, int rowIndex)
        {

            try
            {
                // Check if the Location column actually exists in the DataTable
                if (row.Table.Columns.Contains(columnName))
                {     // Check for Location
                    var locationValue = row[columnName].ToString();
                    if (!string.IsNullOrWhiteSpace(locationValue) &&
                        _session.Locations.FirstWithAnyKey(locationValue) == null)
                    {
                        MqEventLog.LogInformationDebug($"Invalid location at row {rowIndex}");
                        _errors.Add($"Invalid location at row {rowIndex} :{row[columnName]}");
                    }

                }
            }

            catch (Exception ex)
            {
                MqEventLog.LogError(ex);

            }
        }

        /// <summary>
        /// Checks three fixed column names; each is validated only when that exact column exists.
        /// </summary>
        private void ValidateUserInformation(DataRow row, int rowIndex)
        {
            try
            {
                ValidateUserbyColumn("user", row, rowIndex);
                ValidateUserbyColumn("nUserID", row, rowIndex);
                ValidateUserbyColumn("Supervisor", row, rowIndex);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);

            }
        }

        /// <summary>
        /// Blank values and values containing "&lt;" are not looked up; any other value fails when
        /// no user account matches it under any of its keys.
        /// </summary>
        private void ValidateUserbyColumn(string columnName, DataRow row, int rowIndex)
        {
            try
            {
                // Find a DataColumn by searching for an exact string match in the collection
                // Note: ColumnName is case sensitive by default
                if (row.Table.Columns.Cast<DataColumn>()
                        .FirstOrDefault(c => string.Equals(c.ColumnName, columnName, StringComparison.Ordinal)) != null)
                {
                    var userInfo = row[columnName]?.ToString();
                
                    // If distinguished name instead of user ID, skip this validation
                    if (!string.IsNullOrWhiteSpace(userInfo) && 
                        !userInfo.Contains("<") &&
                        _session.UserAccounts.FirstWithAnyKey(userInfo) == null)
                    {
                        MqEventLog.LogInformationDebug($"Invalid user in column:{columnName} at row {rowIndex}");
                        _errors.Add($"Invalid user '{userInfo}' in column:{columnName} at row {rowIndex}");
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);

            }

        }


        /// <summary>
        /// Example: a DateTime cell becomes the text "yyyy-MM-dd", which matches one of the entries
        /// in _formats, so reader-typed dates always pass.
        /// </summary>
        private void ValidateDate(DataRow row, int rowIndex)
        {
            foreach (DataColumn column in row.Table.Columns)
            {
                if (column.ColumnName.Contains(DATE))
                {
                    // Cells that the reader typed as DateTime are written with a fixed invariant
                    // pattern before being parsed against _formats.
                    string columnValue = row[column] is DateTime typedDate
                        ? typedDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                        : row[column].ToString();
                    if (!string.IsNullOrWhiteSpace(columnValue) &&
                        !ValidateDate(columnValue))
                    {
                        MqEventLog.LogInformationDebug($"Invalid date in column '{column.ColumnName}' at row {rowIndex}");
                        _errors.Add($"Invalid date in column '{column.ColumnName}' at row {rowIndex}: {columnValue}");
                    }
                }
            }
        }

        /// <summary>
        /// Parses the trimmed text with the invariant culture against every pattern in _formats.
        /// Both month-first and day-first layouts are listed, so parts 25 and 12 fail M/d/yyyy but
        /// pass d/M/yyyy; a time without an AM/PM designator matches no pattern.
        /// </summary>
        private bool ValidateDate(string dateStr)
        {
            bool success = false;
            if (!string.IsNullOrWhiteSpace(dateStr) &&
                DateTime.TryParseExact(dateStr.Trim(), _formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            {
                success = true;
            }
            return success;
        }
        public string[] _formats =
        {
            "M/d/yyyy","MM/dd/yyyy","d/M/yyyy","dd/MM/yyyy",
            "yyyy/M/d","yyyy/MM/dd","M-d-yyyy","MM-dd-yyyy","d-M-yyyy",
            "dd-MM-yyyy","yyyy-M-d","yyyy-MM-dd","yyyy-MM-dd h:mm:ss tt",
            "yyyy-M-d h:mm:ss tt", "M/d/yyyy h:mm:ss tt", "MM/dd/yyyy h:mm:ss tt"
        };


        /// <summary>
        /// Returns the name of the first attachment of the configuration whose name contains
        /// excelFile (case-sensitive), or an empty string when there is none or the load throws.
        /// </summary>
        public static string GetFileName(string excelFile, int configurationID, MqCensusSessionCore session)
        {
            string fileName = string.Empty;
            try
            {
                var attachments = new VNAttachmentCollection(session.Projects.Get(VNProject.ProjTemplate.ImportConfigurations));
                attachments.Load(configurationID, VNAttachment.CATEGORY_IMPORT_FILES);
                if (attachments?.Items.Count > 0)
                {
                    fileName = attachments.Items.FirstOrDefault(file => file.Name.Contains(excelFile))?.Name ?? string.Empty;
                }
                else
                {
                    MqEventLog.LogError("Couldn't find a file to process");
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            
            
            return fileName;
        }
    }
}
