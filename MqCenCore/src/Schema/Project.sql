-- A project's database: its fields, its records (one column for each field, added with the field),
-- the pool of record IDs, the mail it queues for the mail service (tblMailQueue), its list layouts and
-- its web views.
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
    [tGID] [varchar](255) NULL,
    [fVisible] [bit] NULL,
    [nRelationshipType] [int] NULL,
    CONSTRAINT [PK_tblDtsFields] PRIMARY KEY ([nID])
)
GO
CREATE TABLE [tblDts] (
    [nID] [int] NOT NULL,
    [nRevision] [int] NULL,
    CONSTRAINT [PK_tblDts] PRIMARY KEY ([nID])
)
GO
CREATE TABLE [tblNextID] (
    [tName] [varchar](255) NOT NULL,
    [nID] [int] NOT NULL
)
GO
CREATE TABLE [tblMailQueue] (
    [nID] [int] NOT NULL,
    [tFrom] [nvarchar](255) NULL,
    [tRecipients] [nvarchar](MAX) NULL,
    [mCC] [nvarchar](MAX) NULL,
    [tSubject] [nvarchar](255) NULL,
    [mBodyText] [nvarchar](MAX) NULL,
    [mAttachments] [nvarchar](MAX) NULL,
    [bHTMLBody] [bit] NULL,
    [tReplyTo] [nvarchar](255) NULL,
    [nMessageID] [int] NULL,
    [bRequireReceipt] [bit] NULL,
    CONSTRAINT [PK_tblMailQueue] PRIMARY KEY ([nID])
)
GO
-- The list layouts of the project: the columns (fields) a list of its records shows.
CREATE TABLE [tblListLayouts] (
    [nID] [int] NOT NULL,
    [tCaption] [varchar](255) NULL,
    CONSTRAINT [PK_tblListLayouts] PRIMARY KEY ([nID])
)
GO
CREATE TABLE [tblListLayoutColumns] (
    [nLayoutID] [int] NOT NULL,
    [nOrder] [int] NOT NULL,
    [nFieldID] [int] NOT NULL,
    [tTitle] [varchar](255) NULL,
    [nWidth] [int] NULL,
    [tAlign] [varchar](10) NULL
)
GO
-- The web views of the project: the fields a web page shows of a record (tblWebViewFields) and the
-- XML it shows them in, [column] standing for a value.
CREATE TABLE [tblWebViews] (
    [nID] [int] NOT NULL,
    [tName] [varchar](255) NULL,
    [dLastGen] [datetime] NULL,
    [mXMLData] [nvarchar](MAX) NULL,
    CONSTRAINT [PK_tblWebViews] PRIMARY KEY ([nID])
)
GO
CREATE TABLE [tblWebViewFields] (
    [nViewID] [int] NOT NULL,
    [nFieldID] [int] NOT NULL
)
