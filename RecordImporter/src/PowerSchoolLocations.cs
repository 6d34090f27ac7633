/*
 * Reads a file named by an attachment into a DataTable and builds a map from each row's numeric
 * "Alias 1" value to its "Building" name. Load gets the table through FileLoader.GetSrcData and
 * hands it to FillDictionary, which first asks CheckColumns whether both columns exist and then
 * walks the rows. Rows with a non-positive ID, a blank name or an ID already in the map are logged
 * and skipped. Schools is never cleared, so calling Load again adds to what is already there.
 * Failures are logged and never reach the caller.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Data;
using CyneZo;

namespace RecordImporter
{
    public class PowerSchoolLocations{
        /// <summary>
        /// Keyed by the positive "Alias 1" value and holding the building name.
        /// </summary>
        public Dictionary<int, string> Schools { get; set; }
        public MqCensusSessionCore _session;

        public PowerSchoolLocations(MqCenCore.MqCensusSessionCore session)
        {
            this.Schools = new Dictionary<int, string>();
            _session = session;
        }
        /// <summary>
        /// Returns quietly when the attachment is null or the loaded table is null or has no
        /// columns.
        /// </summary>
        public void Load(VNAttachment vNAttachment) {

            try
            {
                if (vNAttachment != null)
                {

                    MqEventLog.LogInformationDebug("Going to process:" + vNAttachment.Name);

                    DataTable schoolsData = FileLoader.GetSrcData(vNAttachment.Name, true);
                    if (schoolsData != null && schoolsData.Columns.Count > 0)
                    {
                        MqEventLog.LogInformationDebug("Starting to process Schools");
                        // The finish message appears only when both columns were found and the row
                        // loop ran to the end.
                        if (FillDictionary(schoolsData))
                        {
                            MqEventLog.LogInformationDebug("Finished processing, Schools now contains:" + Schools.Count);
                        }
                    }
                }
            }
            catch (Exception ex) {

                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Returns true only when the columns check passed and every row was visited. If an
        /// exception stops the loop, the rows added before it stay in Schools and the result is
        /// false.
        /// </summary>
        private bool FillDictionary(DataTable schoolsData)
        {
            var yRet = false;
            try
            {
                if (CheckColumns(schoolsData))
                {
                    var locFld = _session.Projects.GetUsersProject().Fields.GetField(UserAccount.DtsFields.Location);
                    var rule = ImportRuleCollection.Get(ConfigurationSetupData.WELL_KNOW_ITEM_ID.IMPORT_USERS_FROM_EXCEL, _session);
                    rule?.GetMappedFields();
                    var mappedLocField = rule?.MappedFields?.Find(x => x.FieldID == locFld.ID);

                    foreach (DataRow dataRow in schoolsData.Rows)
                    {
                        //We have changed the column PowerSchool_ID to Alias1 because that column its used also in 
                        //assets to compare the assets, so we decide to insert it in locations using security key and using the PowerShchool ID as a
                        //alias1 so we can use it to compare when exist some changes in the source file.
                        VNDataRow vnDataRow = new VNDataRow(dataRow);
                        string schoolName = vnDataRow.Get("Building");
                        int schoolID = vnDataRow.GetL("Alias 1");
                        // An ID of zero or less makes the row invalid, and it also picks which of
                        // the two error messages below is logged.
                        if (schoolID > 0 && !String.IsNullOrWhiteSpace(schoolName))
                        {
                            // With duplicate IDs the first building name wins; a later row with
                            // the same ID is only logged.
                            if (!Schools.ContainsKey(schoolID))
                            {
                                Schools.Add(schoolID, schoolName);
                            }
                            else
                            {
                                MqEventLog.LogError(string.Format("Duplicated ID detected: {0}", schoolID));
                            }
                        }
                        else
                        {
                            if (schoolID > 0)
                            {
                                MqEventLog.LogError(string.Format("Error Adding School: NAME EMPTY for ID {0}", schoolID));
                            }
                            else
                            {
                                MqEventLog.LogError("Could not process an element due to invalid ID.");
                            }
                        }

                    }
                    yRet = true;
                }
            }
            catch (Exception ex) {
                MqEventLog.LogError(ex);
            }
            return yRet;
        }
        /// <summary>
        /// Both "Alias 1" and "Building" must be present. A null table throws inside the try, is
        /// logged, and gives false.
        /// </summary>
        private bool CheckColumns(DataTable schoolsData)
        {
            var yRet = false;
            try
            {
                yRet = schoolsData.Columns.Contains("Alias 1") && schoolsData.Columns.Contains("Building");
            }
            catch (Exception ex) {

                MqEventLog.LogError(ex);
            }
            return yRet;
        }
    }
}
