-- A software inventory project's database: the installations of software, each naming the software
-- asset instance it uses (an asset of the assets project) and the software's asset type.
ALTER TABLE [tblDts] ADD
    [Asset_Instance] [int] NULL,
    [Asset_Type] [int] NULL
INSERT INTO [tblDtsFields] ([nID], [tName], [nDataType]) VALUES
    (2, 'Asset_Instance', 1),
    (3, 'Asset_Type', 1)
