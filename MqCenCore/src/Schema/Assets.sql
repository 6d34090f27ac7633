-- An assets project's database: the fields of assets and asset types (records told apart by
-- nUsageType), the actions linked to them (tblActRes: to an asset type for templates, to an asset for
-- its actions) and the people they were allocated to (tblEmpRes).
ALTER TABLE [tblDts] ADD
    [Name] [nvarchar](255) NULL,
    [AssetType] [int] NULL,
    [nUsageType] [int] NULL,
    [Asset_Sub_status] [int] NULL,
    [Allocated_To_Person] [int] NULL,
    [ProvisioningStatus] [int] NULL,
    [ExpiryDate] [datetime] NULL,
    [Status] [int] NULL,
    [State] [int] NULL,
    [SerialNumber] [nvarchar](255) NULL,
    [ExternalID] [nvarchar](255) NULL,
    [ToDoActions] [nvarchar](MAX) NULL,
    [Submitter] [int] NULL,
    [Asset_Request_Owner] [int] NULL,
    [Asset_Request_Level_1_Approvers] [nvarchar](MAX) NULL,
    [No_Approval_Needed_Level_1] [nvarchar](MAX) NULL,
    [Asset_Request_Level_2_Approvers] [nvarchar](MAX) NULL,
    [No_Approval_Needed_Level_2] [nvarchar](MAX) NULL,
    [Asset_Request_Level_3_Approvers] [nvarchar](MAX) NULL,
    [No_Approval_Needed_Level_3] [nvarchar](MAX) NULL,
    [Asset_Request_Priority] [int] NULL,
    [Asset_Request_WorkTeam] [int] NULL,
    [Approval_Needed_For] [int] NULL,
    [Minimum_Approvers_Required] [int] NULL,
    [Allocation_Rule] [int] NULL
INSERT INTO [tblDtsFields] ([nID], [tName], [nDataType]) VALUES
    (2, 'Name', 0),
    (3, 'AssetType', 1),
    (4, 'nUsageType', 1),
    (6, 'Asset_Sub_status', 1),
    (7, 'Allocated_To_Person', 1),
    (8, 'ProvisioningStatus', 1),
    (9, 'ExpiryDate', 2),
    (10, 'Status', 1),
    (11, 'State', 1),
    (12, 'SerialNumber', 0),
    (14, 'ExternalID', 0),
    (15, 'ToDoActions', 4),
    (16, 'Submitter', 1),
    (17, 'Asset_Request_Owner', 1),
    (18, 'Asset_Request_Level_1_Approvers', 4),
    (19, 'No_Approval_Needed_Level_1', 4),
    (20, 'Asset_Request_Level_2_Approvers', 4),
    (21, 'No_Approval_Needed_Level_2', 4),
    (22, 'Asset_Request_Level_3_Approvers', 4),
    (23, 'No_Approval_Needed_Level_3', 4),
    (24, 'Asset_Request_Priority', 1),
    (25, 'Asset_Request_WorkTeam', 1),
    (26, 'Approval_Needed_For', 1),
    (27, 'Minimum_Approvers_Required', 1),
    (28, 'Allocation_Rule', 1)
GO
CREATE TABLE [tblActRes] (
    [nActID] [int] NOT NULL,
    [nResID] [int] NOT NULL
)
GO
CREATE TABLE [tblEmpRes] (
    [nEmpID] [int] NOT NULL,
    [nResID] [int] NOT NULL
)
GO
-- The fields the importers fill, and the captions the columns of import files are matched with.
ALTER TABLE [tblDts] ADD
    [AssetTag] [nvarchar](255) NULL,
    [Primary_User] [nvarchar](255) NULL,
    [WAN_Address] [nvarchar](255) NULL,
    [Source_Type] [int] NULL,
    [Source_Name] [nvarchar](255) NULL,
    [Last_Imported_Date] [datetime] NULL,
    [Last_Imported_Time] [datetime] NULL,
    [Organization] [int] NULL,
    [AssetClass] [int] NULL,
    [ExternalID_VecDiscovery] [nvarchar](255) NULL,
    [ComputerName] [nvarchar](255) NULL,
    [Source_Timestamp] [datetime] NULL,
    [OSName] [nvarchar](255) NULL,
    [OSVersion] [nvarchar](255) NULL,
    [DisableAutomations] [nvarchar](255) NULL,
    [School] [int] NULL,
    [ActivityLog] [nvarchar](MAX) NULL,
    [IP_Address] [nvarchar](255) NULL,
    [MAC_Address] [nvarchar](255) NULL,
    [OrderNumber] [nvarchar](255) NULL,
    [ManufactureDate] [datetime] NULL,
    [Source_Enrollment_Time] [datetime] NULL,
    [RecentUsers] [nvarchar](MAX) NULL,
    [Managed] [int] NULL,
    [IntegrationSource] [int] NULL,
    [Location] [int] NULL,
    [Model] [nvarchar](255) NULL,
    [Manufacturer] [nvarchar](255) NULL,
    [Google_Status] [nvarchar](255) NULL,
    [ExternalID_Excel] [nvarchar](255) NULL,
    [Notes] [nvarchar](MAX) NULL,
    [CartContainer] [int] NULL,
    [UpdatedDate] [datetime] NULL,
    [Top_Console_User] [nvarchar](255) NULL,
    [LastActiveTime] [datetime] NULL,
    [LogonsInformation] [nvarchar](MAX) NULL
