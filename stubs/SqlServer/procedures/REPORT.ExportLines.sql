-- @TemplateFilePath nvarchar(500), @ResultFilePath nvarchar(500), @User nvarchar(100) = NULL
SELECT fill_workbook(@TemplateFilePath, @ResultFilePath, (SELECT json_group_array(json(Line)) FROM
    (SELECT json_array('Id', 'Name', 'Area') AS Line, 0 AS Id UNION ALL SELECT json_array(Id, Name, Area), Id FROM Lines ORDER BY Id))) AS _;
SELECT @ResultFilePath AS "ResultPath::nvarchar";
