-- Bribefen schema: creates every table the repositories use when it is missing, then seeds the rows
-- an empty database needs to start (store 1, the admin operator, VAT rates, payment methods, a unit,
-- the company header and the product types). Existing tables and rows are left alone, so SqlMigrator
-- runs it at every start. The database must use a case-insensitive collation whose code page has Ç
-- (e.g. SQL_Latin1_General_CP1_CI_AS): the code spells some columns in several cases.
-- Batches are separated by lines holding only GO.

-- ── Master / lookup tables ─────────────────────────────────────────────

IF OBJECT_ID(N'dbo.ARTIKUJT', N'U') IS NULL
CREATE TABLE dbo.ARTIKUJT (
    IDN INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    PERSHKRIMI_I_ARTIKULLIT NVARCHAR(250) NULL,
    BARKODI_KRYESOR NVARCHAR(50) NULL,
    NJESIA INT NULL,
    GrupiMallit INT NULL,
    FURNIZUESI INT NULL,
    [ÇMIMI_FURNIZUES] DECIMAL(18,4) NULL,
    RABATI DECIMAL(18,4) NULL,
    ExtraRabati DECIMAL(18,4) NULL,
    Shpenzimet_Varse DECIMAL(18,4) NULL,
    Dogana DECIMAL(18,4) NULL,
    BAZA DECIMAL(18,4) NULL,
    MAZHA DECIMAL(18,4) NULL,
    TVSH DECIMAL(18,4) NULL,
    [ÇMIMI_I_SHITJES] DECIMAL(18,4) NULL,
    [ÇMIMI_ME_SHUMICE] DECIMAL(18,4) NULL,
    Kompleti INT NULL,
    PAKETIMI DECIMAL(18,3) NULL,
    Pesha DECIMAL(18,3) NULL,
    STOKU_MINIMAL INT NULL,
    STATUSI BIT NULL,
    plu NVARCHAR(50) NULL,
    LlojiArtikullit INT NULL,
    EmriGj INT NULL,
    Klasifikatori INT NULL,
    LogedBy NVARCHAR(100) NULL,
    EntryDate DATETIME NULL,
    HYRJE DECIMAL(18,3) NULL,
    DALJE DECIMAL(18,3) NULL,
    StyleNo NVARCHAR(50) NULL,
    ProdhuesID INT NULL
);
GO

IF OBJECT_ID(N'dbo.BARKODAT', N'U') IS NULL
CREATE TABLE dbo.BARKODAT (
    ID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IDN INT NOT NULL,
    BARKODI NVARCHAR(50) NOT NULL,
    Primar BIT NULL
);
GO

IF OBJECT_ID(N'dbo.Stoku_tbl', N'U') IS NULL
CREATE TABLE dbo.Stoku_tbl (
    IDN INT NOT NULL,
    Dyqani INT NOT NULL,
    stoku DECIMAL(18,3) NULL,
    [ÇMIMI_I_SHITJES] DECIMAL(18,4) NULL,
    FURNIZUESI INT NULL,
    PRIMARY KEY (IDN, Dyqani)
);
GO

IF OBJECT_ID(N'dbo.NjesitMatese', N'U') IS NULL
CREATE TABLE dbo.NjesitMatese (
    ID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Njesia NVARCHAR(50) NULL
);
GO

IF OBJECT_ID(N'dbo.GrupetEMallrave', N'U') IS NULL
CREATE TABLE dbo.GrupetEMallrave (
    ID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Grupi NVARCHAR(100) NULL,
    ParentID INT NULL
);
GO

IF OBJECT_ID(N'dbo.EmratGjenerik', N'U') IS NULL
CREATE TABLE dbo.EmratGjenerik (
    ID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Emri NVARCHAR(100) NULL
);
GO

IF OBJECT_ID(N'dbo.ArtikujtKlasifikatori', N'U') IS NULL
CREATE TABLE dbo.ArtikujtKlasifikatori (
    ID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Emri NVARCHAR(100) NULL
);
GO

IF OBJECT_ID(N'dbo.LlojeteArtikujvetbl', N'U') IS NULL
CREATE TABLE dbo.LlojeteArtikujvetbl (
    ID INT NOT NULL PRIMARY KEY,
    Emri NVARCHAR(100) NULL
);
GO

