-- Tables of the example on the SQLite stand-in of GalbeLor.Data, applied at start.
CREATE TABLE IF NOT EXISTS TblUrun (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Silindi bit NOT NULL DEFAULT 0,
    Revizyon bigint NOT NULL DEFAULT 0,
    OlusturmaTarih datetime2 NOT NULL DEFAULT CURRENT_TIMESTAMP,
    DegisiklikTarih datetime2 NULL,
    OlusturanId bigint NOT NULL DEFAULT -1,
    DegistirenId bigint NULL,
    Guid uniqueidentifier NOT NULL,
    Aktif bit NOT NULL DEFAULT 0,
    Onaylandi bit NOT NULL DEFAULT 0,
    Adi nvarchar(250) NOT NULL,
    IsletmeId bigint NOT NULL DEFAULT 0,
    FirmaId bigint NOT NULL DEFAULT 0,
    SubeId bigint NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS TblOptions (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    IsletmeId bigint NOT NULL,
    FirmaId bigint NOT NULL,
    SubeId bigint NOT NULL,
    ParamId int NOT NULL,
    Name nvarchar(250) NOT NULL,
    GroupName nvarchar(250) NULL,
    Modul nvarchar(250) NOT NULL,
    Summary nvarchar(1000) NULL,
    ParamType nvarchar(50) NOT NULL,
    ParamValue nvarchar(1000) NULL
);

-- The settings of the demo tenant (business 1, company 1, branch 1).
INSERT INTO TblOptions (IsletmeId, FirmaId, SubeId, ParamId, Name, GroupName, Modul, Summary, ParamType, ParamValue)
SELECT * FROM (VALUES
    (1, 1, 1, 1, 'SayfaBoyutu', 'Liste', 'GalbeLor.Example', 'Rows on one page of the product list.', 'Int32', '20'),
    (1, 1, 1, 2, 'StokTakibi', 'Genel', 'GalbeLor.Example', 'Whether stock is tracked.', 'Boolean', 'True'),
    (1, 1, 1, 3, 'ParaBirimi', 'Genel', 'GalbeLor.Example', 'Currency of the prices.', 'String', 'TRY'))
WHERE NOT EXISTS (SELECT 1 FROM TblOptions WHERE Modul = 'GalbeLor.Example');
