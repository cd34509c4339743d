-- @FileId int, @User nvarchar(100) = NULL
SELECT Id, FileName, RelativePath FROM UploadedFiles WHERE Id = @FileId;
