-- A transactions project's database: the charges to users (what each is for, its amount, what is
-- still owed and the last payment made on it) and the kinds of charge (tblChargeTypes).
ALTER TABLE [tblDts] ADD
    [Description] [nvarchar](255) NULL,
    [Person] [int] NULL,
    [Amount] [decimal](18, 2) NULL,
    [Balance] [decimal](18, 2) NULL,
    [Charge_Date] [datetime] NULL,
    [Paid_Date] [datetime] NULL,
    [Payment_Reference] [nvarchar](255) NULL,
    [Charge_Type] [int] NULL
INSERT INTO [tblDtsFields] ([nID], [tName], [nDataType], [tChoiceTable], [nChoiceTableDSType]) VALUES
    (2, 'Description', 0, NULL, NULL),
    (3, 'Person', 5, NULL, NULL),
    (4, 'Amount', 1, NULL, NULL),
    (5, 'Balance', 1, NULL, NULL),
    (6, 'Charge_Date', 2, NULL, NULL),
    (7, 'Paid_Date', 2, NULL, NULL),
    (8, 'Payment_Reference', 0, NULL, NULL),
    (32, 'Charge_Type', 3, 'tblChargeTypes', 5)
GO
CREATE TABLE [tblChargeTypes] (
    [nID] [int] NOT NULL,
    [nChoiceID] [int] NULL,
    [tName] [varchar](255) NULL,
    CONSTRAINT [PK_tblChargeTypes] PRIMARY KEY ([nID])
)
