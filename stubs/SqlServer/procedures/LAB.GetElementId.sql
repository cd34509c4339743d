-- @elementName nvarchar(50)
SELECT COALESCE((SELECT Id FROM Element WHERE Name = @elementName), 0) AS RETURN_VALUE;
