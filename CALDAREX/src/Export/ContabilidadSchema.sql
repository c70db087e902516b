-- Plainest schema of the accounting database that ContaSqlExportService reads and writes.
-- Entry status: 'Borrador' (draft, may be replaced) or 'Contabilizado' (posted, never touched).
CREATE TABLE dbo.SchemaVersion (
    Version int NOT NULL PRIMARY KEY);
INSERT INTO dbo.SchemaVersion (Version) VALUES (1);

CREATE TABLE dbo.Companies (
    CompanyId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Code nvarchar(20) NOT NULL UNIQUE,
    Name nvarchar(200) NOT NULL);

CREATE TABLE dbo.FiscalYears (
    FiscalYearId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId int NOT NULL REFERENCES dbo.Companies (CompanyId),
    [Year] int NOT NULL,
    Status nvarchar(20) NOT NULL DEFAULT N'Abierto',
    UNIQUE (CompanyId, [Year]));

CREATE TABLE dbo.Accounts (
    AccountId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CompanyId int NOT NULL REFERENCES dbo.Companies (CompanyId),
    Code nvarchar(20) NOT NULL,
    Description nvarchar(200) NOT NULL,
    UNIQUE (CompanyId, Code));

CREATE TABLE dbo.IntegrationBatches (
    IntegrationBatchId bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FiscalYearId int NOT NULL REFERENCES dbo.FiscalYears (FiscalYearId),
    Origin nvarchar(20) NOT NULL,
    SourceDirectory nvarchar(400) NOT NULL,
    CreatedAtUtc datetime2 NOT NULL);

CREATE TABLE dbo.Entries (
    EntryId bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FiscalYearId int NOT NULL REFERENCES dbo.FiscalYears (FiscalYearId),
    IntegrationBatchId bigint NULL REFERENCES dbo.IntegrationBatches (IntegrationBatchId),
    EntryDate date NOT NULL,
    EntryNumber int NOT NULL,
    Concept nvarchar(200) NOT NULL,
    Document nvarchar(50) NOT NULL,
    Origin nvarchar(20) NOT NULL,
    OriginId nvarchar(100) NULL,
    Status nvarchar(20) NOT NULL CHECK (Status IN (N'Borrador', N'Contabilizado')));

CREATE TABLE dbo.EntryLines (
    EntryId bigint NOT NULL REFERENCES dbo.Entries (EntryId),
    LineNumber int NOT NULL,
    AccountId int NOT NULL REFERENCES dbo.Accounts (AccountId),
    Concept nvarchar(200) NOT NULL,
    Document nvarchar(50) NOT NULL,
    Debit decimal(18,2) NOT NULL,
    Credit decimal(18,2) NOT NULL,
    PRIMARY KEY (EntryId, LineNumber));
