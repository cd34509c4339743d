-- @Id int = NULL, @Name nvarchar(100), @Comments nvarchar(500) = NULL, @Enabled bit = 1, @User nvarchar(100) = NULL
SELECT raise_error('Grade name ''' || @Name || ''' is already in use') AS _
WHERE EXISTS (SELECT 1 FROM Grade WHERE Name = @Name AND (@Id IS NULL OR Id <> @Id));
UPDATE Grade SET Name = @Name, Comments = @Comments, Enabled = @Enabled WHERE Id = @Id;
INSERT INTO Grade (Name, Comments, Enabled) SELECT @Name, @Comments, @Enabled WHERE @Id IS NULL;
SELECT COALESCE(@Id, last_insert_rowid()) AS "Id::int";
