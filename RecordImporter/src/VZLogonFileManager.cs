/*
 * Summarizes recent user logon activity from the monthly MqLogons CSV files in the common files
 * folder and pushes it to the VNS record for this installation. SendActivity chains the name
 * generator, the file reader and the data manager to produce the last active user and date plus a
 * per-month summary, and stores them in three fields. UpdateMultipleFieldsOnVNS then sends those
 * fields as field values when a customer product record is found.
 */
using MqCenCore;
using MqUtilsNET;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using CyneZo;


namespace RecordImporter
{
    public class VZLogonFileManager
    {
        private MqCensusSessionCore session;

        /// <summary>
        /// Ends with a separator so a file name can be appended directly.
        /// </summary>
        private string MQFolderPath = BRAVOVIOInstallationPaths.CommonFilesMQFolder() + Path.DirectorySeparatorChar;
        private VZFileNameGenerator nameGenerator = new VZFileNameGenerator();
        private VZLogonsActivityFileReader fileReader = new VZLogonsActivityFileReader();

        private VZLogonsActivityDataManager _dataLogonsManager = new VZLogonsActivityDataManager();
        private VZClientVNS _clientVNS = new VZClientVNS();

        private string mostRecentLogonUser;
        private string mostRecentLogonDate;
        private string logonsInfoByMonths;

        public VZLogonFileManager(MqCensusSessionCore session)
        {
            this.session = session;
        }

        public void SendActivity(int fromLastDays)
        {


            // The window is anchored on the newest existing file's month rather than on today, so
            // reading starts from the latest month that has a file.
            var date = nameGenerator.getMoreRecentDate(MQFolderPath, "MqLogons*.csv");
            nameGenerator.CreateLogonsFilesNamesFromLastNDays(fromLastDays, date);
            var logonFiles = nameGenerator.FilesNamesList;
            var fieldDataList = fileReader.Read(MQFolderPath, nameGenerator.FilesNamesList);
            this._dataLogonsManager.SetDataOnDataTable(fieldDataList);
            var lastActiveUserData = this._dataLogonsManager.GetUserLastActiveData();
            var logonByMonthData = this._dataLogonsManager.GetLogonsUserByMonths();
            logonByMonthData = MqHtmlUtils.ConvertCarriageReturns(logonByMonthData, "<br/>");
            var logonData = FormatLogonsData(lastActiveUserData, logonByMonthData);
            // These three fields must be set before UpdateMultipleFieldsOnVNS, which only reads
            // them.
            var (user, date1) = _dataLogonsManager.GetUserClientLastActiveData();
            mostRecentLogonUser = user;
            mostRecentLogonDate = date1;
            logonsInfoByMonths = logonData;

            // Nothing is sent unless a record ID above zero comes back; the three fields are still
            // set on this instance either way.
            var customerProductRecordID = this._clientVNS.GetCustomerProductID(session.PublicURL(), null);
            if (customerProductRecordID > 0)
            {
                this.UpdateMultipleFieldsOnVNS(customerProductRecordID);
            }
        }

        /// <summary>
        /// Maps the stored values onto LastActiveTime, Top_Console_User and LogonsInformation, in
        /// that order, and sends all three in one UpdateMultipleFields call.
        /// </summary>
        public void UpdateMultipleFieldsOnVNS(int customerProductRecordID)
        {
            var fieldData = new List<(int, string)>
            {
                (Asset.DtsFields.LastActiveTime.ID, mostRecentLogonDate),
                (Asset.DtsFields.Top_Console_User.ID, mostRecentLogonUser),
                (Asset.DtsFields.LogonsInformation.ID, logonsInfoByMonths)
            };
            var fieldValues = GenerateFieldValueList(fieldData);
            this._clientVNS.UpdateMultipleFields(15, customerProductRecordID, fieldValues);
        }

        /// <summary>
        /// Appends the executing assembly's last write time to the product version, giving
        /// "&lt;version&gt; (HealthMon: &lt;timestamp&gt;)".
        /// </summary>
        private string GetCurrentVersion()
        {
            var result = BRAVOVIOVersion.GetVersion();
            Assembly currentAssembly = Assembly.GetExecutingAssembly();
            result += $" (HealthMon: {File.GetLastWriteTime(currentAssembly.Location)})";
            return result;
        }

        public List<FieldValue> GenerateFieldValueList(List<(int, string)> fieldData)
        {
            var fieldValueList = new List<FieldValue>();
            foreach (var (fieldID, valueToSave) in fieldData)
            {
                var fieldValue = GenerateValueToUpdate(fieldID, valueToSave);
                fieldValueList.Add(fieldValue);
            }
            return fieldValueList;
        }

        /// <summary>
        /// Builds a FieldValue with an empty GlobalID, the given field ID and the text value.
        /// </summary>
        public FieldValue GenerateValueToUpdate(int fieldID, string valueToSave)
        {
            FieldValue result = new FieldValue();

            result.GlobalID = "";
            result.ID = fieldID;
            result.Value = valueToSave;

            return result;
        }

        /// <summary>
        /// The result starts with an empty line, followed by both parts joined by one space on a
        /// second line.
        /// </summary>
        public string FormatLogonsData(string lastActiveUserData, string logonsUserByMontsData)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine($"{lastActiveUserData} {logonsUserByMontsData}");
            return sb.ToString();
        }
    }
}
