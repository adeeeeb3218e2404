-- AudCal database schema (SQLite). Run on every open: it only adds what is missing.
-- Ids are 64-bit: a 16-bit key token over a 48-bit counter. Times are Unix seconds.

CREATE TABLE IF NOT EXISTS SyncHistory (
    Id INTEGER PRIMARY KEY NOT NULL,
    ForeignId TEXT,
    SyncTime INTEGER NOT NULL DEFAULT 0,
    RecordStatus INT NOT NULL DEFAULT 0,
    CreatedOn INTEGER NOT NULL DEFAULT 0,
    LastModified INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS Images (
    Id INTEGER PRIMARY KEY NOT NULL,
    Name TEXT,
    Data BLOB,
    RecordStatus INT NOT NULL DEFAULT 0,
    CreatedOn INTEGER NOT NULL DEFAULT 0,
    LastModified INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS Manufacturers (
    Id INTEGER PRIMARY KEY NOT NULL,
    Name TEXT,
    RecordStatus INT NOT NULL DEFAULT 0,
    CreatedOn INTEGER NOT NULL DEFAULT 0,
    LastModified INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS Models (
    Id INTEGER PRIMARY KEY NOT NULL,
    Name TEXT,
    EquipmentType INT NOT NULL DEFAULT 0,
    RecordStatus INT NOT NULL DEFAULT 0,
    CreatedOn INTEGER NOT NULL DEFAULT 0,
    LastModified INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS Customers (
    Id INTEGER PRIMARY KEY NOT NULL,
    Name TEXT,
    RecordStatus INT NOT NULL DEFAULT 0,
    CreatedOn INTEGER NOT NULL DEFAULT 0,
    LastModified INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS Locations (
    Id INTEGER PRIMARY KEY NOT NULL,
    CustomerId INTEGER,
    Name TEXT,
    Address TEXT,
    Contact TEXT,
    Address1 TEXT,
    City TEXT,
    State TEXT,
    PostalCode TEXT,
    ContactName TEXT,
    ContactPhone TEXT,
    ContactEmail TEXT,
    RecordStatus INT NOT NULL DEFAULT 0,
    CreatedOn INTEGER NOT NULL DEFAULT 0,
    LastModified INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS Meters (
    Id INTEGER PRIMARY KEY NOT NULL,
    ManufacturerId INTEGER NOT NULL DEFAULT 0,
    ModelId INTEGER NOT NULL DEFAULT 0,
    Description TEXT,
    SerialNumber TEXT,
    CalDueDate INTEGER NOT NULL DEFAULT 0,
    RecordStatus INT NOT NULL DEFAULT 0,
    CreatedOn INTEGER NOT NULL DEFAULT 0,
    LastModified INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS Preamps (
    Id INTEGER PRIMARY KEY NOT NULL,
    ManufacturerId INTEGER NOT NULL DEFAULT 0,
    ModelId INTEGER NOT NULL DEFAULT 0,
    Description TEXT,
    SerialNumber TEXT,
    CalDueDate INTEGER NOT NULL DEFAULT 0,
    RecordStatus INT NOT NULL DEFAULT 0,
    CreatedOn INTEGER NOT NULL DEFAULT 0,
    LastModified INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS Microphones (
    Id INTEGER PRIMARY KEY NOT NULL,
    ManufacturerId INTEGER NOT NULL DEFAULT 0,
    ModelId INTEGER NOT NULL DEFAULT 0,
    Description TEXT,
    SerialNumber TEXT,
    CalDueDate INTEGER NOT NULL DEFAULT 0,
    Sensitivity REAL NOT NULL DEFAULT 0,
    ResponseCorrection BLOB,
    GridCorrection BLOB,
    RecordStatus INT NOT NULL DEFAULT 0,
    CreatedOn INTEGER NOT NULL DEFAULT 0,
    LastModified INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS Couplers (
    Id INTEGER PRIMARY KEY NOT NULL,
    ManufacturerId INTEGER NOT NULL DEFAULT 0,
    ModelId INTEGER NOT NULL DEFAULT 0,
    Description TEXT,
    SerialNumber TEXT,
    CalDueDate INTEGER NOT NULL DEFAULT 0,
    CouplerType INT NOT NULL DEFAULT 0,
    LegacyCouplerType INT NOT NULL DEFAULT 0,
    MicrophoneId INTEGER,
    RecordStatus INT NOT NULL DEFAULT 0,
    CreatedOn INTEGER NOT NULL DEFAULT 0,
    LastModified INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS Mastoids (
    Id INTEGER PRIMARY KEY NOT NULL,
    ManufacturerId INTEGER NOT NULL DEFAULT 0,
    ModelId INTEGER NOT NULL DEFAULT 0,
    Description TEXT,
    SerialNumber TEXT,
    CalDueDate INTEGER NOT NULL DEFAULT 0,
    Sensitivity REAL NOT NULL DEFAULT 0,
    MicrophoneId INTEGER,
    CouplerId INTEGER,
    RecordStatus INT NOT NULL DEFAULT 0,
    CreatedOn INTEGER NOT NULL DEFAULT 0,
    LastModified INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS Calibrators (
    Id INTEGER PRIMARY KEY NOT NULL,
    ManufacturerId INTEGER NOT NULL DEFAULT 0,
    ModelId INTEGER NOT NULL DEFAULT 0,
    Description TEXT,
    SerialNumber TEXT,
    CalDueDate INTEGER NOT NULL DEFAULT 0,
    CalFrequency REAL NOT NULL DEFAULT 0,
    CalLevel REAL NOT NULL DEFAULT 0,
    RecordStatus INT NOT NULL DEFAULT 0,
    CreatedOn INTEGER NOT NULL DEFAULT 0,
    LastModified INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS MastoidCouplerResponseXref (
    Id INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
    MastoidId INTEGER,
    CouplerId INTEGER,
    ResponseCorrection BLOB,
    RecordStatus INT NOT NULL DEFAULT 0,
    CreatedOn INTEGER NOT NULL DEFAULT 0,
    LastModified INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS Transducers (
    Id INTEGER PRIMARY KEY NOT NULL,
    ManufacturerId INTEGER NOT NULL DEFAULT 0,
    ModelId INTEGER NOT NULL DEFAULT 0,
    Description TEXT,
    SerialLeft TEXT,
    SerialRight TEXT,
    TransducerType INT NOT NULL DEFAULT 0,
    IsPreDefined BIT NOT NULL DEFAULT 0,
    Reference BLOB,
    ReceiverId INTEGER,
    RecordStatus INT NOT NULL DEFAULT 0,
    CreatedOn INTEGER NOT NULL DEFAULT 0,
    LastModified INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS Audiometers (
    Id INTEGER PRIMARY KEY NOT NULL,
    ManufacturerId INTEGER NOT NULL DEFAULT 0,
    ModelId INTEGER NOT NULL DEFAULT 0,
    Description TEXT,
    SerialNumber TEXT,
    CalDueDate INTEGER NOT NULL DEFAULT 0,
    AudiometerType INT NOT NULL DEFAULT 0,
    FmModulationRate REAL NOT NULL DEFAULT 0,
    FmDeviation REAL NOT NULL DEFAULT 0,
    InventoryNumber TEXT,
    NumberOfChannels INT NOT NULL DEFAULT 0,
    Options BLOB,
    Frequencies BLOB,
    LocationId INTEGER,
    SupraEarphoneId INTEGER,
    InsertEarphoneId INTEGER,
    CircumEarphoneId INTEGER,
    VibratorId INTEGER,
    SpeakerId INTEGER,
    RecordStatus INT NOT NULL DEFAULT 0,
    CreatedOn INTEGER NOT NULL DEFAULT 0,
    LastModified INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS TestSuiteResults (
    Id INTEGER PRIMARY KEY NOT NULL,
    AudiometerId INTEGER,
    TestDate INTEGER NOT NULL DEFAULT 0,
    TestResults BLOB,
    TestSelected BLOB,
    Notes TEXT,
    RecordStatus INT NOT NULL DEFAULT 0,
    CreatedOn INTEGER NOT NULL DEFAULT 0,
    LastModified INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS Booths (
    Id INTEGER PRIMARY KEY NOT NULL,
    BoothName TEXT,
    Description TEXT,
    TestDueDate INTEGER NOT NULL DEFAULT 0,
    CustomLevelLimits BLOB,
    LocationId INTEGER,
    RecordStatus INT NOT NULL DEFAULT 0,
    CreatedOn INTEGER NOT NULL DEFAULT 0,
    LastModified INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS FrequencyResults (
    Id INTEGER PRIMARY KEY NOT NULL,
    TestSuiteResultId INTEGER NOT NULL DEFAULT 0,
    TransducerType INT NOT NULL DEFAULT 0,
    SideTested INT,
    TransducerId INTEGER,
    ReceiverSetId INTEGER,
    IncidenceAngle INT NOT NULL DEFAULT 0,
    Frequency BLOB,
    IsForehead BIT NOT NULL DEFAULT 0,
    RecordStatus INT NOT NULL DEFAULT 0,
    CreatedOn INTEGER NOT NULL DEFAULT 0,
    LastModified INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS DistortionResults (
    Id INTEGER PRIMARY KEY NOT NULL,
    TestSuiteResultId INTEGER NOT NULL DEFAULT 0,
    TransducerType INT NOT NULL DEFAULT 0,
    SideTested INT,
    TransducerId INTEGER,
    ReceiverSetId INTEGER,
    IncidenceAngle INT NOT NULL DEFAULT 0,
    FundamentalFreq BLOB,
    FundamentalLevel BLOB,
    Harmonic2 BLOB,
    Harmonic3 BLOB,
    Harmonic4 BLOB,
    Harmonic5 BLOB,
    TotalHarmonicDistortion BLOB,
    RecordStatus INT NOT NULL DEFAULT 0,
    CreatedOn INTEGER NOT NULL DEFAULT 0,
    LastModified INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS HearingLevelResults (
    Id INTEGER PRIMARY KEY NOT NULL,
    TestSuiteResultId INTEGER NOT NULL DEFAULT 0,
    TransducerType INT NOT NULL DEFAULT 0,
    SideTested INT,
    TransducerId INTEGER,
    ReceiverSetId INTEGER,
    IncidenceAngle INT NOT NULL DEFAULT 0,
    MeasuredSPL BLOB,
    HearingLevel BLOB,
    SelectedHL BLOB,
    IsForehead BIT NOT NULL DEFAULT 0,
    RecordStatus INT NOT NULL DEFAULT 0,
    CreatedOn INTEGER NOT NULL DEFAULT 0,
    LastModified INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS LinearityResults (
    Id INTEGER PRIMARY KEY NOT NULL,
    TestSuiteResultId INTEGER NOT NULL DEFAULT 0,
    TransducerType INT NOT NULL DEFAULT 0,
    SideTested INT,
    TransducerId INTEGER,
    ReceiverSetId INTEGER,
    IncidenceAngle INT NOT NULL DEFAULT 0,
    Frequency REAL NOT NULL DEFAULT 0,
    MeasuredSPL BLOB,
    HearingLevel BLOB,
    AccumulatedError REAL NOT NULL DEFAULT 0,
    NoiseFloor REAL NOT NULL DEFAULT 0,
    TestType INT NOT NULL DEFAULT 0,
    dBMaxLevel INT NOT NULL DEFAULT 0,
    dBStep INT NOT NULL DEFAULT 0,
    RecordStatus INT NOT NULL DEFAULT 0,
    CreatedOn INTEGER NOT NULL DEFAULT 0,
    LastModified INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS PulseResults (
    Id INTEGER PRIMARY KEY NOT NULL,
    TestSuiteResultId INTEGER NOT NULL DEFAULT 0,
    TransducerType INT NOT NULL DEFAULT 0,
    SideTested INT,
    TransducerId INTEGER,
    ReceiverSetId INTEGER,
    IncidenceAngle INT NOT NULL DEFAULT 0,
    RiseTime REAL NOT NULL DEFAULT 0,
    FallTime REAL NOT NULL DEFAULT 0,
    OnTime REAL NOT NULL DEFAULT 0,
    OffTime REAL NOT NULL DEFAULT 0,
    PlateauTime REAL NOT NULL DEFAULT 0,
    Overshoot REAL NOT NULL DEFAULT 0,
    PulseLevel REAL NOT NULL DEFAULT 0,
    SetNumber INT NOT NULL DEFAULT 0,
    Flag0 INT NOT NULL DEFAULT 0,
    Flag1 INT NOT NULL DEFAULT 0,
    RecordStatus INT NOT NULL DEFAULT 0,
    CreatedOn INTEGER NOT NULL DEFAULT 0,
    LastModified INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS CrossTalkResults (
    Id INTEGER PRIMARY KEY NOT NULL,
    TestSuiteResultId INTEGER NOT NULL DEFAULT 0,
    TransducerType INT NOT NULL DEFAULT 0,
    SideTested INT,
    TransducerId INTEGER,
    ReceiverSetId INTEGER,
    IncidenceAngle INT NOT NULL DEFAULT 0,
    Frequency REAL NOT NULL DEFAULT 0,
    ToneOn BLOB,
    ToneOff BLOB,
    RecordStatus INT NOT NULL DEFAULT 0,
    CreatedOn INTEGER NOT NULL DEFAULT 0,
    LastModified INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS FreqModulationResults (
    Id INTEGER PRIMARY KEY NOT NULL,
    TestSuiteResultId INTEGER NOT NULL DEFAULT 0,
    TransducerType INT NOT NULL DEFAULT 0,
    SideTested INT,
    TransducerId INTEGER,
    ReceiverSetId INTEGER,
    IncidenceAngle INT NOT NULL DEFAULT 0,
    Frequency BLOB,
    ModulationRate BLOB,
    MinFrequency BLOB,
    MaxFrequency BLOB,
    Flag0 BLOB,
    Flag1 BLOB,
    RecordStatus INT NOT NULL DEFAULT 0,
    CreatedOn INTEGER NOT NULL DEFAULT 0,
    LastModified INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS NarrowBandResults (
    Id INTEGER PRIMARY KEY NOT NULL,
    TestSuiteResultId INTEGER NOT NULL DEFAULT 0,
    TransducerType INT NOT NULL DEFAULT 0,
    SideTested INT,
    TransducerId INTEGER,
    ReceiverSetId INTEGER,
    IncidenceAngle INT NOT NULL DEFAULT 0,
    MeasuredSPL BLOB,
    HearingLevel BLOB,
    SelectedHL BLOB,
    IsForehead BIT NOT NULL DEFAULT 0,
    RecordStatus INT NOT NULL DEFAULT 0,
    CreatedOn INTEGER NOT NULL DEFAULT 0,
    LastModified INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS BroadBandResults (
    Id INTEGER PRIMARY KEY NOT NULL,
    TestSuiteResultId INTEGER NOT NULL DEFAULT 0,
    TransducerType INT NOT NULL DEFAULT 0,
    SideTested INT,
    TransducerId INTEGER,
    ReceiverSetId INTEGER,
    IncidenceAngle INT NOT NULL DEFAULT 0,
    SplAt1000Hz BLOB,
    HearingLevel BLOB,
    SelectedHL INT NOT NULL DEFAULT 0,
    DataType INT NOT NULL DEFAULT 0,
    FftData BLOB,
    RecordStatus INT NOT NULL DEFAULT 0,
    CreatedOn INTEGER NOT NULL DEFAULT 0,
    LastModified INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS SpeechResults (
    Id INTEGER PRIMARY KEY NOT NULL,
    TestSuiteResultId INTEGER NOT NULL DEFAULT 0,
    TransducerType INT NOT NULL DEFAULT 0,
    SideTested INT,
    TransducerId INTEGER,
    ReceiverSetId INTEGER,
    IncidenceAngle INT NOT NULL DEFAULT 0,
    MeasuredSPL BLOB,
    HearingLevel BLOB,
    SelectedHL INT NOT NULL DEFAULT 0,
    IsForehead BIT NOT NULL DEFAULT 0,
    RecordStatus INT NOT NULL DEFAULT 0,
    CreatedOn INTEGER NOT NULL DEFAULT 0,
    LastModified INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS SpeechDistortionResults (
    Id INTEGER PRIMARY KEY NOT NULL,
    TestSuiteResultId INTEGER NOT NULL DEFAULT 0,
    TransducerType INT NOT NULL DEFAULT 0,
    SideTested INT,
    TransducerId INTEGER,
    ReceiverSetId INTEGER,
    IncidenceAngle INT NOT NULL DEFAULT 0,
    Distortion BLOB,
    RecordStatus INT NOT NULL DEFAULT 0,
    CreatedOn INTEGER NOT NULL DEFAULT 0,
    LastModified INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS BoothTestResults (
    Id INTEGER PRIMARY KEY NOT NULL,
    BoothId INTEGER,
    TestName TEXT,
    TestDate INTEGER NOT NULL DEFAULT 0,
    RecordStatus INT NOT NULL DEFAULT 0,
    CreatedOn INTEGER NOT NULL DEFAULT 0,
    LastModified INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS AmbientResults (
    Id INTEGER PRIMARY KEY NOT NULL,
    BoothTestResultId INTEGER NOT NULL DEFAULT 0,
    MeasuredThirdOctaveSPL BLOB,
    RecordStatus INT NOT NULL DEFAULT 0,
    CreatedOn INTEGER NOT NULL DEFAULT 0,
    LastModified INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS ReceiverSets (
    Id INTEGER PRIMARY KEY NOT NULL,
    MastoidId INTEGER,
    CouplerId INTEGER,
    MicrophoneId INTEGER,
    RecordStatus INT NOT NULL DEFAULT 0,
    CreatedOn INTEGER NOT NULL DEFAULT 0,
    LastModified INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS EquipmentUsedInTests (
    Id INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
    TestResultId INTEGER NOT NULL DEFAULT 0,
    EquipmentId INTEGER,
    EquipmentType INT NOT NULL DEFAULT 0,
    EquipmentSubType INT NOT NULL DEFAULT 0,
    RecordStatus INT NOT NULL DEFAULT 0,
    CreatedOn INTEGER NOT NULL DEFAULT 0,
    LastModified INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS RETSPLSaves (
    Id INTEGER PRIMARY KEY NOT NULL,
    TransducerId INTEGER,
    RETSPL BLOB,
    RecordStatus INT NOT NULL DEFAULT 0,
    CreatedOn INTEGER NOT NULL DEFAULT 0,
    LastModified INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS SchemaInfo (
    SchemaVersion INT NOT NULL
);
INSERT INTO SchemaInfo (SchemaVersion) SELECT 1 WHERE NOT EXISTS (SELECT 1 FROM SchemaInfo);
