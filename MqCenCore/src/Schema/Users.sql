-- A users project's database (the session's users data store): the accounts in tblUser (one column
-- for each field), their employment (tblUser_Employment, by the account's nID) and the user groups.
CREATE TABLE [tblUser] (
    [nID] [int] NOT NULL,
    [ExternalID] [nvarchar](255) NULL,
    [Employment_Status] [int] NULL,
    [ExternalID_PowerSchool] [nvarchar](255) NULL,
    [ExternalID_Excel] [nvarchar](255) NULL,
    [ExternalID_OneRoster] [nvarchar](255) NULL,
    [Can_Log_In] [int] NULL,
    [IDWithinOrganization_EmployeeID_StudentID] [nvarchar](255) NULL,
    [Email_1] [nvarchar](255) NULL,
    [Full_Name] [nvarchar](255) NULL,
    [UserName] [nvarchar](255) NULL,
    [First_Name] [nvarchar](255) NULL,
    [Last_Name] [nvarchar](255) NULL,
    [Category] [int] NULL,
    [Groups] [nvarchar](MAX) NULL,
    [Email_2] [nvarchar](255) NULL,
    [UserName_Alt] [nvarchar](255) NULL,
    [Organization] [int] NULL,
    [Email_3] [nvarchar](255) NULL,
    [Email_4] [nvarchar](255) NULL,
    [Email_5] [nvarchar](255) NULL,
    [End_Date] [datetime] NULL,
    [End_Time] [time] NULL,
    [Security_Type] [int] NULL,
    CONSTRAINT [PK_tblUser] PRIMARY KEY ([nID])
)
INSERT INTO [tblDtsFields] ([nID], [tName], [nDataType]) VALUES
    (2, 'ExternalID', 0),
    (3, 'Employment_Status', 1),
    (4, 'ExternalID_PowerSchool', 0),
    (5, 'ExternalID_Excel', 0),
    (6, 'ExternalID_OneRoster', 0),
    (8, 'Can_Log_In', 1),
    (14, 'IDWithinOrganization_EmployeeID_StudentID', 0),
    (15, 'Email_1', 0),
    (16, 'Full_Name', 0),
    (17, 'UserName', 0),
    (18, 'First_Name', 0),
    (19, 'Last_Name', 0),
    (22, 'Category', 3),
    (35, 'Groups', 4),
    (36, 'Email_2', 0),
    (37, 'UserName_Alt', 0),
    (39, 'Organization', 1),
    (44, 'Email_3', 0),
    (45, 'Email_4', 0),
    (46, 'Email_5', 0),
    (50, 'End_Date', 2),
    (51, 'End_Time', 0),
    (52, 'Security_Type', 1)
GO
CREATE TABLE [tblUser_Employment] (
    [nID] [int] NOT NULL,
    [End_Date] [datetime] NULL,
    [End_Time] [time] NULL,
    [Employment_Status] [int] NULL,
    CONSTRAINT [PK_tblUser_Employment] PRIMARY KEY ([nID])
)
GO
CREATE TABLE [tblGroups] (
    [nID] [int] NOT NULL,
    [tName] [varchar](255) NOT NULL,
    CONSTRAINT [PK_tblGroups] PRIMARY KEY ([nID])
)
INSERT INTO [tblGroups] ([nID], [tName]) VALUES (1, 'Users'), (2, 'Employees'), (3, 'Teachers'), (4, 'Students')
GO
ALTER TABLE [tblUser] ADD
    [Location] [int] NULL
INSERT INTO [tblDtsFields] ([nID], [tName], [nDataType], [tChoiceTable], [nChoiceTableDSType]) VALUES
    (12, 'Location', 3, 'tblLocations', 5)
GO
CREATE TABLE [tblLocations] (
    [nID] [int] NOT NULL,
    [nChoiceID] [int] NULL,
    [tName] [varchar](255) NULL,
    CONSTRAINT [PK_tblLocations] PRIMARY KEY ([nID])
)
GO
-- The program's features that each group's users may use.
CREATE TABLE [tblGroupFeatures] (
    [nGroupID] [int] NOT NULL,
    [nFeatureID] [int] NOT NULL,
    [tFeatureName] [varchar](255) NULL
)
