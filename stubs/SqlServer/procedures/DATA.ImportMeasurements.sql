-- @Data nvarchar(max), @Batch nvarchar(50) = NULL, @User nvarchar(100) = NULL
INSERT INTO Measurements (Name, Value, Batch, ImportedBy)
SELECT json_extract(value, '$.Name'), json_extract(value, '$.Value'), @Batch, @User FROM json_each(@Data);
SELECT json_array_length(@Data) AS "Imported::int";
SELECT json_array_length(@Data) AS RETURN_VALUE;
