--
SELECT Id, FirstName, LastName, Username, Permissions FROM Users WHERE Enabled = 1 ORDER BY Id;
