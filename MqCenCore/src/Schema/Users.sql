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
    [tShowInSummary] [varchar](10) NULL,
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
-- The fields the importers fill, and the captions the columns of import files are matched with.
ALTER TABLE [tblUser] ADD
    [Authentication] [int] NULL,
    [Last_Imported_Date] [datetime] NULL,
    [Last_Imported_Time] [datetime] NULL,
    [IntegrationSource] [int] NULL,
    [Location] [int] NULL,
    [Lunch_ID] [nvarchar](255) NULL,
    [Grade_Level] [nvarchar](50) NULL,
    [Homeroom_Teacher] [int] NULL,
    [DisplayPic] [nvarchar](255) NULL,
    [Country] [nvarchar](255) NULL,
    [StateProv] [nvarchar](255) NULL,
    [Department] [int] NULL,
    [PostalCode] [nvarchar](50) NULL,
    [City] [nvarchar](255) NULL,
    [StreetAddress_1] [nvarchar](255) NULL,
    [Phone_1] [nvarchar](50) NULL,
    [Phone_2] [nvarchar](50) NULL,
    [Phone_3] [nvarchar](50) NULL,
    [JobTitle] [int] NULL,
    [LastLogonTime] [datetime] NULL,
    [Comments] [nvarchar](MAX) NULL,
    [Organizational_Unit] [nvarchar](255) NULL,
    [Supervisor] [int] NULL,
    [Gender] [nvarchar](50) NULL,
    [Email_ContactTab] [nvarchar](255) NULL,
    [Email_InfoTab] [nvarchar](255) NULL,
    [Email_UserInfoTab] [nvarchar](255) NULL
INSERT INTO [tblDtsFields] ([nID], [tName], [tCaption], [nDataType], [tChoiceTable], [nChoiceTableDSType], [tChoiceTableWhere]) VALUES
    (7, 'Authentication', 'Authentication', 1, NULL, NULL, NULL),
    (9, 'Last_Imported_Date', 'Last Imported Date', 2, NULL, NULL, NULL),
    (10, 'Last_Imported_Time', 'Last Imported Time', 2, NULL, NULL, NULL),
    (11, 'IntegrationSource', 'Integration Source', 1, NULL, NULL, NULL),
    (12, 'Location', 'Location', 3, 'tblLocations', 1, NULL),
    (13, 'Lunch_ID', 'Lunch ID', 0, NULL, NULL, NULL),
    (20, 'Grade_Level', 'Grade Level', 0, NULL, NULL, NULL),
    (21, 'Homeroom_Teacher', 'Homeroom Teacher', 1, NULL, NULL, NULL),
    (23, 'DisplayPic', 'Display Picture', 0, NULL, NULL, NULL),
    (25, 'Country', 'Country', 0, NULL, NULL, NULL),
    (26, 'StateProv', 'State', 0, NULL, NULL, NULL),
    (27, 'Department', 'Department', 3, 'tblRoles', 2, '[nType] = 1'),
    (28, 'PostalCode', 'Postal Code', 0, NULL, NULL, NULL),
    (29, 'City', 'City', 0, NULL, NULL, NULL),
    (30, 'StreetAddress_1', 'Street Address', 0, NULL, NULL, NULL),
    (31, 'Phone_1', 'Phone 1', 0, NULL, NULL, NULL),
    (32, 'Phone_2', 'Phone 2', 0, NULL, NULL, NULL),
    (33, 'Phone_3', 'Phone 3', 0, NULL, NULL, NULL),
    (34, 'JobTitle', 'Job Title', 3, 'tblRoles', 2, '[nType] = 2'),
    (38, 'LastLogonTime', 'Last Logon Time', 2, NULL, NULL, NULL),
    (40, 'Comments', 'Comments', 0, NULL, NULL, NULL),
    (41, 'Organizational_Unit', 'Organizational Unit', 0, NULL, NULL, NULL),
    (42, 'Supervisor', 'Supervisor', 1, NULL, NULL, NULL),
    (43, 'Gender', 'Gender', 0, NULL, NULL, NULL),
    (47, 'Email_ContactTab', 'Contact Email', 0, NULL, NULL, NULL),
    (48, 'Email_InfoTab', 'Info Email', 0, NULL, NULL, NULL),
    (49, 'Email_UserInfoTab', 'User Info Email', 0, NULL, NULL, NULL)
