-- @GradeId int, @ElementId int, @User nvarchar(100) = NULL
DELETE FROM GradeChemistryLimit WHERE GradeId = @GradeId AND ElementId = @ElementId;
