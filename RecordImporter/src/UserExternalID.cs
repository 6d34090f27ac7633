/*
 * Reads and writes a user's external ID in the slot that matches the import source. Excel,
 * PowerSchool and OneRoster each have their own property and declared field, and any other source
 * type uses the general ExternalID. The source type and the users project are fixed at
 * construction, so Set, Get and GetDeclaredDtsField always pick matching slots. Set also records
 * the value in the user's AdditionalData under the matching field. Errors are logged and
 * swallowed.
 */
using MqCenCore;
using MqUtilsNET;
using System;

namespace RecordImporter{
    class UserExternalID{
        MqCenCore.VNProject _projectUsers;
        MqCenCore.ImportRule.SourceSystemType _importSourceType;

        public UserExternalID(MqCenCore.VNProject projectUsers, MqCenCore.ImportRule.SourceSystemType importSourceType) {
            _projectUsers = projectUsers;
            _importSourceType = importSourceType;
        }

        /// <summary>
        /// If setting the property throws, the AdditionalData step is skipped, yet the closing
        /// debug message still reports the value as set.
        /// </summary>
        public void Set(MqCenCore.UserAccountBase userToImport, string valueToSet) {
            try
            {
                var dtsFields = _projectUsers.Fields;
                switch (_importSourceType) {
                    case ImportRule.SourceSystemType.Excel:
                        userToImport.ExternalID_Excel = valueToSet;
                        break;
                    case ImportRule.SourceSystemType.PowerSchool:
                        userToImport.ExternalID_PowerSchool = valueToSet;
                        break;
                    case ImportRule.SourceSystemType.OneRoster:
                        userToImport.ExternalID_OneRoster = valueToSet;
                        break;
                    default:
                        userToImport.ExternalID = valueToSet;
                        break;
                }
                var extIdField = GetDeclaredDtsField();
                userToImport.AdditionalData.AddIfNotInCollection(dtsFields.GetField(extIdField), valueToSet);
            }
            catch (Exception ex) {
                MqEventLog.LogError(ex);
            }
            MqEventLog.LogInformationDebug("The external ID of the user to be synchronized was set to:" + valueToSet);
        }

        /// <summary>
        /// Returns an empty string when reading throws; otherwise it returns the property's current
        /// value.
        /// </summary>
        public string Get(MqCenCore.UserAccountBase userToImport) {
            string yRet = "";
            try
            {
                switch (_importSourceType)
                {
                    case ImportRule.SourceSystemType.Excel:
                        yRet = userToImport.ExternalID_Excel;
                        break;
                    case ImportRule.SourceSystemType.PowerSchool:
                        yRet = userToImport.ExternalID_PowerSchool;
                        break;
                    case ImportRule.SourceSystemType.OneRoster:
                        yRet = userToImport.ExternalID_OneRoster;
                        break;
                    default:
                        yRet = userToImport.ExternalID;
                        break;
                }
            }
            catch (Exception ex) {
                MqEventLog.LogError(ex);
            }
            MqEventLog.LogInformationDebug("The external ID of the user to be synchronized is:" + yRet);
            return yRet;
        }

        /// <summary>
        /// Starts from the general ExternalID field, which is also what the default case picks for
        /// unlisted source types, so a failure still returns that field.
        /// </summary>
        public CyneZo.DeclaredDtsField GetDeclaredDtsField() {
            CyneZo.DeclaredDtsField yRet = UserAccount.DtsFields.ExternalID;
            try
            {
                switch (_importSourceType)
                {
                    case ImportRule.SourceSystemType.Excel:
                        yRet = UserAccount.DtsFields.ExternalID_Excel;
                        break;
                    case ImportRule.SourceSystemType.PowerSchool:
                        yRet = UserAccount.DtsFields.ExternalID_PowerSchool;
                        break;
                    case ImportRule.SourceSystemType.OneRoster:
                        yRet = UserAccount.DtsFields.ExternalID_OneRoster;
                        break;
                    default:
                        yRet = UserAccount.DtsFields.ExternalID;
                        break;
                }
            }
            catch (Exception ex) {
                MqEventLog.LogError(ex);
            }
            return yRet;
        }
    }
}
