/*
 * Plain request and response bodies for the ServiceCore controller. Apart from GetListRequest's
 * JSON ToString, they only hold property values. List properties start as empty lists when an
 * object is constructed, so an object built without them never holds a null list. Array properties
 * have no default and stay null until set.
 */
using System.Collections.Generic;
using ServiceCensusCore.RequestEntities;

namespace ServiceCensusCore.RequestResponseEntities
{
    // The requests of the ServiceCore controller. Field values are given as "ID=value;ID=value".

    public class StandardResponse
    {
        /// <summary>
        /// GSessionDispatcher sets this true on success, together with an empty Redirect.
        /// </summary>
        public bool Result { get; set; }
        /// <summary>
        /// Empty on success; otherwise the page the browser should be sent to next.
        /// </summary>
        public string Redirect { get; set; }
        public string Message { get; set; }
    }

    public class FindDtsRecordRequest
    {
        public int ViewID { get; set; }
        /// <summary>
        /// The field IDs in which MatchKey is searched.
        /// </summary>
        public int[] SearchInFields { get; set; }
        public string MatchKey { get; set; }
        public string AdditionalWhere { get; set; }
        public int LayoutID { get; set; }
        public bool AllowPartialMatch { get; set; }
        public bool GetChoiceFieldValueAsID { get; set; }
    }

    public class DTSRecordsRequest
    {
        public int ProjectID { get; set; }
        public string FieldValues { get; set; }
        /// <summary>
        /// Starts empty, so callers can add IDs without creating the list first.
        /// </summary>
        public List<int> RecordIDs { get; set; } = new List<int>();
    }

    public class DTSRecordRequest
    {
        public int RecordID { get; set; }
        /// <summary>
        /// Starts empty, so a request built in code can name fields without creating the list.
        /// </summary>
        public List<int> FieldsToGet { get; set; } = new List<int>();
        public string Key { get; set; }
        public string ProjectIDOrName { get; set; }
    }

    public class DtsRecordAdd
    {
        /// <summary>
        /// The explicit values mean a client sending 0 gets Default and 1 gets AssetAllocation,
        /// whatever order the members are declared in.
        /// </summary>
        public enum DtsRecordAdd_Mode
        {
            Default = 0,
            AssetAllocation = 1
        }

        public string FieldValues { get; set; }
        public bool AddIfNoOpenRecord { get; set; }
        public DtsRecordAdd_Mode Mode { get; set; }
    }

    public class AddAssetItems
    {
        /// <summary>The values of every asset, "ID=value&amp;ID=value".</summary>
        public string CommonFieldVals { get; set; }
        /// <summary>
        /// The fields whose values UniqueFieldVals gives separately for each asset.
        /// </summary>
        public List<FieldSimple> UniqueFields { get; set; } = new List<FieldSimple>();
        /// <summary>A line for each asset, its unique fields' values separated by commas.</summary>
        public string UniqueFieldVals { get; set; }
    }

    public class DtsRecordBatchRequest
    {
        public string Project { get; set; }
        public int UserID { get; set; }
        public int[] RecordIDs { get; set; }
    }

    public class GetListRequest
    {
        public int QueryID { get; set; }
        public int LayoutID { get; set; }
        public int SortID { get; set; }
        public int Offset { get; set; }
        public int Limit { get; set; }
        public int FieldTemplate { get; set; }

        /// <summary>
        /// Serializes the whole request with VNString.JSON_Serialize, so converting it to a string
        /// shows every paging and layout value.
        /// </summary>
        public override string ToString()
        {
            return MqUtilsNET.VNString.JSON_Serialize(this);
        }
    }

    public class CIORequest
    {
        public int CIOOption { get; set; }
        public int ProjectID { get; set; }
        /// <summary>
        /// Record IDs are carried as strings here, unlike the int lists of the other requests.
        /// </summary>
        public List<string> AltRecordIDs { get; set; } = new List<string>();
        public int DoApply { get; set; }
        public int ActionOnAssignmentLimit { get; set; }
        public int AssignTo { get; set; }
        public int ViewID { get; set; }
        public string FieldValues { get; set; }
    }

    public class DTSAssetsRequest
    {
        public List<string> Values { get; set; } = new List<string>();
        public string CheckOption { get; set; }
    }

    public class DeviceMonitorRequest
    {
        public string Device { get; set; }
        public string User { get; set; }
        /// <summary>
        /// Decimal keeps the coordinates exactly as sent, with no binary floating-point rounding.
        /// </summary>
        public decimal LocationLatitude { get; set; }
        public decimal LocationLongitude { get; set; }
    }

    public class GetDataRequest
    {
        public int ProjID { get; set; }
        public string Srch { get; set; }
        public int[] SrchFlds { get; set; }
        public int ViewID { get; set; }
        public int QueryID { get; set; }
        public bool AllowPartialMatch { get; set; }
    }

    public class ExcelValidatorRequest
    {
        public string ExcelFile { get; set; }
        public int ConfigurationID { get; set; }
    }

    public class DTSSubRecordRequest
    {
        public string FieldValues { get; set; }
        public int RecordID { get; set; }
        public int SubRecordID { get; set; }
    }

    public class BatchAction
    {
        /// <summary>
        /// String IDs, unlike the int arrays in DtsRecordBatchRequest.
        /// </summary>
        public string[] RecordIDs { get; set; }
    }
}

namespace ServiceCensusCore.RequestResponseEntities.ResponseEntities
{
    public class RecData
    {
        /// <summary>
        /// Lower-case property names, unlike the other entities in this document.
        /// </summary>
        public int numRecsFound { get; set; }
        public int id { get; set; }
        public string xml { get; set; }
    }

    public class AddAssetsResponse
    {
        /// <summary>
        /// An error message paired with the field values that produced it.
        /// </summary>
        public class AddAssetResult
        {
            public string ErrorMsg { get; set; }
            public string FailedVals { get; set; }
        }

        /// <summary>
        /// Has no initializer, so it stays null until it is assigned.
        /// </summary>
        public List<AddAssetResult> Errors { get; set; }
    }
}
