-- Tables the library's SQL Server helpers read and write, in their plainest form.
-- On a real server the databases and schemas named here must exist first.

CREATE TABLE [CCBrokerCollection].[msgbroker].[OrderNumberMapping] (
    [ApportOrderNumber] NVARCHAR(50) NULL,
    [SalesOrdernumber] NVARCHAR(50) NULL,
    [SalesEntityClientstate] NVARCHAR(50) NULL
);
GO

CREATE TABLE [AlleVik].[Mandrill].[invoice_activity] (
    [id] INT NOT NULL,
    [date] DATETIME NOT NULL,
    [email_address] NVARCHAR(255) NULL,
    [sender] NVARCHAR(255) NULL,
    [invoice] NVARCHAR(50) NULL,
    [subject] NVARCHAR(255) NULL,
    [status] NVARCHAR(50) NULL,
    [tags] NVARCHAR(255) NULL,
    [subaccount] NVARCHAR(100) NULL,
    [opens] INT NULL,
    [clicks] INT NULL,
    [bounce_detail] NVARCHAR(255) NULL,
    [message_id] NVARCHAR(100) NULL
);
GO

CREATE TABLE [DatahubConfig].[Config].[NumberSeries] (
    [Name] NVARCHAR(50) NOT NULL PRIMARY KEY,
    [LastUsedID] INT NOT NULL
);
GO

CREATE TABLE [DatahubConfig].[Config].[BelreNix] (
    [PrinterSFnumber] NVARCHAR(50) NOT NULL,
    [PrinterPath] NVARCHAR(255) NULL
);
GO

CREATE TABLE [DatahubConfig].[Config].[Printers] (
    [ID] INT NOT NULL PRIMARY KEY,
    [Name] NVARCHAR(100) NOT NULL,
    [Path] NVARCHAR(255) NOT NULL,
    [Type] NVARCHAR(20) NOT NULL,
    [LasernetPrinterBaseName] NVARCHAR(100) NULL,
    [WarehouseFSNumber] NVARCHAR(20) NULL,
    [Active] BIT NOT NULL,
    [CreatedTimestamp] DATETIME NOT NULL
);
GO

-- Translated texts of the Lasernet documents. GetTranslations reads LasernetLanguageCode and
-- orders by LanguageCode, so both columns are here.
CREATE TABLE [MiraRix].[ShipmentDocument].[vFieldTexts] (
    [DocumentType] NVARCHAR(50) NOT NULL,
    [DocumentSubType] NVARCHAR(50) NULL,
    [LasernetLanguageCode] NVARCHAR(10) NOT NULL,
    [LanguageCode] NVARCHAR(10) NOT NULL,
    [Section] NVARCHAR(200) NOT NULL,
    [Field] NVARCHAR(100) NOT NULL,
    [Text] NVARCHAR(MAX) NULL
);
GO

CREATE TABLE [ValsaTor].[consignment].[DocumentLog] (
    [Identifier] NVARCHAR(100) NOT NULL,
    [DocumentType] NVARCHAR(50) NOT NULL,
    [DocumentSubType] NVARCHAR(50) NOT NULL,
    [Filename] NVARCHAR(255) NOT NULL,
    [TestPrint] BIT NOT NULL
);
GO

CREATE TABLE [ValsaTor].[consignment].[DocumentErrorLog] (
    [Identifier] NVARCHAR(100) NOT NULL,
    [ErrorMessage] NVARCHAR(MAX) NOT NULL
);
GO
