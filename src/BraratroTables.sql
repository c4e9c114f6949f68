-- Exchange tables of the Monolit integration (T-SQL, SQL Server types), in the Monolit database:
-- the invoices that the plug-in reads and marks done (IsDone = 1), the allowed suppliers and the
-- store mapping. The SQL Server stand-in (stubs/SqlServer) also creates them from this file.
CREATE TABLE BraratroDocumentHeader (
    RowId bigint NOT NULL PRIMARY KEY,
    DocDate datetime NULL,
    DocNo nvarchar(50) NULL,
    DocumentNumber nvarchar(50) NULL,
    is_mya int NULL,
    IsDeleted nvarchar(10) NULL,
    LoadDate datetime NULL,
    RestaurantId nvarchar(50) NULL,
    SenderId nvarchar(50) NULL,
    TotalCost decimal(18, 4) NULL,
    NDS decimal(18, 4) NULL,
    IsDone int NOT NULL DEFAULT 0
);

CREATE TABLE BraratroDocumentLines (
    RowId bigint NOT NULL,
    DocNo nvarchar(50) NULL,
    LoadDate datetime NULL,
    NDS decimal(18, 4) NULL,
    Quantity decimal(18, 4) NULL,
    UnitName nvarchar(50) NULL,
    WareCost decimal(18, 4) NULL,
    WareId nvarchar(50) NULL,
    WareName nvarchar(255) NULL
);

CREATE TABLE BraratroAllowedSuppliers (
    BraratroSupplierName nvarchar(255) NULL,
    MonolitSupplierID nvarchar(50) NULL
);

CREATE TABLE BraratroStoreMapping (
    RestaurantId nvarchar(50) NULL,
    BraratroRestaurantId nvarchar(50) NULL,
    BraratroStoreName nvarchar(255) NULL
);
