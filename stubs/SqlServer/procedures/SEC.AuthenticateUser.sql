-- @Username nvarchar(100), @Password nvarchar(100)
SELECT Id, FirstName, LastName, Username, Permissions FROM Users WHERE Username = @Username AND Password = @Password AND Enabled = 1;