IF OBJECT_ID(N'dbo.Prodhuesit_tbl', N'U') IS NULL
CREATE TABLE dbo.Prodhuesit_tbl (
    ID INT NOT NULL PRIMARY KEY,
    Emri NVARCHAR(100) NULL
);
GO

-- Whole-number rates: the code lists them as CAST(TVSH AS INT) and labels them TVSH + '%'.
IF OBJECT_ID(N'dbo.Normativa_tbl', N'U') IS NULL
CREATE TABLE dbo.Normativa_tbl (
    TVSH INT NOT NULL PRIMARY KEY
);
GO

IF OBJECT_ID(N'dbo.VENDI', N'U') IS NULL
CREATE TABLE dbo.VENDI (
    ID INT NOT NULL PRIMARY KEY,
    Emri NVARCHAR(100) NULL
);
GO

IF OBJECT_ID(N'dbo.AgjentetShites', N'U') IS NULL
CREATE TABLE dbo.AgjentetShites (
    ID INT NOT NULL PRIMARY KEY,
    Emri NVARCHAR(100) NULL,
    Statusi BIT NULL
);
GO

IF OBJECT_ID(N'dbo.MenyraPageses_tbl', N'U') IS NULL
CREATE TABLE dbo.MenyraPageses_tbl (
    ID INT NOT NULL PRIMARY KEY,
    Emri NVARCHAR(50) NULL
);
GO

IF OBJECT_ID(N'dbo.LlojetEDokumenteve_tbl', N'U') IS NULL
CREATE TABLE dbo.LlojetEDokumenteve_tbl (
    ID INT NOT NULL PRIMARY KEY,
    Emri NVARCHAR(100) NULL
);
GO

IF OBJECT_ID(N'dbo.DYQANET_TBL', N'U') IS NULL
CREATE TABLE dbo.DYQANET_TBL (
    ID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    DYQANI NVARCHAR(100) NULL,
    VENDI NVARCHAR(100) NULL,
    ADRESA NVARCHAR(200) NULL,
    Statusi BIT NULL,
    Projekt BIT NULL
);
GO

IF OBJECT_ID(N'dbo.Operatoret', N'U') IS NULL
CREATE TABLE dbo.Operatoret (
    ID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Emri_dhe_Mbiemri NVARCHAR(100) NULL,
    shifra NVARCHAR(128) NULL,
    dyqani INT NULL,
    Roli INT NULL,
    Aktiv BIT NULL,
    PasiQvalido NVARCHAR(50) NULL
);
GO

IF OBJECT_ID(N'dbo.Kompania_tbl', N'U') IS NULL
CREATE TABLE dbo.Kompania_tbl (
    ID INT NOT NULL PRIMARY KEY,
    KOMPANIA NVARCHAR(200) NULL,
    NR_BIZNESIT NVARCHAR(50) NULL,
    NRTVSH NVARCHAR(50) NULL,
    Adresa NVARCHAR(200) NULL,
    Tel NVARCHAR(50) NULL,
    Email NVARCHAR(100) NULL,
    Banka NVARCHAR(100) NULL,
    XheroLlogaria NVARCHAR(50) NULL
);
GO

IF OBJECT_ID(N'dbo.tbleBLERESIT', N'U') IS NULL
CREATE TABLE dbo.tbleBLERESIT (
    ID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    EMRI_I_KOMPANIS NVARCHAR(200) NULL,
    PRONARI NVARCHAR(100) NULL,
    nr_i_biznesit NVARCHAR(50) NULL,
    TEL NVARCHAR(50) NULL,
    Adresa NVARCHAR(200) NULL,
    BANKA NVARCHAR(100) NULL,
    XHEROLLOGARIA NVARCHAR(50) NULL,
    BonusKartela NVARCHAR(50) NULL,
    Vendi INT NULL,
    Dyqani INT NULL,
    Zbritja DECIMAL(18,4) NULL,
    LoyaltyPoints DECIMAL(18,4) NULL,
    LoyaltyTier INT NULL,
    AgjentiID INT NULL,
    Aktiv BIT NULL
);
GO

