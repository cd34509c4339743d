-- Tables of the SQL Server stand-in (SQLite), with plain demo rows.

CREATE TABLE Users (Id INT PRIMARY KEY, Username NVARCHAR(100) UNIQUE, Password NVARCHAR(100), FirstName NVARCHAR(100), LastName NVARCHAR(100), Permissions NVARCHAR(200), Enabled BIT);
INSERT INTO Users VALUES
  (1, 'admin', 'admin123', 'Ada', 'Admin', 'admin', 1),
  (2, 'operator', 'operator123', 'Otto', 'Operator', 'operator', 1),
  (3, 'ada.lovelace@contoso.test', 'unused-password', 'Ada', 'Lovelace', 'operator', 1);

-- '*' allows every procedure.
CREATE TABLE Permissions (Username NVARCHAR(100), ProcedureName NVARCHAR(200));
INSERT INTO Permissions VALUES
  ('admin', '*'),
  ('operator', 'plant.getlines'), ('operator', 'plant.getlinesjson'), ('operator', 'system.getuploadfolders'),
  ('operator', 'system.insertuploadedfile'), ('operator', 'system.getuploadedfile'),
  ('ada.lovelace@contoso.test', 'plant.getlines');

CREATE TABLE CacheableActions (ActionId INT PRIMARY KEY, ActionName NVARCHAR(200));
INSERT INTO CacheableActions VALUES (1, 'PLANT.GetLines'), (2, 'PLANT.GetLinesJSON'), (3, 'REPORT.GetLineReport');
CREATE TABLE QueryCacheConfiguration (ActionId INT PRIMARY KEY, ActionName NVARCHAR(200), TTLSeconds INT, IsActive BIT);
INSERT INTO QueryCacheConfiguration VALUES (1, 'PLANT.GetLines', 300, 1), (3, 'REPORT.GetLineReport', 300, 0);

-- A successful call of ProcedureName makes the cached answers of InvalidatedProcedure stale.
CREATE TABLE ProcedureInvalidation (ProcedureName NVARCHAR(200), InvalidatedProcedure NVARCHAR(200));
INSERT INTO ProcedureInvalidation VALUES ('plant.insertline', 'PLANT.GetLines'), ('plant.insertline', 'PLANT.GetLinesJSON');

CREATE TABLE Lines (Id INTEGER PRIMARY KEY, Name NVARCHAR(100) UNIQUE, Area NVARCHAR(50));
INSERT INTO Lines (Name, Area) VALUES ('Caster 1', 'Casting'), ('Furnace A', 'Melt');

CREATE TABLE Measurements (Id INTEGER PRIMARY KEY, Name NVARCHAR(100), Value FLOAT, Batch NVARCHAR(50), ImportedBy NVARCHAR(100));

CREATE TABLE ClientTelemetry (Id INTEGER PRIMARY KEY, ClientId NVARCHAR(36), SessionId NVARCHAR(36), EventType NVARCHAR(50), Path NVARCHAR(500), Username NVARCHAR(100), PayloadJson NVARCHAR(4000), CreatedAt DATETIME);
CREATE TABLE ClientTelemetryDailyStats (Day NVARCHAR(10), EventType NVARCHAR(50), Events INT);

CREATE TABLE UploadFolders (FolderId INT PRIMARY KEY, FolderName NVARCHAR(100));
INSERT INTO UploadFolders VALUES (1, 'documents'), (2, 'images');
CREATE TABLE UploadedFiles (Id INTEGER PRIMARY KEY, FileName NVARCHAR(260), RelativePath NVARCHAR(500), FolderName NVARCHAR(100), UploadedBy NVARCHAR(100), UploadedAt DATETIME);

CREATE TABLE AppReleases (Id INTEGER PRIMARY KEY, AppCode NVARCHAR(50), Platform NVARCHAR(20), Version NVARCHAR(20), Build NVARCHAR(20), FileName NVARCHAR(260), Sha256 NVARCHAR(64), SizeBytes BIGINT, DownloadUrl NVARCHAR(500), UploadedBy NVARCHAR(100), UploadedAt DATETIME);

-- Trend tags: folders have no TagId; times are milliseconds since 0001-01-01.
CREATE TABLE TrendTags (TagId INT, TagName NVARCHAR(100), TagType NVARCHAR(10), Alias NVARCHAR(100), Color NVARCHAR(10), MinScale FLOAT, MaxScale FLOAT, Unit NVARCHAR(20), ParentName NVARCHAR(100));
INSERT INTO TrendTags VALUES
  (NULL, 'Furnace', NULL, NULL, NULL, NULL, NULL, NULL, NULL),
  (NULL, 'Caster', NULL, NULL, NULL, NULL, NULL, NULL, NULL),
  (1, 'Furnace.Temperature', 'Analog', 'Bath temperature', '#e53935', 1400, 1700, 'degC', 'Furnace'),
  (2, 'Furnace.PowerOn', 'Digital', 'Power on', '#43a047', 0, 1, NULL, 'Furnace'),
  (3, 'Caster.Speed', 'Analog', 'Casting speed', '#1e88e5', 0, 5, 'm/min', 'Caster');
