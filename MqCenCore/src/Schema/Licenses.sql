-- The licence database (the session file's License data store, Licenses_mdb): the logons of the web
-- parts, one row for each session token given (tblLogon).
CREATE TABLE [tblLogon] (
    [nID] [int] IDENTITY(1,1) NOT NULL,
    [tLogonName] [nvarchar](255) NULL,
    [tToken] [varchar](64) NOT NULL,
    [dTimeLoggedIn] [datetime] NOT NULL,
    CONSTRAINT [PK_tblLogon] PRIMARY KEY ([nID])
)
GO
-- The edition of the program that the licence gives, and its options separated by ';' (see
-- VIZOREdition): without a row, the edition is None.
CREATE TABLE [tblEdition] (
    [tEdition] [varchar](50) NOT NULL,
    [tOptions] [varchar](255) NULL
)
