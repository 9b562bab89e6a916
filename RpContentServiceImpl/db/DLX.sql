-- DLX database (SQLite): the tables and columns the content service and its stand-ins use.
-- Applied by DlxDatabase.Open() when the database file has no tables yet.
-- Key: Id (the schedule: RecordId); a reference navigation X is stored in column XId.
-- Foreign keys are checked when a SaveChanges commits (DlxDatabase.Open turns them on).

CREATE TABLE ContentSearchStarter (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT,
    Filters TEXT,
    GlyphURL TEXT,
    ShortDescTextFile TEXT,
    LongDescTextFile TEXT,
    DisplayName TEXT,
    Description TEXT,
    IsEnabled INTEGER,
    RollOnDayOfYear INTEGER,
    RollOffDayOfYear INTEGER
);

CREATE TABLE ContentSearchStarterCountry (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    CountryCode TEXT,
    ContentSearchStarterId INTEGER REFERENCES ContentSearchStarter(Id) DEFERRABLE INITIALLY DEFERRED
);

CREATE TABLE ContentCategory (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    CategoryName TEXT,
    DisplayName TEXT,
    Description TEXT
);

CREATE TABLE ContentCategorySubmitterIdXRef (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    SubmitterId TEXT,
    SortOrder INTEGER,
    IsEnabled INTEGER,
    ContentCategoryId INTEGER REFERENCES ContentCategory(Id) DEFERRABLE INITIALLY DEFERRED
);

CREATE TABLE ContentCategorySearchStarterXRef (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    IsEnabled INTEGER,
    IsEnabledAfterRollOff INTEGER,
    SortOrder INTEGER,
    ContentCategoryId INTEGER REFERENCES ContentCategory(Id) DEFERRABLE INITIALLY DEFERRED,
    ContentSearchStarterId INTEGER REFERENCES ContentSearchStarter(Id) DEFERRABLE INITIALLY DEFERRED
);

CREATE TABLE ContentCategorySearchStarterSchedule (
    RecordId INTEGER PRIMARY KEY AUTOINCREMENT,
    ContentCategoryId INTEGER,
    ContentSearchStarterId INTEGER,
    ActivationDayOfYear INTEGER,
    DeactivationDayOfYear INTEGER,
    SlotNumber INTEGER
);

CREATE TABLE Translation (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    LookupKey TEXT,
    LanguageCode INTEGER,
    Text TEXT,
    IsVelnetoInstalled INTEGER,
    Filter TEXT,
    Units INTEGER,
    MetricText TEXT
);

CREATE TABLE ContentInfo (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Identifier TEXT,
    Usage TEXT,
    Class TEXT,
    AspectRatio TEXT,
    ContentDate DATETIME,
    Width REAL,
    Height REAL,
    ExpiresAt DATETIME,
    Popularity INTEGER,
    BulkAvailable INTEGER,
    UpdatedAt DATETIME,
    BearsRoyalty INTEGER,
    ImageHoleCount INTEGER,
    DesignerId INTEGER,
    VendorId INTEGER
);

CREATE TABLE ContentInfoLanguage (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    LanguageCode INTEGER,
    ContentInfoId INTEGER
);

CREATE TABLE ContentGrouping (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ContentInfoId INTEGER,
    Group0Id INTEGER,
    Group1Id INTEGER,
    Group2Id INTEGER,
    Group3Id INTEGER,
    Group4Id INTEGER,
    Group5Id INTEGER,
    Group6Id INTEGER,
    Group7Id INTEGER,
    Group8Id INTEGER,
    Group9Id INTEGER
);

CREATE TABLE "Group" (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Identifier TEXT,
    Active INTEGER,
    CreatedAt DATETIME
);

CREATE TABLE Designer (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT
);

CREATE TABLE Vendor (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT
);

CREATE TABLE ContentToProductXRef (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ProductIdentifier TEXT,
    ContentInfoId INTEGER
);

CREATE TABLE RetailSite (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Identifier TEXT,
    CreatedAt DATETIME
);

CREATE TABLE RetailSiteSubmitterIdXRef (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    SubmitterId TEXT,
    RetailSiteId INTEGER
);

CREATE TABLE ContentInfoRetailSiteXRef (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ContentInfoId INTEGER,
    RetailSiteId INTEGER
);

-- Languages: the country's LCNs, comma separated, first = the country's default (CountryProperty).
CREATE TABLE Country (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Code2 TEXT,
    Languages TEXT
);

-- Read by DlxDbClassesDataContext (LINQ to SQL).
CREATE TABLE ProductProperties (
    productIdentifier TEXT,
    propertyName TEXT,
    propertyValue TEXT
);

-- The back-end content service (ServiceRef.ContentServiceClient): where content is sold, its
-- linked classifications (a group with a sub group, each named GROUP0..GROUP9), which content
-- belongs to which design (a ContentInfo row whose Usage is a DesignUsageType name), and asset
-- files (FileName under the content's folder; Resolution NULL = every resolution).
CREATE TABLE ContentInfoCountry (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    CountryCode TEXT,
    ContentInfoId INTEGER
);

CREATE TABLE ContentLinkedClassification (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    GroupingType TEXT,
    SubGroupingType TEXT,
    ContentInfoId INTEGER,
    GroupId INTEGER,
    SubGroupId INTEGER
);

CREATE TABLE DesignContentXRef (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    DesignId INTEGER,
    ContentInfoId INTEGER
);

CREATE TABLE ContentAsset (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    AssetGroup INTEGER,
    Type TEXT,
    Description TEXT,
    FileName TEXT,
    Resolution TEXT,
    ContentInfoId INTEGER
);
