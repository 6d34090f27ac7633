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
GO
-- A repair's charge to its contact (its kind and amount), and the charge made of it in the
-- transactions project once the ticket is closed (see MoneyTransactionMonitor).
ALTER TABLE [tblDts] ADD
    [Charge_Type] [int] NULL,
    [Charge_Amount] [decimal](18, 2) NULL,
    [Money_Transaction] [int] NULL
INSERT INTO [tblDtsFields] ([nID], [tName], [nDataType]) VALUES
    (110, 'Charge_Type', 1),
    (111, 'Charge_Amount', 1),
    (112, 'Money_Transaction', 1)
