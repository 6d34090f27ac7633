-- A change management project's database: the fields of change requests.
ALTER TABLE [tblDts] ADD
    [Summary] [nvarchar](MAX) NULL,
    [Contact] [int] NULL,
    [State] [nvarchar](255) NULL,
    [Owner] [nvarchar](255) NULL
INSERT INTO [tblDtsFields] ([nID], [tName], [nDataType]) VALUES
    (101, 'Summary', 0),
    (102, 'Contact', 1),
    (103, 'State', 0),
    (104, 'Owner', 0)
