-- @GradeId int, @User nvarchar(100) = NULL
SELECT l.Id AS GradeChemistryLimitId, l.Enabled, l.ElementId, e.Name AS ElementName, l.MaxValue, l.MinValue
FROM GradeChemistryLimit l JOIN Element e ON e.Id = l.ElementId WHERE l.GradeId = @GradeId ORDER BY e.SortOrder;
