-- The licence database (the session file's License data store, Licenses_mdb): the logons of the web
-- parts, one row for each session token given (tblLogon).
CREATE TABLE [tblLogon] (
    [nID] [int] IDENTITY(1,1) NOT NULL,
    [tLogonName] [nvarchar](255) NULL,
    [tToken] [varchar](64) NOT NULL,
    [dTimeLoggedIn] [datetime] NOT NULL,
    CONSTRAINT [PK_tblLogon] PRIMARY KEY ([nID])
)
