-- @GradeId int, @ElementId int, @MinValue real, @AimValue real, @MaxValue real, @User nvarchar(100) = NULL
DELETE FROM GradeChemistryLimit WHERE GradeId = @GradeId AND ElementId = @ElementId;
INSERT INTO GradeChemistryLimit (GradeId, ElementId, MinValue, AimValue, MaxValue, Enabled) VALUES (@GradeId, @ElementId, @MinValue, @AimValue, @MaxValue, 1);
