-- @FileName nvarchar(260), @RelativePath nvarchar(500), @FolderName nvarchar(100) = NULL, @User nvarchar(100) = NULL
INSERT INTO UploadedFiles (FileName, RelativePath, FolderName, UploadedBy, UploadedAt) VALUES (@FileName, @RelativePath, @FolderName, @User, datetime('now'));
SELECT last_insert_rowid() AS "Id::int";
