-- @Name nvarchar(100), @Area nvarchar(50) = 'Melt', @User nvarchar(100) = NULL
SELECT raise_error('Line ' || @Name || ' already exists') AS _ WHERE EXISTS (SELECT 1 FROM Lines WHERE Name = @Name);
INSERT INTO Lines (Name, Area) VALUES (@Name, @Area);
SELECT last_insert_rowid() AS "Id::int";
