-- @NodeName nvarchar(100) = NULL
SELECT TagId, TagName, TagType, Alias, Color, MinScale, MaxScale, Unit FROM TrendTags
WHERE (@NodeName IS NULL AND ParentName IS NULL) OR ParentName = @NodeName ORDER BY TagName;
