-- @User nvarchar(100) = NULL
SELECT ProcedureName FROM Permissions WHERE Username = @User ORDER BY ProcedureName;