UPDATE [tblDtsFields] SET [tCaption] = 'Unique ID' WHERE [nID] = 5
UPDATE [tblDtsFields] SET [tCaption] = 'ID Within Organization' WHERE [nID] = 14
UPDATE [tblDtsFields] SET [tCaption] = 'Email 1' WHERE [nID] = 15
UPDATE [tblDtsFields] SET [tCaption] = 'Full Name' WHERE [nID] = 16
UPDATE [tblDtsFields] SET [tCaption] = 'User Name' WHERE [nID] = 17
UPDATE [tblDtsFields] SET [tCaption] = 'First Name' WHERE [nID] = 18
UPDATE [tblDtsFields] SET [tCaption] = 'Last Name' WHERE [nID] = 19
UPDATE [tblDtsFields] SET [tCaption] = 'Category', [tChoiceTable] = 'tblCategories', [nChoiceTableDSType] = 2 WHERE [nID] = 22
UPDATE [tblDtsFields] SET [tCaption] = 'Groups', [tChoiceTable] = 'tblGroups', [nChoiceTableDSType] = 2 WHERE [nID] = 35
GO
-- The users' departments (nType 1) and jobs (nType 2).
CREATE TABLE [tblRoles] (
    [nID] [int] NOT NULL,
    [tName] [nvarchar](255) NOT NULL,
    [nType] [int] NOT NULL,
    [nStatus] [int] NULL,
    CONSTRAINT [PK_tblRoles] PRIMARY KEY ([nID])
)
GO
-- The users' categories (UserAccount.CategoryEnum).
CREATE TABLE [tblCategories] (
    [nID] [int] NOT NULL,
    [tName] [nvarchar](255) NOT NULL,
    CONSTRAINT [PK_tblCategories] PRIMARY KEY ([nID])
)
INSERT INTO [tblCategories] ([nID], [tName]) VALUES (1, 'Student'), (2, 'Employee'), (3, 'Teacher'), (4, 'Admin')
GO
-- The choice tables of the users database.
CREATE TABLE [tblDtsFieldValueTables] (
    [tSourceTableName] [varchar](255) NOT NULL,
    [nDSType] [int] NOT NULL,
    [tCaption] [varchar](255) NULL
)
INSERT INTO [tblDtsFieldValueTables] ([tSourceTableName], [nDSType], [tCaption]) VALUES ('tblCategories', 2, 'Categories'), ('tblRoles', 2, 'Roles'), ('tblGroups', 2, 'Groups')
GO
-- The program's features that each group's users may use.
CREATE TABLE [tblGroupFeatures] (
    [nGroupID] [int] NOT NULL,
    [nFeatureID] [int] NOT NULL,
    [tFeatureName] [varchar](255) NULL
)
GO
-- A user not seen recently (see UserMaintenance), an organization's KPIs, and the mark of the sample
-- records (see SampleData).
ALTER TABLE [tblUser] ADD
    [NeedsAttention_NotSeenRecently] [int] NULL,
    [Number_Of_Users] [int] NULL,
    [Number_Of_Assets] [int] NULL,
    [SampleData] [int] NULL
INSERT INTO [tblDtsFields] ([nID], [tName], [tCaption], [nDataType]) VALUES
    (53, 'NeedsAttention_NotSeenRecently', 'Not Seen Recently', 1),
    (54, 'Number_Of_Users', 'Number of Users', 1),
    (55, 'Number_Of_Assets', 'Number of Assets', 1)
