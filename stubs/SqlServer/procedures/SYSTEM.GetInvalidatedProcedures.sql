-- @ProcedureName nvarchar(200)
SELECT InvalidatedProcedure AS ProcedureName FROM ProcedureInvalidation
WHERE ProcedureName = lower(replace(replace(@ProcedureName, '[', ''), ']', ''));
