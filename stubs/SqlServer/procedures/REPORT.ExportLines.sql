-- @TemplateFilePath nvarchar(500), @ResultFilePath nvarchar(500), @User nvarchar(100) = NULL
SELECT write_file(@ResultFilePath, read_file(@TemplateFilePath)) AS _;
SELECT @ResultFilePath AS "ResultPath::nvarchar";
