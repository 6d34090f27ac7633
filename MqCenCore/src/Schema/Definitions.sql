-- The definitions database (cenDef): the projects, the settings, the registry of choice tables and
-- the ID pools.
CREATE TABLE [tblProjects] (
    [nID] [int] NOT NULL,
    [tName] [varchar](255) NOT NULL,
    [nTemplateID] [int] NOT NULL,
    [tDatabase] [varchar](255) NOT NULL,
    [tMainDataTable] [varchar](255) NULL,
    CONSTRAINT [PK_tblProjects] PRIMARY KEY ([nID])
)
GO
-- The features a project supports (VNProject.ProjectFeature), by name, separated by ';'.
ALTER TABLE [tblProjects] ADD [tFeatures] [varchar](1000) NULL
GO
CREATE TABLE [tblSettings] (
    [tName] [varchar](255) NOT NULL,
    [tValue] [nvarchar](MAX) NULL,
    CONSTRAINT [PK_tblSettings] PRIMARY KEY ([tName])
)
GO
CREATE TABLE [tblDtsFieldValueTables] (
    [tSourceTableName] [varchar](255) NOT NULL,
    [nDSType] [int] NOT NULL,
    [nID] [int] NULL,
    [tName] [varchar](255) NULL,
    [tCaption] [varchar](255) NULL,
    [fChoiceOrder] [bit] NULL,
    [fEditable] [bit] NULL,
    [fFilterContext] [bit] NULL,
    [nFilterProject] [int] NULL,
    [nType] [int] NULL,
    [nLayout] [int] NULL,
    [tDependentTable] [varchar](255) NULL,
    [dTimestamp] [datetime] NULL
)
INSERT INTO [tblDtsFieldValueTables] ([tSourceTableName], [nDSType], [tCaption]) VALUES
    ('tblChargeTypes', 5, 'Charge types'),
    ('tblDts', 5, 'Records')
GO
CREATE TABLE [tblNextID] (
    [tName] [varchar](255) NULL,
    [nID] [int] NOT NULL
)
GO
CREATE TABLE [tblNextObjectID] (
    [nNewQueryID] [int] NOT NULL
)
GO
-- The saved queries of the projects: each selects the records of its project that meet its
-- condition (tWhere, on the columns of the project's main table).
CREATE TABLE [tblSystemCustomQueries] (
    [nID] [int] NOT NULL,
    [nProjectID] [int] NOT NULL,
    [tName] [varchar](255) NULL,
    [tWhere] [nvarchar](MAX) NULL,
    CONSTRAINT [PK_tblSystemCustomQueries] PRIMARY KEY ([nID])
)
GO
-- The locations (the choices of the Location fields), in a tree from countries down.
CREATE TABLE [tblLocations] (
    [nID] [int] NOT NULL,
    [tName] [nvarchar](255) NOT NULL,
    [tShortName] [nvarchar](255) NULL,
    [nLevel] [int] NULL,
    [nParentID] [int] NULL,
    [tCountry] [nvarchar](255) NULL,
    [tCity] [nvarchar](255) NULL,
    [nStatus] [int] NULL,
    [Alias_1] [nvarchar](255) NULL,
    [Alias_2] [nvarchar](255) NULL,
    CONSTRAINT [PK_tblLocations] PRIMARY KEY ([nID])
)
INSERT INTO [tblDtsFieldValueTables] ([tSourceTableName], [nDSType], [tCaption]) VALUES ('tblLocations', 1, 'Locations')
GO
-- The dashboard's widgets (MqDashBoard): the user control that shows each (tPath, such as
-- ~/WidgetComponents/WidgetTotal.ascx), whether it is a template that takes the query, field and
-- view of its row, and whether users may take it off; and each user's dashboard, the widgets of
-- each column ("column1=1&column2=15,17&column3=").
CREATE TABLE [tblDashBoardWidgets] (
    [nID] [int] NOT NULL,
    [tTitle] [nvarchar](255) NULL,
    [tSubTitle] [nvarchar](255) NULL,
    [tDescription] [nvarchar](1000) NULL,
    [tPath] [varchar](255) NOT NULL,
    [tLibraryImage] [varchar](255) NULL,
    [bTemplateWidget] [bit] NULL,
    [bOptional] [bit] NULL,
    [nQueryID] [int] NULL,
    [nSecondaryQueryID] [int] NULL,
    [nFieldID] [int] NULL,
    [nViewID] [int] NULL,
    CONSTRAINT [PK_tblDashBoardWidgets] PRIMARY KEY ([nID])
)
GO
CREATE TABLE [tblDashBoardPreferences] (
    [tUserName] [nvarchar](255) NOT NULL,
    [tSettings] [nvarchar](1000) NULL,
    CONSTRAINT [PK_tblDashBoardPreferences] PRIMARY KEY ([tUserName])
)
GO
-- The organizational units of the Google tenants, the manufacturers and the models (each of its
-- manufacturer) of the devices: the choices of the assets' fields of those names.
CREATE TABLE [tblOrganizationalUnits] (
    [nID] [int] NOT NULL,
    [tName] [nvarchar](255) NOT NULL,
    [Last_Imported_Date] [datetime] NULL,
    CONSTRAINT [PK_tblOrganizationalUnits] PRIMARY KEY ([nID])
)
GO
CREATE TABLE [tblManufacturers] (
    [nID] [int] NOT NULL,
    [tName] [nvarchar](255) NOT NULL,
    CONSTRAINT [PK_tblManufacturers] PRIMARY KEY ([nID])
)
GO
CREATE TABLE [tblModels] (
    [nID] [int] NOT NULL,
    [tName] [nvarchar](255) NOT NULL,
    [nDependentFieldID] [int] NULL,
    CONSTRAINT [PK_tblModels] PRIMARY KEY ([nID])
)
INSERT INTO [tblDtsFieldValueTables] ([tSourceTableName], [nDSType], [tCaption]) VALUES
    ('tblOrganizationalUnits', 1, 'Organizational Units'), ('tblManufacturers', 1, 'Manufacturers'), ('tblModels', 1, 'Models')
GO
-- The settings of an organizational unit for the upkeep of its assets (see
-- OrganizationalUnitCollection): days after a device's last synchronization that it has not been
-- seen recently.
ALTER TABLE [tblOrganizationalUnits] ADD [nNotSeenRecentlyDays] [int] NULL