CREATE TABLE TrendValues (TagId INT, Timestamp BIGINT, Value REAL);
-- Tag 1 every minute from 2026-01-01 00:00 UTC (63902822400000), tag 2 every two minutes, tag 3 none.
WITH RECURSIVE n(i) AS (SELECT 0 UNION ALL SELECT i + 1 FROM n WHERE i < 59)
INSERT INTO TrendValues SELECT 1, 63902822400000 + i * 60000, 1500 + (i % 10) * 2.5 FROM n;
WITH RECURSIVE n(i) AS (SELECT 0 UNION ALL SELECT i + 1 FROM n WHERE i < 29)
INSERT INTO TrendValues SELECT 2, 63902822400000 + i * 120000, i % 2 FROM n;

-- Forms: instance 1 is a crane inspection (layout T), instance 2 a golf cart check (layout D).
CREATE TABLE FormQuestions (FormInstanceId INT, SortOrder INT, QuestionText NVARCHAR(500), ProductionDate NVARCHAR(20), Shift NVARCHAR(10), Crew NVARCHAR(10), SectionName NVARCHAR(100), AssetName NVARCHAR(100), SectionTitle NVARCHAR(100), LayoutParameters NVARCHAR(200), Acceptable NVARCHAR(1), Defective NVARCHAR(1), NA NVARCHAR(1), LayoutCode NVARCHAR(1), Comments NVARCHAR(500), FormInstanceComments NVARCHAR(500), SelectedOptionText NVARCHAR(50));
INSERT INTO FormQuestions VALUES
  (1, 1, 'Hoist brakes hold the load', '2026-01-05', 'A', '1', 'Hoist', 'Overhead Crane 12', 'Item', NULL, NULL, NULL, NULL, 'T', '', 'Checked before the first lift', 'OK'),
  (1, 2, 'Wire rope free of kinks and broken wires', '2026-01-05', 'A', '1', 'Hoist', 'Overhead Crane 12', 'Item', NULL, NULL, NULL, NULL, 'T', 'Two broken wires at the drum', 'Checked before the first lift', 'NOT OK'),
  (1, 3, 'Pendant buttons return to off', '2026-01-05', 'A', '1', 'Controls', 'Overhead Crane 12', 'Item', NULL, NULL, NULL, NULL, 'T', '', 'Checked before the first lift', 'OK'),
  (1, 4, 'Header row', '2026-01-05', 'A', '1', '-', 'Overhead Crane 12', NULL, NULL, NULL, NULL, NULL, 'T', '', 'Checked before the first lift', NULL),
  (2, 1, 'Tires and wheels', '2026-01-06', 'B', '2', 'Walk around', 'Golf Cart 7', 'Item', NULL, '1', '0', '0', 'D', '', '', NULL),
  (2, 2, 'Brakes and parking brake', '2026-01-06', 'B', '2', 'Walk around', 'Golf Cart 7', 'Item', NULL, '0', '1', '0', 'D', 'Parking brake slips', '', NULL);
-- Instance 3 is long enough to need a second page.
WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 60)
INSERT INTO FormQuestions SELECT 3, i, 'Girder weld ' || i || ' free of cracks', '2026-01-07', 'C', '3', 'Structure', 'Gantry Crane 4', 'Item', NULL, NULL, NULL, NULL, 'T', '', '', 'OK' FROM n;
CREATE TABLE FormOptions (FormInstanceId INT, SectionName NVARCHAR(100), OptionText NVARCHAR(50));
INSERT INTO FormOptions VALUES (1, 'Hoist', 'OK'), (1, 'Hoist', 'NOT OK'), (1, 'Hoist', 'N/A'), (1, 'Controls', 'OK'), (1, 'Controls', 'NOT OK'), (3, 'Structure', 'OK'), (3, 'Structure', 'NOT OK');

-- Grades and their chemistry limits.
CREATE TABLE Grade (Id INTEGER PRIMARY KEY, Name NVARCHAR(100) UNIQUE, Comments NVARCHAR(500), Enabled BIT);
INSERT INTO Grade (Name, Comments, Enabled) VALUES ('DEMO-1010', 'Seeded', 1);
CREATE TABLE Element (Id INTEGER PRIMARY KEY, Name NVARCHAR(50) UNIQUE, Decimals INT, SortOrder INT, Enabled BIT);
INSERT INTO Element (Name, Decimals, SortOrder, Enabled) VALUES ('C', 4, 1, 1), ('Mn', 4, 2, 1);
CREATE TABLE GradeChemistryLimit (Id INTEGER PRIMARY KEY, GradeId INT, ElementId INT, MinValue REAL, AimValue REAL, MaxValue REAL, Enabled BIT);
INSERT INTO GradeChemistryLimit (GradeId, ElementId, MinValue, AimValue, MaxValue, Enabled) VALUES (1, 1, 0.05, -1, 0.10, 1);
