-- @User nvarchar(100) = NULL
SELECT FolderId, FolderName FROM UploadFolders ORDER BY FolderId;
