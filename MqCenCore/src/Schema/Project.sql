-- A project's database: its fields, its records (one column for each field, added with the field),
-- the pool of record IDs and the mail it queues for the mail service (tblMailQueue).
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
-- The values new records get for the fields they are made without (nType 1: the value tValue).
CREATE TABLE [tblDtsFieldDefaultValues] (
    [nFieldID] [int] NOT NULL,
    [nType] [int] NOT NULL,
    [tValue] [nvarchar](MAX) NULL
)
