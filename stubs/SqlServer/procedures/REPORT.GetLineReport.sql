-- @User nvarchar(100) = NULL
SELECT Id AS "Id::int", Name, Area FROM Lines ORDER BY Id;
SELECT Area, COUNT(*) AS "Lines::int" FROM Lines GROUP BY Area ORDER BY Area;
SELECT @User AS "RequestedBy::nvarchar";