IF OBJECT_ID(N'dbo.FURNITORET', N'U') IS NULL
CREATE TABLE dbo.FURNITORET (
    ID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    EMRI_I_KOMPANIS NVARCHAR(200) NULL,
    PRONARI NVARCHAR(100) NULL,
    nr_i_biznesit NVARCHAR(50) NULL,
    NRF NVARCHAR(50) NULL,
    FJTVSH NVARCHAR(50) NULL,
    NRTVSH NVARCHAR(50) NULL,
    BANKA NVARCHAR(100) NULL,
    XHEROLLOGARIA NVARCHAR(50) NULL,
    TEL NVARCHAR(50) NULL,
    ADRESA NVARCHAR(200) NULL,
    Vendi NVARCHAR(100) NULL,
    Aktiv BIT NULL,
    AP INT NULL
);
GO

IF OBJECT_ID(N'dbo.Parneret_Tbl', N'U') IS NULL
CREATE TABLE dbo.Parneret_Tbl (
    ID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Emri NVARCHAR(200) NULL,
    EMRI_I_KOMPANIS NVARCHAR(200) NULL,
    NRF NVARCHAR(50) NULL,
    Statusi BIT NULL
);
GO

-- ── Goods in: purchases, imports, transfers (HYRJA_E_MALLIT) and stock corrections ──

IF OBJECT_ID(N'dbo.HYRJA_E_MALLIT', N'U') IS NULL
CREATE TABLE dbo.HYRJA_E_MALLIT (
    ID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IDN INT NOT NULL,
    Bar NVARCHAR(50) NULL,
    Emertimi NVARCHAR(250) NULL,
    Njesia INT NULL,
    FURNITORI INT NULL,
    NR_I_HYRJES INT NOT NULL,
    VITI INT NOT NULL,
    DATA DATE NULL,
    Dyqani INT NULL,
    PrejDyqanit INT NULL,
    SASIA DECIMAL(18,3) NULL,
    Qmimi_Baze DECIMAL(18,4) NULL,
    RABATI DECIMAL(18,4) NULL,
    ExtraRabati DECIMAL(18,4) NULL,
    Transporti DECIMAL(18,4) NULL,
    Korrekcion DECIMAL(18,4) NULL,
    Dogana DECIMAL(18,4) NULL,
    ShpenzimetVarse DECIMAL(18,4) NULL,
    Kostoja DECIMAL(18,4) NULL,
    MAZHA DECIMAL(18,4) NULL,
    TVSH DECIMAL(18,4) NULL,
    [ÇMIMI_I_SHITJES] DECIMAL(18,4) NULL,
    VALIDIMI BIT NULL,
    NR_I_FATURES NVARCHAR(50) NULL,
    Komenti NVARCHAR(500) NULL,
    HyrjePerjashtuar BIT NULL,
    AfatiSkadences DATE NULL,
    NrSerial NVARCHAR(100) NULL,
    LlojiDokumentit INT NULL,
    PranuarNgaDyqani BIT NULL,
    LogedBy NVARCHAR(100) NULL,
    EntryDate DATETIME NULL,
    Import BIT NULL,
    NR_Dudit NVARCHAR(50) NULL
);
GO

IF OBJECT_ID(N'dbo.Hyrja_Mallit_LOCAL', N'U') IS NULL
CREATE TABLE dbo.Hyrja_Mallit_LOCAL (
    ID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IDN INT NOT NULL,
    Bar NVARCHAR(50) NULL,
    Emertimi NVARCHAR(250) NULL,
    Njesia INT NULL,
    NR_I_HYRJES INT NOT NULL,
    VITI INT NOT NULL,
    DATA DATE NULL,
    Dyqani INT NULL,
    Stoku DECIMAL(18,3) NULL,
    SASIAREGJISTRIM DECIMAL(18,3) NULL,
    SASIA DECIMAL(18,3) NULL,
    [ÇMIMI_I_SHITJES] DECIMAL(18,4) NULL,
    Kostoja DECIMAL(18,4) NULL,
    Regjistrimi BIT NULL,
    VALIDIMI BIT NULL,
    LlojiDokumentit INT NULL,
    LogedBy NVARCHAR(100) NULL,
    EntryDate DATETIME NULL,
    Korrekcion DECIMAL(18,3) NULL
);
GO

-- ── Goods out: sales, parked carts, internal exits, exports ─────────────

