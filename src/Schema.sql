-- Tables the library's SQL names, with the columns that SQL uses (RR_AppTerminal is made by
-- commandTerminal.CreateRR_AppTerminal).
CREATE TABLE [dbo].[MELDADEX_ApplicationRole] (
	[ID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[AppID] int NOT NULL DEFAULT 0,
	[Code] nvarchar(20) NOT NULL,
	[Name] nvarchar(50) NULL,
	[Inactive] bit NOT NULL DEFAULT 0,
	[Options] int NOT NULL DEFAULT 0,
	[Privileges] ntext NULL,
	[Rules] ntext NULL,
	[DBTimeStamp] timestamp NOT NULL
)

CREATE TABLE [dbo].[MELDADEX_LoginRole] (
	[id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[CashierId] int NOT NULL,
	[AppID] int NOT NULL DEFAULT 0,
	[RoleID] int NOT NULL DEFAULT 0,
	[ManagerRoleId] int NOT NULL DEFAULT 0,
	[PosRoleId] int NOT NULL DEFAULT 0
)

CREATE TABLE [dbo].[RR_AppData] (
	[ID] int NOT NULL,
	[Number] tinyint NOT NULL,
	[Text] nvarchar(50) NULL,
	[Data] ntext NULL,
	CONSTRAINT [PK_RR_AppData] PRIMARY KEY ([ID], [Number])
)

CREATE TABLE [dbo].[RR_LoginData] (
	[LoginID] int NOT NULL,
	[ID] int NOT NULL,
	[Type] tinyint NOT NULL,
	[Number] tinyint NOT NULL,
	[Text] nvarchar(50) NULL,
	[Data] ntext NULL,
	CONSTRAINT [PK_RR_LoginData] PRIMARY KEY ([LoginID], [ID], [Type], [Number])
)

CREATE TABLE [dbo].[RR_NumberSeries] (
	[ID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[Prefix] nvarchar(10) NOT NULL,
	[NoOfDigit] tinyint NOT NULL,
	[LastUsed] int NOT NULL DEFAULT 0,
	[Inactive] bit NOT NULL DEFAULT 0
)

CREATE TABLE [dbo].[RR_Application] (
	[AppID] int NOT NULL,
	[ID] int NOT NULL,
	[Text] nvarchar(50) NULL,
	[Data] ntext NULL,
	[DBTimeStamp] timestamp NOT NULL,
	[StoreVersion] nvarchar(20) NULL
)

CREATE TABLE [dbo].[RR_AppKey] (
	[ID] int NOT NULL PRIMARY KEY,
	[Code] nvarchar(50) NOT NULL
)

CREATE TABLE [dbo].[MELDADEX_Subscription] (
	[ID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[Product_ID] int NOT NULL,
	[Code] nvarchar(50) NOT NULL
)

CREATE TABLE [dbo].[MELDADEX_SubscriptionTerminal] (
	[ID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[SubscriptionID] int NOT NULL,
	[AppID] int NOT NULL,
	[RegisterID] int NOT NULL
)

CREATE TABLE [dbo].[CustomCaption] (
	[Style] int NOT NULL PRIMARY KEY,
	[Caption] ntext NULL
)

CREATE TABLE [dbo].[ConfigurationExt] (
	[xmlData] xml NULL
)

CREATE TABLE [dbo].[TimeCard] (
	[ID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[CashierID] int NOT NULL,
	[TimeIn] datetime NOT NULL,
	[TimeOut] datetime NULL,
	[Hours] float NULL
)

CREATE TABLE [dbo].[Register] (
	[ID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[Number] int NOT NULL,
	[Description] nvarchar(30) NULL
)

CREATE TABLE [dbo].[Configuration] (
	[ID] int IDENTITY(1,1) NOT NULL PRIMARY KEY
)

CREATE TABLE [dbo].[Customer] (
	[ID] int IDENTITY(1,1) NOT NULL PRIMARY KEY
)

CREATE TABLE [dbo].[Item] (
	[ID] int IDENTITY(1,1) NOT NULL PRIMARY KEY
)
