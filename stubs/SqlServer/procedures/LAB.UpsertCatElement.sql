-- @Id int = NULL, @Name nvarchar(50), @decimals int = 4, @order int = 0, @enabled bit = 1, @User nvarchar(100) = NULL
UPDATE Element SET Name = @Name, Decimals = @decimals, SortOrder = @order, Enabled = @enabled WHERE Id = @Id;
INSERT INTO Element (Name, Decimals, SortOrder, Enabled) SELECT @Name, @decimals, @order, @enabled WHERE @Id IS NULL;
SELECT COALESCE(@Id, last_insert_rowid()) AS "Id::int";