IF OBJECT_ID(N'dbo.DALJA_E_MALLIT', N'U') IS NULL
CREATE TABLE dbo.DALJA_E_MALLIT (
    ID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IDN INT NOT NULL,
    Bar NVARCHAR(50) NULL,
    EMERTIMI NVARCHAR(250) NULL,
    NR_I_FATURES INT NOT NULL,
    VITI INT NOT NULL,
    DATA DATE NULL,
    Dyqani INT NULL,
    Njesia INT NULL,
    SASIA DECIMAL(18,3) NULL,
    BAZA DECIMAL(18,4) NULL,
    TVSH DECIMAL(18,4) NULL,
    Rabati DECIMAL(18,4) NULL,
    ExtraRabati DECIMAL(18,4) NULL,
    Qmimiparabat DECIMAL(18,4) NULL,
    [ÇMIMI] DECIMAL(18,4) NULL,
    LIRIMI DECIMAL(18,4) NULL,
    MENYRA_E_PAGESES INT NULL,
    STORNO BIT NULL,
    LogedBy NVARCHAR(100) NULL,
    EntryDate DATETIME NULL,
    BLERESI INT NULL,
    VALIDIMI BIT NULL,
    stoku DECIMAL(18,3) NULL,
    Cash DECIMAL(18,4) NULL,
    GrupiMallit INT NULL,
    LlojiDokumentit INT NULL,
    DeriteParagoni BIT NULL,
    AgjentiID INT NULL
);
GO

IF OBJECT_ID(N'dbo.DALJA_E_MALLIT_Komenti', N'U') IS NULL
CREATE TABLE dbo.DALJA_E_MALLIT_Komenti (
    ID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    LlojiDokumentit INT NULL,
    NR_I_FATURES INT NOT NULL,
    VITI INT NOT NULL,
    Dyqani INT NULL,
    Komenti NVARCHAR(1000) NULL
);
GO

IF OBJECT_ID(N'dbo.Paragonat', N'U') IS NULL
CREATE TABLE dbo.Paragonat (
    ID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    NR_I_FATURES INT NOT NULL,
    VITI INT NOT NULL,
    Vlera DECIMAL(18,4) NULL,
    Vlerapatvsh DECIMAL(18,4) NULL,
    Ora DATETIME NULL,
    Dyqani INT NULL,
    BLERESI INT NULL,
    MENYRA_E_PAGESES INT NULL,
    LogedBy NVARCHAR(100) NULL,
    LIRIMI DECIMAL(18,4) NULL,
    Cash DECIMAL(18,4) NULL,
    Kusuri DECIMAL(18,4) NULL,
    IsFiscal BIT NULL
);
GO

IF OBJECT_ID(N'dbo.KasaShitjetParkuara', N'U') IS NULL
CREATE TABLE dbo.KasaShitjetParkuara (
    ID UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    Dyqani INT NOT NULL,
    OperatoriID INT NOT NULL,
    Operatori NVARCHAR(100) NULL,
    BleresiID INT NULL,
    BleresiEmri NVARCHAR(200) NULL,
    Data DATE NOT NULL,
    Lirimi DECIMAL(18,4) NOT NULL,
    KrijuarMe DATETIME2 NOT NULL
);
GO

-- Deleting a parked cart header removes its lines (SalesRepository deletes only the header).
IF OBJECT_ID(N'dbo.KasaShitjetParkuaraRreshtat', N'U') IS NULL
CREATE TABLE dbo.KasaShitjetParkuaraRreshtat (
    ID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ShportaID UNIQUEIDENTIFIER NOT NULL REFERENCES dbo.KasaShitjetParkuara (ID) ON DELETE CASCADE,
    Nr INT NOT NULL,
    IDN INT NOT NULL,
    Barkodi NVARCHAR(50) NULL,
    Emertimi NVARCHAR(250) NULL,
    Njesia INT NULL,
    NjesiaEmri NVARCHAR(50) NULL,
    GrupiMallit INT NULL,
    Sasia DECIMAL(18,3) NOT NULL,
    Cmimi DECIMAL(18,4) NOT NULL,
    CmimiShitjes DECIMAL(18,4) NOT NULL,
    CmimiShumice DECIMAL(18,4) NOT NULL,
    Kompleti INT NOT NULL,
    Rabati DECIMAL(18,4) NOT NULL,
    ExtraRabati DECIMAL(18,4) NOT NULL,
    TVSH DECIMAL(18,4) NOT NULL,
    BAZA DECIMAL(18,4) NOT NULL,
    StokuPara DECIMAL(18,3) NOT NULL
);
GO

