-- @User nvarchar(100) = NULL, @ProcedureName nvarchar(200)
WITH allowed AS (SELECT EXISTS (SELECT 1 FROM Permissions WHERE Username = @User
  AND (ProcedureName = '*' OR ProcedureName = lower(replace(replace(@ProcedureName, '[', ''), ']', '')))) AS Yes)
SELECT Yes AS "IsAllowed::bit", CASE WHEN Yes THEN NULL ELSE 'User ' || COALESCE(@User, '') || ' is not allowed to execute ' || @ProcedureName END AS "ErrorMessage::nvarchar"
FROM allowed;
