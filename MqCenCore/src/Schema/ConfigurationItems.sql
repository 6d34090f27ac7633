-- A project of configuration items of the mail service (templates Oauth2Token and ConfigurationSetup):
-- the fields it reads and writes (ConfigurationItem.DtsFields): OAuth2 tokens, the HTTP proxy, the
-- counts of a run.
ALTER TABLE [tblDts] ADD
    [AccessToken] [nvarchar](MAX) NULL,
    [RefreshToken] [nvarchar](MAX) NULL,
    [ExpirationDate] [datetime] NULL,
    [MailClientID] [nvarchar](255) NULL,
    [MailSecret] [nvarchar](255) NULL,
    [TenantID] [nvarchar](255) NULL,
    [TokenEnd] [nvarchar](1000) NULL,
    [Scope] [nvarchar](1000) NULL,
    [Method] [nvarchar](255) NULL,
    [Domain] [nvarchar](255) NULL,
    [HostName] [nvarchar](255) NULL,
    [Port] [int] NULL,
    [Username] [nvarchar](255) NULL,
    [Password] [nvarchar](1000) NULL,
    [Total_Added] [int] NULL,
    [Total_Processed] [int] NULL,
    [Total_Processed2] [int] NULL,
    [LastRun] [datetime] NULL
INSERT INTO [tblDtsFields] ([nID], [tName], [nDataType]) VALUES
    (10, 'LastRun', 2),
    (14, 'Total_Added', 1),
    (15, 'Total_Processed', 1),
    (19, 'Total_Processed2', 1),
    (22, 'TenantID', 0),
    (25, 'AccessToken', 0),
    (26, 'RefreshToken', 0),
    (27, 'ExpirationDate', 2),
    (29, 'TokenEnd', 0),
    (30, 'Scope', 0),
    (31, 'MailClientID', 0),
    (32, 'MailSecret', 0),
    (69, 'Domain', 0),
    (71, 'Method', 0),
    (72, 'HostName', 0),
    (73, 'Port', 1),
    (74, 'Username', 0),
    (75, 'Password', 0)
GO
-- The task service's scheduled tasks kept here (template Connectors, the same as Oauth2Token): the
-- connectors' imports and the tasks it runs every so often (see ScheduledTask).
ALTER TABLE [tblDts] ADD
    [Enabled] [int] NULL,
    [Interval] [int] NULL,
    [IntervalUnits] [int] NULL,
    [RunNow] [int] NULL,
    [UseLocalConnector] [int] NULL
INSERT INTO [tblDtsFields] ([nID], [tName], [nDataType]) VALUES
    (7, 'Enabled', 1),
    (8, 'Interval', 1),
    (9, 'IntervalUnits', 1),
    (70, 'RunNow', 1),
    (54, 'UseLocalConnector', 1)
