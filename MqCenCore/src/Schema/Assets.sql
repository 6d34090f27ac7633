-- An assets project's database: the fields of assets and asset types (records told apart by
-- nUsageType), the actions linked to them (tblActRes: to an asset type for templates, to an asset for
-- its actions) and the people they were allocated to (tblEmpRes).
ALTER TABLE [tblDts] ADD
    [Name] [nvarchar](255) NULL,
    [AssetType] [int] NULL,
    [nUsageType] [int] NULL,
    [tShowInSummary] [varchar](10) NULL,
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
    (5, 'tShowInSummary', 0),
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
