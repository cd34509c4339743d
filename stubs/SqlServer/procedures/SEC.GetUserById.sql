-- @UserId int
SELECT Id, FirstName, LastName, Username, Permissions FROM Users WHERE Id = @UserId AND Enabled = 1;
