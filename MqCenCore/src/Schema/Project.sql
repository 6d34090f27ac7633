-- A project's database: its fields, its records (one column for each field, added with the field)
-- and the pool of record IDs.
CREATE TABLE [tblDtsFields] (
    [nID] [int] NOT NULL,
    [tName] [varchar](255) NOT NULL,
    [tCaption] [varchar](255) NULL,
    [nDataType] [int] NOT NULL,
    [tTable] [varchar](255) NULL,
    [nTableDSType] [int] NULL,
    [tChoiceTable] [varchar](255) NULL,
    [nChoiceTableDSType] [int] NULL,
    [tChoiceTableIDField] [varchar](255) NULL,
    [tChoiceTableNameField] [varchar](255) NULL,
    [tChoiceTableWhere] [varchar](1000) NULL,
    CONSTRAINT [PK_tblDtsFields] PRIMARY KEY ([nID])
)
GO
CREATE TABLE [tblDts] (
    [nID] [int] NOT NULL,
    CONSTRAINT [PK_tblDts] PRIMARY KEY ([nID])
)
GO
CREATE TABLE [tblNextID] (
    [tName] [varchar](255) NOT NULL,
    [nID] [int] NOT NULL
)
