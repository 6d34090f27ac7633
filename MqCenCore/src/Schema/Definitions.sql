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
    [tName] [varchar](255) NOT NULL,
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
