-- @AppCode nvarchar(50), @Platform nvarchar(20), @Version nvarchar(20), @Build nvarchar(20), @FileName nvarchar(260), @Sha256 nvarchar(64), @SizeBytes bigint, @BaseUrl nvarchar(500), @User nvarchar(100)
INSERT INTO AppReleases (AppCode, Platform, Version, Build, FileName, Sha256, SizeBytes, UploadedBy, UploadedAt)
VALUES (@AppCode, @Platform, @Version, @Build, @FileName, @Sha256, @SizeBytes, @User, datetime('now'));
UPDATE AppReleases SET DownloadUrl = @BaseUrl || '/appReleases/' || Id || '/download' WHERE Id = last_insert_rowid();
SELECT * FROM AppReleases WHERE Id = last_insert_rowid();
