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
-- The pool of record IDs (see IDGenerator): the row it adds when the pool runs out has no name.
CREATE TABLE [tblNextID] (
    [tName] [varchar](255) NULL,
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
-- The tasks of the project's records (sub-records of their parent nParentID); a template adds the
-- task fields (tblDtsFields rows whose tTable is tblDtsTasks).
CREATE TABLE [tblDtsTasks] (
    [nID] [int] NOT NULL,
    [nParentID] [int] NOT NULL,
    CONSTRAINT [PK_tblDtsTasks] PRIMARY KEY ([nID])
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
GO
-- The history of the records: each value written, when, and the notes given with it.
CREATE TABLE [tblDtsHistory] (
    [nRecordID] [int] NOT NULL,
    [nFieldID] [int] NOT NULL,
    [dTimestamp] [datetime] NOT NULL,
    [tValue] [nvarchar](MAX) NULL,
    [tNotes] [nvarchar](MAX) NULL
)
GO
-- The files attached to the records (see VNAttachment).
CREATE TABLE [tblAttachments] (
    [nCompositeID] [int] NOT NULL,
    [nID] [int] NOT NULL,
    [nFieldID] [int] NULL,
    [nCategory] [int] NULL,
    [tAttachments] [nvarchar](255) NULL,
    [dCreated] [datetime] NULL,
    CONSTRAINT [PK_tblAttachments] PRIMARY KEY ([nCompositeID])
)
GO
ALTER TABLE [tblMailQueue] ADD
    [nRetry] [int] NULL,
    [dTimestamp] [datetime] NULL,
    [mBCC] [nvarchar](MAX) NULL
GO
-- The mailboxes the mail service reads into the project's records (MqMailIntegration), with the
-- first mail it reads next: the one after nLastProcessedEmailUID, not older than dTimeStamp (UTC).
CREATE TABLE [tblMailIntegrations] (
    [nID] [int] NOT NULL,
    [tName] [nvarchar](255) NULL,
    [tEMailAddress] [nvarchar](255) NULL,
    [tMailbox] [nvarchar](255) NULL,
    [tPassword] [nvarchar](255) NULL,
    [tHostname] [nvarchar](255) NULL,
    [nPort] [int] NULL,
    [bEnabled] [bit] NULL,
    [nConfigurationItemID] [int] NULL,
    [nLastProcessedEmailUID] [int] NULL,
    [dTimeStamp] [datetime] NULL,
    CONSTRAINT [PK_tblMailIntegrations] PRIMARY KEY ([nID])
)
GO
-- The mails of each mailbox the service has seen, processed (bProcessed 1) or failed (bProcessed NULL).
CREATE TABLE [tblMailIntegrationEmails] (
    [nIntegrationID] [int] NOT NULL,
    [tUID] [nvarchar](255) NOT NULL,
    [dMessageDate] [datetime] NULL,
    [dEmailUTCDate] [datetime] NULL,
    [bProcessed] [bit] NULL,
    [dSeen] [datetime] NULL
)
GO
-- The messages the project sends about its records (nMessageID of tblMailQueue), marked once sent.
CREATE TABLE [tblMailIntegrationQueue] (
    [nId] [int] NOT NULL,
    [nRecordID] [int] NULL,
    [tSubject] [nvarchar](255) NULL,
    [bSent] [bit] NULL,
    [dTimeStampProcessed] [datetime] NULL,
    CONSTRAINT [PK_tblMailIntegrationQueue] PRIMARY KEY ([nId])
)
GO
-- The project's properties (ConfigurationItemManager.Property): a row for each property set.
CREATE TABLE [tblProperties] (
    [tName] [varchar](255) NOT NULL,
    [tValue] [nvarchar](MAX) NULL,
    CONSTRAINT [PK_tblProperties] PRIMARY KEY ([tName])
)
GO
-- The values new records get for the fields they are made without (nType 1: the value tValue).
CREATE TABLE [tblDtsFieldDefaultValues] (
    [nFieldID] [int] NOT NULL,
    [nType] [int] NOT NULL,
    [tValue] [nvarchar](MAX) NULL
)
GO
-- The mark of the sample records an installation comes with (1), which SampleData removes.
ALTER TABLE [tblDts] ADD [SampleData] [int] NULL
GO
-- Whether a record shows in the summaries (-1): the web API sets it on a record's first update.
ALTER TABLE [tblDts] ADD [tShowInSummary] [varchar](10) NULL
INSERT INTO [tblDtsFields] ([nID], [tName], [nDataType]) VALUES (900, 'tShowInSummary', 0)