IF OBJECT_ID(N'dbo.DaljeInterne', N'U') IS NULL
CREATE TABLE dbo.DaljeInterne (
    ID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    NR_DOKUMENTIT INT NOT NULL,
    VITI INT NOT NULL,
    DATA DATE NULL,
    IDN INT NOT NULL,
    Dyqani INT NULL,
    SASIA DECIMAL(18,3) NULL,
    Arsyeja NVARCHAR(500) NULL,
    OperatoriID INT NULL,
    VALIDIMI BIT NULL,
    LogedBy NVARCHAR(100) NULL,
    Kosto DECIMAL(18,4) NULL,
    TVSH DECIMAL(18,4) NULL,
    QmimiShitjes DECIMAL(18,4) NULL,
    LlojiDokumentit INT NULL,
    DataRegjistrimit DATETIME NULL
);
GO

IF OBJECT_ID(N'dbo.Eksporti', N'U') IS NULL
CREATE TABLE dbo.Eksporti (
    IDN INT NULL,
    DATA DATE NULL,
    VALIDIMI BIT NULL,
    SASIA DECIMAL(18,3) NULL,
    Dyqani INT NULL,
    NR_I_FATURES INT NULL,
    BLERESI INT NULL,
    [ÇMIMI] DECIMAL(18,4) NULL
);
GO

IF OBJECT_ID(N'dbo.FSHIRJET', N'U') IS NULL
CREATE TABLE dbo.FSHIRJET (
    DataFshirjes DATETIME NULL,
    DYQANI INT NULL,
    OperatoriID INT NULL,
    NR_FATURES INT NULL,
    FshiruarNga NVARCHAR(100) NULL,
    IDN INT NULL,
    Arsyeja NVARCHAR(500) NULL,
    Sasia DECIMAL(18,3) NULL,
    Qmimi DECIMAL(18,4) NULL
);
GO

-- ── Ledgers, cash and expenses ─────────────────────────────────────────

-- Komenti holds the sales-document comment on validation, so it is as long as DALJA_E_MALLIT_Komenti.Komenti.
IF OBJECT_ID(N'dbo.KARTELA_E_BLERESIT', N'U') IS NULL
CREATE TABLE dbo.KARTELA_E_BLERESIT (
    ID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IDBLERESI INT NULL,
    DATA DATE NULL,
    NR_FATURES INT NULL,
    VITI INT NULL,
    KREDI DECIMAL(18,4) NULL,
    DEBI DECIMAL(18,4) NULL,
    DYQANI INT NULL,
    Cash INT NULL,
    Komenti NVARCHAR(1000) NULL,
    LlojiDokumentit INT NULL,
    Eksporti BIT NULL,
    AgjentiID INT NULL
);
GO

IF OBJECT_ID(N'dbo.KARTELA_E_FURNITORIT', N'U') IS NULL
CREATE TABLE dbo.KARTELA_E_FURNITORIT (
    ID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IDFURNITOR INT NULL,
    DATA DATE NULL,
    NR_FATURES INT NULL,
    VITI INT NULL,
    KREDI DECIMAL(18,4) NULL,
    DEBI DECIMAL(18,4) NULL,
    DYQANI INT NULL,
    cash INT NULL,
    LlojiDokumentit INT NULL
);
GO

IF OBJECT_ID(N'dbo.Kartelat_TeNdryshme', N'U') IS NULL
CREATE TABLE dbo.Kartelat_TeNdryshme (
    DATA DATE NULL,
    DYQANI INT NULL,
    Cash INT NULL,
    Pershkrimi NVARCHAR(200) NULL,
    DEBI DECIMAL(18,4) NULL,
    KREDI DECIMAL(18,4) NULL
);
GO

IF OBJECT_ID(N'dbo.KARTELA_E_SHPENZIMEVE', N'U') IS NULL
CREATE TABLE dbo.KARTELA_E_SHPENZIMEVE (
    ShpenzimetID INT NULL,
    DATA DATE NULL,
    Vlera DECIMAL(18,4) NULL,
    DYQANI INT NULL
);
GO