INSERT INTO [tblDtsFields] ([nID], [tName], [tCaption], [nDataType], [tChoiceTable], [nChoiceTableDSType]) VALUES
    (13, 'AssetTag', 'Asset Tag', 0, NULL, NULL),
    (35, 'Primary_User', 'Primary User', 0, NULL, NULL),
    (37, 'WAN_Address', 'WAN Address', 0, NULL, NULL),
    (38, 'Source_Type', 'Source Type', 1, NULL, NULL),
    (39, 'Source_Name', 'Source Name', 0, NULL, NULL),
    (40, 'Last_Imported_Date', 'Last Imported Date', 2, NULL, NULL),
    (41, 'Last_Imported_Time', 'Last Imported Time', 2, NULL, NULL),
    (42, 'Organization', 'Organization', 1, NULL, NULL),
    (43, 'AssetClass', 'Asset Class', 1, NULL, NULL),
    (44, 'ExternalID_VecDiscovery', 'Discovery ID', 0, NULL, NULL),
    (45, 'ComputerName', 'Computer Name', 0, NULL, NULL),
    (47, 'Source_Timestamp', 'Source Timestamp', 2, NULL, NULL),
    (48, 'OSName', 'OS Name', 0, NULL, NULL),
    (49, 'OSVersion', 'OS Version', 0, NULL, NULL),
    (51, 'DisableAutomations', 'Disable Automations', 4, NULL, NULL),
    (52, 'School', 'School', 3, 'tblLocations', 1),
    (53, 'ActivityLog', 'Activity Log', 0, NULL, NULL),
    (54, 'IP_Address', 'IP Address', 0, NULL, NULL),
    (58, 'MAC_Address', 'MAC Address', 0, NULL, NULL),
    (61, 'OrderNumber', 'Order Number', 0, NULL, NULL),
    (62, 'ManufactureDate', 'Manufacture Date', 2, NULL, NULL),
    (63, 'Source_Enrollment_Time', 'Enrollment Time', 2, NULL, NULL),
    (64, 'RecentUsers', 'Recent Users', 4, NULL, NULL),
    (73, 'Managed', 'Managed', 1, NULL, NULL),
    (74, 'IntegrationSource', 'Integration Source', 1, NULL, NULL),
    (77, 'Location', 'Location', 3, 'tblLocations', 1),
    (78, 'Model', 'Model', 0, NULL, NULL),
    (79, 'Manufacturer', 'Manufacturer', 0, NULL, NULL),
    (82, 'Google_Status', 'Google Status', 0, NULL, NULL),
    (83, 'ExternalID_Excel', 'Unique ID', 0, NULL, NULL),
    (84, 'Notes', 'Notes', 0, NULL, NULL),
    (85, 'CartContainer', 'Cart', 3, 'tblLocations', 1),
    (86, 'UpdatedDate', 'Updated Date', 2, NULL, NULL),
    (87, 'Top_Console_User', 'Top Console User', 0, NULL, NULL),
    (88, 'LastActiveTime', 'Last Active Time', 2, NULL, NULL),
    (89, 'LogonsInformation', 'Logons Information', 0, NULL, NULL)
UPDATE [tblDtsFields] SET [tCaption] = 'Asset Type' WHERE [nID] = 3
UPDATE [tblDtsFields] SET [tCaption] = 'Allocated to Person' WHERE [nID] = 7
UPDATE [tblDtsFields] SET [tCaption] = 'Serial Number' WHERE [nID] = 12
GO
-- The fields the web API writes: audits and the user's confirmation, the full asset type (a choice
-- among the project's asset type records), how the asset is tracked, where it was last seen, its
-- address, the key of its acceptance mail and its class; and the records' revision as field 33,
-- which the web API counts up.
ALTER TABLE [tblDts] ADD
    [LastAudit] [datetime] NULL,
    [AuditedBy] [nvarchar](255) NULL,
    [AssetTypeFull] [int] NULL,
    [Track_As] [int] NULL,
    [Location_Latitude] [decimal](9, 6) NULL,
    [Location_Longitude] [decimal](9, 6) NULL,
    [URL] [nvarchar](255) NULL,
    [User_Confirmation] [datetime] NULL,
    [UIDAcceptAsset] [nvarchar](64) NULL,
    [Asset_Class_ID] [int] NULL
