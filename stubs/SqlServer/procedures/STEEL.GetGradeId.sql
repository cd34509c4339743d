-- @GradeName nvarchar(100)
SELECT Id AS GradeId FROM Grade WHERE Name = @GradeName;
