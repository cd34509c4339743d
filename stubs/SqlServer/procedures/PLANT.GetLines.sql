-- @Area nvarchar(50) = NULL, @User nvarchar(100) = NULL
SELECT Id AS "Id::int", Name, Area FROM Lines WHERE @Area IS NULL OR Area = @Area ORDER BY Id;
