-- @UserId int, @Password nvarchar(100), @User nvarchar(100)
SELECT raise_error('User ' || @UserId || ' does not exist') AS _ WHERE NOT EXISTS (SELECT 1 FROM Users WHERE Id = @UserId);
SELECT raise_error('The password cannot be empty') AS _ WHERE COALESCE(@Password, '') = '';
UPDATE Users SET Password = @Password WHERE Id = @UserId;