IF OBJECT_ID(N'dbo.Shpenzimettbl', N'U') IS NULL
CREATE TABLE dbo.Shpenzimettbl (
    ID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    NR_SHpen INT NULL,
    DATA DATE NULL,
    NrFatures NVARCHAR(50) NULL,
    EmriBiznesit NVARCHAR(200) NULL,
    PartneriID INT NULL,
    FURNITORI INT NULL,
    Komenti NVARCHAR(500) NULL,
    Pershkrimi NVARCHAR(500) NULL,
    LlojiShpenzimitID INT NULL,
    LlojiID INT NULL,
    BlerjaPaTVSH DECIMAL(18,4) NULL,
    BlerjaMeTVSH DECIMAL(18,4) NULL,
    Vlera DECIMAL(18,4) NULL,
    TVSH DECIMAL(18,4) NULL,
    Cash INT NULL,
    MENYRA_E_PAGESES INT NULL,
    DYQANI INT NULL,
    Investim BIT NULL,
    DataPagese DATE NULL,
    OperatoriID INT NULL
);
GO

IF OBJECT_ID(N'dbo.Shpenzimet_Llojet', N'U') IS NULL
CREATE TABLE dbo.Shpenzimet_Llojet (
    ID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Emri NVARCHAR(100) NULL,
    DYQANI INT NULL
);
GO

-- ── Pricing, audit and invoice import ──────────────────────────────────

IF OBJECT_ID(N'dbo.Cmimorja_tbl', N'U') IS NULL
CREATE TABLE dbo.Cmimorja_tbl (
    ID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IDN INT NOT NULL,
    VITI INT NOT NULL,
    NR_FATURES INT NOT NULL,
    CMIMI_VJETR DECIMAL(18,4) NULL,
    CMIMI_RI DECIMAL(18,4) NULL,
    KOSTOJA_VJETR DECIMAL(18,4) NULL,
    MAZHA_RI DECIMAL(18,4) NULL,
    TVSH DECIMAL(18,4) NULL,
    DATA DATE NULL,
    LogedBy NVARCHAR(100) NULL,
    ValidFrom DATE NULL,
    ValidTo DATE NULL,
    VALIDIMI BIT NULL,
    Dyqani INT NULL
);
GO

IF OBJECT_ID(N'dbo.AuditLog', N'U') IS NULL
CREATE TABLE dbo.AuditLog (
    ID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Tabela NVARCHAR(100) NULL,
    RecordID INT NULL,
    Veprimi NVARCHAR(20) NULL,
    VleratVjetra NVARCHAR(MAX) NULL,
    VleratRe NVARCHAR(MAX) NULL,
    NdryshimNga NVARCHAR(100) NULL,
    NdryshimNe DATETIME NOT NULL DEFAULT GETDATE()
);
GO

IF OBJECT_ID(N'dbo.InvoiceImportCache', N'U') IS NULL
CREATE TABLE dbo.InvoiceImportCache (
    ID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    SupplierId INT NOT NULL,
    FileHash NVARCHAR(128) NOT NULL,
    FileName NVARCHAR(260) NULL,
    InvoiceNumber NVARCHAR(100) NULL,
    InvoiceJson NVARCHAR(MAX) NULL,
    CreatedBy NVARCHAR(100) NULL,
    CreatedAt DATETIME NOT NULL DEFAULT GETDATE(),
    UpdatedBy NVARCHAR(100) NULL,
    UpdatedAt DATETIME NULL
);
GO

-- Read with SELECT * into InvoiceImportTemplate, so the column names are the property names.
IF OBJECT_ID(N'dbo.InvoiceImportTemplates', N'U') IS NULL
CREATE TABLE dbo.InvoiceImportTemplates (
    ID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    SupplierId INT NOT NULL,
    Name NVARCHAR(200) NULL,
    Delimiter NVARCHAR(5) NULL,
    HeaderRow INT NULL,
    FirstDataRow INT NULL,
    BarcodeColumn NVARCHAR(100) NULL,
    ProductCodeColumn NVARCHAR(100) NULL,
    DescriptionColumn NVARCHAR(100) NULL,
    QuantityColumn NVARCHAR(100) NULL,
    UnitsPerPackageColumn NVARCHAR(100) NULL,
    UnitPriceWithoutVatColumn NVARCHAR(100) NULL,
    UnitPriceWithVatColumn NVARCHAR(100) NULL,
    DiscountPercentColumn NVARCHAR(100) NULL,
    ExtraDiscountPercentColumn NVARCHAR(100) NULL,
    VatPercentColumn NVARCHAR(100) NULL,
    LineTotalColumn NVARCHAR(100) NULL,
    Active BIT NULL,
    CreatedBy NVARCHAR(100) NULL,
    CreatedAt DATETIME NOT NULL DEFAULT GETDATE(),
    UpdatedBy NVARCHAR(100) NULL,
    UpdatedAt DATETIME NULL
);
GO

