-- Stand-in for the Monolit database's own tables (T-SQL, SQL Server types): only the tables and
-- columns that the plug-in's queries read. Part of the SQL Server stand-in (a small TDS server
-- executing on SQLite) written for this project, which creates them in a new SQLite file.
CREATE TABLE ClassUpdateLog (
    ElementId nvarchar(50) NULL,
    OpCode int NULL,
    OperationTime datetime NULL,
    Tree_Object nvarchar(50) NULL,
    TreeClassId nvarchar(50) NULL,
    TreeId nvarchar(50) NULL
);

CREATE TABLE Company (
    CompanyId nvarchar(50) NOT NULL PRIMARY KEY,
    Comment nvarchar(255) NULL,
    [CompanyName#Rus] nvarchar(255) NULL,
    Email nvarchar(100) NULL,
    FaxNumber nvarchar(50) NULL,
    FirmCode nvarchar(50) NULL,
    PhoneNumber nvarchar(50) NULL,
    TaxCode nvarchar(50) NULL,
    TaxReason nvarchar(50) NULL,
    AddressId nvarchar(50) NULL
);

CREATE TABLE Address (
    AddressId nvarchar(50) NOT NULL PRIMARY KEY,
    [Location#Rus] nvarchar(255) NULL
);

CREATE TABLE Tree (
    TreeId nvarchar(50) NULL,
    OwnerId nvarchar(50) NULL,
    [TreeName#Rus] nvarchar(255) NULL,
    Tree_Object nvarchar(50) NULL,
    TreeClassId nvarchar(50) NULL,
    TreeIntId nvarchar(50) NULL
);

CREATE TABLE TreeElement (
    TreeIntId nvarchar(50) NULL,
    ElementId nvarchar(50) NULL
);

CREATE TABLE Ware (
    WareId nvarchar(50) NOT NULL PRIMARY KEY,
    BaseUnitId nvarchar(50) NULL,
    Description nvarchar(255) NULL,
    DefaultDespatchUnitId nvarchar(50) NULL,
    ShortName nvarchar(100) NULL,
    Type nvarchar(50) NULL,
    [WareName#Rus] nvarchar(255) NULL,
    [WareName#Eng] nvarchar(255) NULL
);

CREATE TABLE Unit (
    UnitId nvarchar(50) NOT NULL PRIMARY KEY,
    [UnitName#Rus] nvarchar(100) NULL
);
