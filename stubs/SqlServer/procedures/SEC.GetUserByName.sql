-- @Username nvarchar(100)
SELECT Id, FirstName, LastName, Username, Permissions FROM Users WHERE Username = @Username AND Enabled = 1;