IF OBJECT_ID(N'dbo.InvoiceSupplierInstructions', N'U') IS NULL
CREATE TABLE dbo.InvoiceSupplierInstructions (
    ID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    SupplierId INT NOT NULL,
    Instructions NVARCHAR(MAX) NULL,
    CreatedBy NVARCHAR(100) NULL,
    CreatedAt DATETIME NOT NULL DEFAULT GETDATE(),
    UpdatedBy NVARCHAR(100) NULL,
    UpdatedAt DATETIME NULL
);
GO

-- ── Production (read by the reports only) ──────────────────────────────

IF OBJECT_ID(N'dbo.Prodhimi_tbl', N'U') IS NULL
CREATE TABLE dbo.Prodhimi_tbl (
    ID INT NOT NULL PRIMARY KEY,
    IDN INT NULL,
    NR_POROSISE INT NULL,
    VITI INT NULL,
    DATA DATE NULL,
    Statusi BIT NULL,
    SasiaProdhuar DECIMAL(18,3) NULL,
    SasiaPlani DECIMAL(18,3) NULL,
    KostoPrNjesi DECIMAL(18,4) NULL,
    DYQANI INT NULL
);
GO

IF OBJECT_ID(N'dbo.ProdhimiLendaPar_tbl', N'U') IS NULL
CREATE TABLE dbo.ProdhimiLendaPar_tbl (
    ProdhimiID INT NULL,
    IDN INT NULL,
    SasiaAktuale DECIMAL(18,3) NULL,
    SasiaPlani DECIMAL(18,3) NULL
);
GO

-- ── Seed rows, each only while its table is empty ──────────────────────

-- Store 1: the reports read store 1 when no branch is chosen.
IF NOT EXISTS (SELECT 1 FROM dbo.DYQANET_TBL)
BEGIN
    SET IDENTITY_INSERT dbo.DYQANET_TBL ON;
    INSERT INTO dbo.DYQANET_TBL (ID, DYQANI, VENDI, ADRESA, Statusi, Projekt)
    VALUES (1, N'Dyqani Qendror', NULL, NULL, 1, 0);
    SET IDENTITY_INSERT dbo.DYQANET_TBL OFF;
END
GO

-- Login Admin / admin (shifra = lowercase hex SHA-256 of the password); the store is chosen at login.
IF NOT EXISTS (SELECT 1 FROM dbo.Operatoret)
    INSERT INTO dbo.Operatoret (Emri_dhe_Mbiemri, shifra, dyqani, Roli, Aktiv, PasiQvalido)
    VALUES (N'Admin', N'8c6976e5b5410415bde908bd4dee15dfb167a9c873fc4bb8a81f6f2ab448a918', NULL, 3, 1, NULL);
GO

IF NOT EXISTS (SELECT 1 FROM dbo.Normativa_tbl)
    INSERT INTO dbo.Normativa_tbl (TVSH) VALUES (0), (8), (18);
GO

IF NOT EXISTS (SELECT 1 FROM dbo.MenyraPageses_tbl)
    INSERT INTO dbo.MenyraPageses_tbl (ID, Emri) VALUES (1, N'Kesh'), (2, N'Bankë');
GO

IF NOT EXISTS (SELECT 1 FROM dbo.NjesitMatese)
    INSERT INTO dbo.NjesitMatese (Njesia) VALUES (N'Copë');
GO

IF NOT EXISTS (SELECT 1 FROM dbo.Kompania_tbl)
    INSERT INTO dbo.Kompania_tbl (ID, KOMPANIA) VALUES (1, N'Bribefen');
GO

-- Codes 1-3 are fixed in the reports; 1 is raw material.
IF NOT EXISTS (SELECT 1 FROM dbo.LlojeteArtikujvetbl)
    INSERT INTO dbo.LlojeteArtikujvetbl (ID, Emri)
    VALUES (1, N'Lëndë e parë'), (2, N'Produkt i gatshëm'), (3, N'Mall tregtar');
GO
