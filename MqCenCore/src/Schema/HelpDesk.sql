-- A help desk project's database: the fields of tickets.
ALTER TABLE [tblDts] ADD
    [CreatedFromExtEntity] [nvarchar](MAX) NULL,
    [Summary] [nvarchar](MAX) NULL,
    [Organization] [int] NULL,
    [Contact] [int] NULL,
    [State] [nvarchar](255) NULL,
    [Owner] [nvarchar](255) NULL,
    [Submitted_Date] [datetime] NULL,
    [ClosedDate] [datetime] NULL,
    [ActivityLog] [nvarchar](MAX) NULL
INSERT INTO [tblDtsFields] ([nID], [tName], [nDataType]) VALUES
    (101, 'CreatedFromExtEntity', 0),
    (102, 'Summary', 0),
    (103, 'Organization', 1),
    (104, 'Contact', 1),
    (105, 'State', 0),
    (106, 'Owner', 0),
    (107, 'Submitted_Date', 2),
    (108, 'ClosedDate', 2),
    (109, 'ActivityLog', 0)
