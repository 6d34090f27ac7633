/*
 * Wraps one record of the assets project and gives the program typed access to an asset's fields,
 * plus two writes on it. An Asset is made from a DtsRecord, from a project and ID (which builds
 * that record first), or from a row of the main table. In the row case no record is kept, and only
 * seven values are taken from the row. DtsFields pairs each field's number with its column name.
 * The same names go to DtsRecord calls and are put into SQL in AssetMaintenance, so they must
 * match the table's columns. The writing methods log first, then save through the asset's record,
 * which is made when first needed and remade when the ID no longer matches it.
 */
using System.Data;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// An asset: a record of the assets project with the usage type Asset. Its values are read when it
    /// is made; changing them changes this object only, the methods write to the record.
    /// </summary>
    public class Asset : AssetBase
    {
        /// <summary>
        /// Column name of the record ID, the same text as DtsFields.ID's name; used where a row or
        /// a query needs the ID column by name, as in the row constructor and the SQL of
        /// AssetMaintenance.
        /// </summary>
        public const string FLD_ID = "nID";

        /// <summary>
        /// What a record of the assets project is (the nUsageType field).
        /// </summary>
        public enum UsageEnum
        {
            /// <summary>
            /// Stored in nUsageType as this number: ComputerCartCollection selects rows with 1 and
            /// SetAssetTypeCost rows with 2, so assets and asset types share one table and this
            /// field tells them apart.
            /// </summary>
            Asset = 1,
            AssetType = 2
        }

        /// <summary>
        /// Where an asset is in its life cycle of actions: queued for deprovisioning when taken from
        /// its user, then deprovisioning until its actions are done.
        /// </summary>
        public enum ProvisioningStatus
        {
            /// <summary>
            /// These numbers are what the ProvisioningStatus field holds, because
            /// SetProvisioningStatus casts the value to int; renumbering would change the meaning
            /// of records already saved.
            /// </summary>
            None = 0,
            /// <summary>
            /// Written by Deallocate, so a freshly deallocated asset holds 1 in the field.
            /// </summary>
            Queued = 1,
            Provisioning = 2,
            Provisioned = 3,
            Deprovisioning = 4,
            Deprovisioned = 5
        }

        /// <summary>
        /// What checking an asset out does when its person already has one of its type.
        /// </summary>
        public enum ActionOnAssignmentLimitEnum
        {
            Allow = 0,
            Warn = 1,
            Refuse = 2
        }

        /// <summary>
        /// The asset type records that the program itself refers to.
        /// </summary>
        public enum AssetTypes
        {
            /// <summary>
            /// Compared as a number with the AssetType field: ComputerCartCollection treats assets
            /// whose AssetType equals this value as carts.
            /// </summary>
            Container = 1
        }

        /// <summary>
        /// IDs of the Status field's choices.
        /// </summary>
        public enum StatusAsInt
        {
            /// <summary>
            /// Only these three of the field's choices have names here; any other choice ID has no
            /// member in this enum.
            /// </summary>
            LOST = 4,
            RETIRED = 5,
            VERIFY = 6
        }

        /// <summary>
        /// StatusLifeCycle.Lost and StatusAsInt.LOST both carry 4, so the two enums give separate
        /// names to the same number.
        /// </summary>
        public enum StatusLifeCycle
        {
            InRepair = 3,
            Lost = 4
        }

        public enum StateAsInt
        {
            ACTIVE = 1
        }

        public enum NotSeenRecentlyAsInt
        {
            YES = 1
        }

        /// <summary>
        /// The automations an asset can be kept out of (the DisableAutomations field).
        /// </summary>
        public enum DisableAutomation
        {
            /// <summary>
            /// Each number is the ID of one of the DisableAutomations field's choices, so
            /// renumbering would change which automation a saved value refers to.
            /// </summary>
            CharacterReplace = 1,
            Validation = 2,
            NameChange = 3
        }

        /// <summary>
        /// The actions that can be asked for on a managed device (the ToDoActions field).
        /// </summary>
        public enum Action
        {
            different_model_replacement = 1,
            retiring_device = 2,
            same_model_replacement = 3,
            upgrade_transfer = 4,
            disable = 5,
            reenable = 6,
            remote_powerwash = 7,
            wipe_users = 8,
            reboot = 9
        }

        /// <summary>
        /// A device's status as Google names it (the Google_Status field).
        /// </summary>
        public static class GoogleStatus
        {
            /// <summary>
            /// Kept as a constant so every check of Google_Status against this state uses the same
            /// text.
            /// </summary>
            public const string DEPROVISIONED = "DEPROVISIONED";
        }

        /// <summary>
        /// Each entry pairs a field's number with its column name. The names are passed to
        /// DtsRecord calls and, in AssetMaintenance, bracketed into SQL, so a renamed column must
        /// be renamed here too.
        /// </summary>
        public static class DtsFields
        {
            /// <summary>
            /// The same column as FLD_ID.
            /// </summary>
            public static readonly DeclaredDtsField ID = new DeclaredDtsField(1, "nID");
            public static readonly DeclaredDtsField Name = new DeclaredDtsField(2, "Name");
            public static readonly DeclaredDtsField AssetType = new DeclaredDtsField(3, "AssetType");
            public static readonly DeclaredDtsField UsageType = new DeclaredDtsField(4, "nUsageType");
            public static readonly DeclaredDtsField Asset_Sub_status = new DeclaredDtsField(6, "Asset_Sub_status");
            /// <summary>
            /// Given to AssetBase by the record constructor; Deallocate writes null to it, and
            /// AssetMaintenance treats only values above 0 as an allocation.
            /// </summary>
            public static readonly DeclaredDtsField Allocated_To_Person = new DeclaredDtsField(7, "Allocated_To_Person");
            /// <summary>
            /// Holds the int of a ProvisioningStatus value, written by SetProvisioningStatus and by
            /// Deallocate.
            /// </summary>
            public static readonly DeclaredDtsField ProvisioningStatus = new DeclaredDtsField(8, "ProvisioningStatus");
            public static readonly DeclaredDtsField ExpiryDate = new DeclaredDtsField(9, "ExpiryDate");
            public static readonly DeclaredDtsField Status = new DeclaredDtsField(10, "Status");
            public static readonly DeclaredDtsField State = new DeclaredDtsField(11, "State");
            public static readonly DeclaredDtsField SerialNumber = new DeclaredDtsField(12, "SerialNumber");
            public static readonly DeclaredDtsField AssetTag = new DeclaredDtsField(13, "AssetTag");
            public static readonly DeclaredDtsField ExternalID = new DeclaredDtsField(14, "ExternalID");
            public static readonly DeclaredDtsField ToDoActions = new DeclaredDtsField(15, "ToDoActions");
            public static readonly DeclaredDtsField Submitter = new DeclaredDtsField(16, "Submitter");
            public static readonly DeclaredDtsField Asset_Request_Owner = new DeclaredDtsField(17, "Asset_Request_Owner");
            public static readonly DeclaredDtsField Asset_Request_Level_1_Approvers = new DeclaredDtsField(18, "Asset_Request_Level_1_Approvers");
            public static readonly DeclaredDtsField No_Approval_Needed_Level_1 = new DeclaredDtsField(19, "No_Approval_Needed_Level_1");
            public static readonly DeclaredDtsField Asset_Request_Level_2_Approvers = new DeclaredDtsField(20, "Asset_Request_Level_2_Approvers");
            public static readonly DeclaredDtsField No_Approval_Needed_Level_2 = new DeclaredDtsField(21, "No_Approval_Needed_Level_2");
            public static readonly DeclaredDtsField Asset_Request_Level_3_Approvers = new DeclaredDtsField(22, "Asset_Request_Level_3_Approvers");
            public static readonly DeclaredDtsField No_Approval_Needed_Level_3 = new DeclaredDtsField(23, "No_Approval_Needed_Level_3");
            public static readonly DeclaredDtsField Asset_Request_Priority = new DeclaredDtsField(24, "Asset_Request_Priority");
            public static readonly DeclaredDtsField Asset_Request_WorkTeam = new DeclaredDtsField(25, "Asset_Request_WorkTeam");
            public static readonly DeclaredDtsField Approval_Needed_For = new DeclaredDtsField(26, "Approval_Needed_For");
            public static readonly DeclaredDtsField Minimum_Approvers_Required = new DeclaredDtsField(27, "Minimum_Approvers_Required");
            public static readonly DeclaredDtsField Allocation_Rule = new DeclaredDtsField(28, "Allocation_Rule");
            public static readonly DeclaredDtsField LastAudit = new DeclaredDtsField(29, "LastAudit");
            public static readonly DeclaredDtsField AuditedBy = new DeclaredDtsField(30, "AuditedBy");
            public static readonly DeclaredDtsField AssetTypeFull = new DeclaredDtsField(31, "AssetTypeFull");
            public static readonly DeclaredDtsField Track_As = new DeclaredDtsField(32, "Track_As");
            public static readonly DeclaredDtsField Location_Latitude = new DeclaredDtsField(93, "Location_Latitude");
            public static readonly DeclaredDtsField Location_Longitude = new DeclaredDtsField(34, "Location_Longitude");
            public static readonly DeclaredDtsField Primary_User = new DeclaredDtsField(35, "Primary_User");
            public static readonly DeclaredDtsField URL = new DeclaredDtsField(36, "URL");
            public static readonly DeclaredDtsField WAN_Address = new DeclaredDtsField(37, "WAN_Address");
            public static readonly DeclaredDtsField Source_Type = new DeclaredDtsField(38, "Source_Type");
            public static readonly DeclaredDtsField Source_Name = new DeclaredDtsField(39, "Source_Name");
            public static readonly DeclaredDtsField Last_Imported_Date = new DeclaredDtsField(40, "Last_Imported_Date");
            public static readonly DeclaredDtsField Last_Imported_Time = new DeclaredDtsField(41, "Last_Imported_Time");
            /// <summary>
            /// SetAssigneeOrganizationalContext_AssetsOrUsersChangedSince copies the allocated
            /// user's organization here when it differs.
            /// </summary>
            public static readonly DeclaredDtsField Organization = new DeclaredDtsField(42, "Organization");
            public static readonly DeclaredDtsField AssetClass = new DeclaredDtsField(43, "AssetClass");
            public static readonly DeclaredDtsField ExternalID_VecDiscovery = new DeclaredDtsField(44, "ExternalID_VecDiscovery");
            public static readonly DeclaredDtsField ComputerName = new DeclaredDtsField(45, "ComputerName");
            public static readonly DeclaredDtsField Bios_Firmware_Version = new DeclaredDtsField(46, "Bios_Firmware_Version");
            public static readonly DeclaredDtsField Source_Timestamp = new DeclaredDtsField(47, "Source_Timestamp");
            public static readonly DeclaredDtsField OSName = new DeclaredDtsField(48, "OSName");
            public static readonly DeclaredDtsField OSVersion = new DeclaredDtsField(49, "OSVersion");
            public static readonly DeclaredDtsField ActiveTimes = new DeclaredDtsField(50, "ActiveTimes");
            public static readonly DeclaredDtsField DisableAutomations = new DeclaredDtsField(51, "DisableAutomations");
            public static readonly DeclaredDtsField School = new DeclaredDtsField(52, "School");
            public static readonly DeclaredDtsField ActivityLog = new DeclaredDtsField(53, "ActivityLog");
            public static readonly DeclaredDtsField IP_Address = new DeclaredDtsField(54, "IP_Address");
            public static readonly DeclaredDtsField Manufacturer_Discovery = new DeclaredDtsField(55, "Manufacturer_Discovery");
            public static readonly DeclaredDtsField Organizational_Unit = new DeclaredDtsField(56, "Organizational_Unit");
            public static readonly DeclaredDtsField SerialNumber_Discovery = new DeclaredDtsField(57, "SerialNumber_Discovery");
            public static readonly DeclaredDtsField MAC_Address = new DeclaredDtsField(58, "MAC_Address");
            public static readonly DeclaredDtsField System_Version = new DeclaredDtsField(59, "System_Version");
            public static readonly DeclaredDtsField IMEI_MEID = new DeclaredDtsField(60, "IMEI_MEID");
            public static readonly DeclaredDtsField OrderNumber = new DeclaredDtsField(61, "OrderNumber");
            public static readonly DeclaredDtsField ManufactureDate = new DeclaredDtsField(62, "ManufactureDate");
            public static readonly DeclaredDtsField Source_Enrollment_Time = new DeclaredDtsField(63, "Source_Enrollment_Time");
            public static readonly DeclaredDtsField RecentUsers = new DeclaredDtsField(64, "RecentUsers");
            public static readonly DeclaredDtsField AutoUpdatesExpirationDate = new DeclaredDtsField(65, "AutoUpdatesExpirationDate");
            public static readonly DeclaredDtsField ExternalAltID = new DeclaredDtsField(66, "ExternalAltID");
            public static readonly DeclaredDtsField ExternalLocation = new DeclaredDtsField(67, "ExternalLocation");
            public static readonly DeclaredDtsField ExternalUser = new DeclaredDtsField(68, "ExternalUser");
            public static readonly DeclaredDtsField LocationMainTab = new DeclaredDtsField(69, "LocationMainTab");
            public static readonly DeclaredDtsField Allocated_To_Person_RequestTab = new DeclaredDtsField(70, "Allocated_To_Person_RequestTab");
            public static readonly DeclaredDtsField Allocated_To_Person_MainTab = new DeclaredDtsField(71, "Allocated_To_Person_MainTab");
            public static readonly DeclaredDtsField NeedsAttention_NotSeenRecently = new DeclaredDtsField(72, "NeedsAttention_NotSeenRecently");
            public static readonly DeclaredDtsField Managed = new DeclaredDtsField(73, "Managed");
            /// <summary>
            /// Handed to AssetBase by the record constructor together with Allocated_To_Person.
            /// </summary>
            public static readonly DeclaredDtsField IntegrationSource = new DeclaredDtsField(74, "IntegrationSource");
            public static readonly DeclaredDtsField User_Confirmation = new DeclaredDtsField(75, "User_Confirmation");
            public static readonly DeclaredDtsField UIDAcceptAsset = new DeclaredDtsField(76, "UIDAcceptAsset");
            /// <summary>
            /// Read as an integer by ComputerCartCollection to give each cart its location.
            /// </summary>
            public static readonly DeclaredDtsField Location = new DeclaredDtsField(77, "Location");
            public static readonly DeclaredDtsField Model = new DeclaredDtsField(78, "Model");
            public static readonly DeclaredDtsField Manufacturer = new DeclaredDtsField(79, "Manufacturer");
            /// <summary>
            /// IDs of asset types separated by ';', the bill of materials whose prices
            /// SetAssetTypeCost adds to an asset type's own price.
            /// </summary>
            public static readonly DeclaredDtsField Required_Assets = new DeclaredDtsField(80, "Required_Assets");
            public static readonly DeclaredDtsField Asset_Class_ID = new DeclaredDtsField(81, "Asset_Class_ID");
            public static readonly DeclaredDtsField Google_Status = new DeclaredDtsField(82, "Google_Status");
            public static readonly DeclaredDtsField ExternalID_Excel = new DeclaredDtsField(83, "ExternalID_Excel");
            public static readonly DeclaredDtsField Notes = new DeclaredDtsField(84, "Notes");
            public static readonly DeclaredDtsField CartContainer = new DeclaredDtsField(85, "CartContainer");
            public static readonly DeclaredDtsField UpdatedDate = new DeclaredDtsField(86, "UpdatedDate");
            public static readonly DeclaredDtsField Top_Console_User = new DeclaredDtsField(87, "Top_Console_User");
            public static readonly DeclaredDtsField LastActiveTime = new DeclaredDtsField(88, "LastActiveTime");
            public static readonly DeclaredDtsField LogonsInformation = new DeclaredDtsField(89, "LogonsInformation");
            // What assets cost and are worth: an asset type's price, cost, warranty and depreciation
            // periods (months) and the totals of its assets; an asset's price, purchase date,
            // warranty end and current value.
            public static readonly DeclaredDtsField Price = new DeclaredDtsField(100, "Price");
            /// <summary>
            /// Set by SetAssetTypeCost to an asset type's price plus the prices of its
            /// Required_Assets, and only when the stored value differs or is null.
            /// </summary>
            public static readonly DeclaredDtsField Cost = new DeclaredDtsField(101, "Cost");
            public static readonly DeclaredDtsField Warranty_Period = new DeclaredDtsField(102, "Warranty_Period");
            public static readonly DeclaredDtsField Depreciation_Period = new DeclaredDtsField(103, "Depreciation_Period");
            public static readonly DeclaredDtsField Total_Assets = new DeclaredDtsField(104, "Total_Assets");
            public static readonly DeclaredDtsField Total_Cost = new DeclaredDtsField(105, "Total_Cost");
            public static readonly DeclaredDtsField Purchase_Date = new DeclaredDtsField(106, "Purchase_Date");
            public static readonly DeclaredDtsField Warranty_Expiry_Date = new DeclaredDtsField(107, "Warranty_Expiry_Date");
            public static readonly DeclaredDtsField Current_Value = new DeclaredDtsField(108, "Current_Value");
        }

        /// <summary>
        /// Null when the asset was built from a row. DtsRecAsset makes a record for the current ID
        /// on first use, keeps it here, and makes a new one when ID no longer matches. For example,
        /// an asset read from a row with ID 42 gets a record for 42 on its first write.
        /// </summary>
        private DtsRecord _record;

        public Asset(DtsRecord record) : base(record, DtsFields.Allocated_To_Person, DtsFields.IntegrationSource)
        {
            // Kept so DtsRecAsset reuses this record while its ID matches, instead of making
            // another.
            _record = record;
            Project = record.Project;
            ToDoActions = record.GetFieldValueS(DtsFields.ToDoActions);
        }

        /// <summary>
        /// Builds a record for the ID in the project's session and passes it to the record
        /// constructor, so the asset holds that record from the start.
        /// </summary>
        public Asset(VNProject assetsProject, int id) : this(new DtsRecord(assetsProject.Session, assetsProject, id))
        {
        }

        /// <summary>
        /// From a row of the assets project's main table.
        /// </summary>
        public Asset(VNProject assetsProject, DataRow row) : base(assetsProject)
        {
            // No record is kept here, so the first write makes one through DtsRecAsset. Only the
            // seven columns read below come from the row: ID, AssetType and AllocatedToPerson as
            // integers through GetL, the others as text through Get.
            Project = assetsProject;
            ID = VNDataRow.GetL(row, FLD_ID);
            Name = VNDataRow.Get(row, DtsFields.Name.Name);
            AssetType = VNDataRow.GetL(row, DtsFields.AssetType.Name);
            AllocatedToPerson = VNDataRow.GetL(row, DtsFields.Allocated_To_Person.Name);
            SerialNumber = VNDataRow.Get(row, DtsFields.SerialNumber.Name);
            ExternalID = VNDataRow.Get(row, DtsFields.ExternalID.Name);
            ToDoActions = VNDataRow.Get(row, DtsFields.ToDoActions.Name);
        }

        /// <summary>
        /// Set by every constructor; DtsRecAsset and Actions use its Session.
        /// </summary>
        public VNProject Project { get; }
        /// <summary>
        /// Changing it changes this object only; no method here writes it back to the record.
        /// </summary>
        public string ToDoActions { get; set; }

        /// <summary>
        /// The asset's record (that of its ID).
        /// </summary>
        public DtsRecord DtsRecAsset => _record != null && _record.ID == ID ? _record : (_record = new DtsRecord(Project.Session, Project, ID));

        /// <summary>
        /// The actions queued for the asset (linked to it in tblActRes).
        /// </summary>
        public VNActionCollection Actions
        {
            // Each read makes and loads a new collection, so it queries again every time; keep it
            // in a local variable to use it more than once.
            get
            {
                VNActionCollection actions = new VNActionCollection(Project.Session);
                actions.LoadForResource(ID);
                return actions;
            }
        }

        /// <summary>
        /// Logs first, then writes the status as its int to the record from DtsRecAsset
        /// (Deprovisioning is stored as 4), and returns what UpdateField returns.
        /// </summary>
        public bool SetProvisioningStatus(ProvisioningStatus status)
        {
            MqEventLog.LogInformation("The provisioning status of the asset " + ID + " becomes " + status);
            return DtsRecAsset.UpdateField(DtsFields.ProvisioningStatus, (int)status);
        }

        /// <summary>
        /// Takes the asset from its user and queues it for deprovisioning; the link to the user in
        /// tblEmpRes stays, so the deprovisioning can still be followed for him.
        /// </summary>
        public bool Deallocate()
        {
            // Logged before AllocatedToPerson is cleared, so the message still names the user.
            MqEventLog.LogInformation("Deallocating the asset " + ID + " from the user " + AllocatedToPerson);
            // The two changes are added to the values the record gives to save, so one Update call
            // writes them together.
            FieldValueCollection values = DtsRecAsset.FieldValuesToSave();
            // Null, not 0, clears the field; AssetMaintenance only looks at assets whose value is
            // above 0.
            values.Add(DtsFields.Allocated_To_Person, null);
            values.Add(DtsFields.ProvisioningStatus, (int)ProvisioningStatus.Queued);
            // The in-memory value becomes 0 to match the cleared field, before the save is made.
            AllocatedToPerson = 0;
            return DtsRecAsset.Update(values);
        }
    }
}