INSERT INTO [tblDtsFields] ([nID], [tName], [tCaption], [nDataType], [tChoiceTable], [nChoiceTableDSType], [tChoiceTableNameField], [tChoiceTableWhere]) VALUES
    (29, 'LastAudit', 'Last Audit', 2, NULL, NULL, NULL, NULL),
    (30, 'AuditedBy', 'Audited By', 0, NULL, NULL, NULL, NULL),
    (31, 'AssetTypeFull', 'Asset Type (full)', 3, 'tblDts', 5, 'Name', '[nUsageType] = 2'),
    (32, 'Track_As', 'Track As', 1, NULL, NULL, NULL, NULL),
    (33, 'nRevision', 'Revision', 1, NULL, NULL, NULL, NULL),
    (93, 'Location_Latitude', 'Latitude', 1, NULL, NULL, NULL, NULL),
    (34, 'Location_Longitude', 'Longitude', 1, NULL, NULL, NULL, NULL),
    (36, 'URL', 'URL', 0, NULL, NULL, NULL, NULL),
    (75, 'User_Confirmation', 'User Confirmation', 2, NULL, NULL, NULL, NULL),
    (76, 'UIDAcceptAsset', 'Acceptance Key', 0, NULL, NULL, NULL, NULL),
    (81, 'Asset_Class_ID', 'Asset Class', 1, NULL, NULL, NULL, NULL)
GO
-- The fields of the Google integration: the devices' organizational units (a text, with the units
-- as choices in tblOrganizationalUnits), the device's own values and what its admins noted on it;
-- the manufacturers and models met become choices of those fields.
ALTER TABLE [tblDts] ADD
    [Organizational_Unit] [nvarchar](255) NULL,
    [Bios_Firmware_Version] [nvarchar](255) NULL,
    [ActiveTimes] [nvarchar](MAX) NULL,
    [Manufacturer_Discovery] [nvarchar](255) NULL,
    [SerialNumber_Discovery] [nvarchar](255) NULL,
    [System_Version] [nvarchar](255) NULL,
    [IMEI_MEID] [nvarchar](255) NULL,
    [AutoUpdatesExpirationDate] [datetime] NULL,
    [ExternalAltID] [nvarchar](255) NULL,
    [ExternalLocation] [nvarchar](255) NULL,
    [ExternalUser] [nvarchar](255) NULL,
    [NeedsAttention_NotSeenRecently] [int] NULL
INSERT INTO [tblDtsFields] ([nID], [tName], [tCaption], [nDataType], [tChoiceTable], [nChoiceTableDSType]) VALUES
    (56, 'Organizational_Unit', 'Organizational Unit', 0, 'tblOrganizationalUnits', 1),
    (46, 'Bios_Firmware_Version', 'Firmware Version', 0, NULL, NULL),
    (50, 'ActiveTimes', 'Active Times', 0, NULL, NULL),
    (55, 'Manufacturer_Discovery', 'Discovered Manufacturer', 0, NULL, NULL),
    (57, 'SerialNumber_Discovery', 'Discovered Serial Number', 0, NULL, NULL),
    (59, 'System_Version', 'System Version', 0, NULL, NULL),
    (60, 'IMEI_MEID', 'IMEI/MEID', 0, NULL, NULL),
    (65, 'AutoUpdatesExpirationDate', 'Auto Updates Expiration', 2, NULL, NULL),
    (66, 'ExternalAltID', 'External Asset ID', 0, NULL, NULL),
    (67, 'ExternalLocation', 'External Location', 0, NULL, NULL),
    (68, 'ExternalUser', 'External User', 0, NULL, NULL),
    (72, 'NeedsAttention_NotSeenRecently', 'Not Seen Recently', 1, NULL, NULL)
UPDATE [tblDtsFields] SET [tChoiceTable] = 'tblManufacturers', [nChoiceTableDSType] = 1 WHERE [nID] = 79
UPDATE [tblDtsFields] SET [tChoiceTable] = 'tblModels', [nChoiceTableDSType] = 1 WHERE [nID] = 78
GO
-- What assets cost and are worth (the task service's asset maintenance): an asset type's price, the
-- asset types it is built from (its bill of materials, their IDs separated by ';'), its cost (its
-- price and theirs), its warranty and depreciation periods in months and the number and cost of its
-- assets; an asset's price, purchase date, warranty end and current value.
ALTER TABLE [tblDts] ADD
    [Price] [decimal](18, 2) NULL,
    [Required_Assets] [nvarchar](MAX) NULL,
    [Cost] [decimal](18, 2) NULL,
    [Warranty_Period] [int] NULL,
    [Depreciation_Period] [int] NULL,
    [Total_Assets] [int] NULL,
    [Total_Cost] [decimal](18, 2) NULL,
    [Purchase_Date] [datetime] NULL,
    [Warranty_Expiry_Date] [datetime] NULL,
    [Current_Value] [decimal](18, 2) NULL
INSERT INTO [tblDtsFields] ([nID], [tName], [tCaption], [nDataType]) VALUES
    (100, 'Price', 'Price', 1),
    (80, 'Required_Assets', 'Required Assets', 0),
    (101, 'Cost', 'Cost', 1),
    (102, 'Warranty_Period', 'Warranty Period', 1),
    (103, 'Depreciation_Period', 'Depreciation Period', 1),
    (104, 'Total_Assets', 'Total Assets', 1),
    (105, 'Total_Cost', 'Total Cost', 1),
    (106, 'Purchase_Date', 'Purchase Date', 2),
    (107, 'Warranty_Expiry_Date', 'Warranty Expiry Date', 2),
    (108, 'Current_Value', 'Current Value', 1)
