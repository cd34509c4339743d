-- @FormInstanceId int
SELECT QuestionText, ProductionDate, Shift, Crew, SectionName, AssetName, SectionTitle, LayoutParameters, Acceptable, Defective, NA,
       LayoutCode, Comments, FormInstanceComments, SelectedOptionText
FROM FormQuestions WHERE FormInstanceId = @FormInstanceId ORDER BY SortOrder;
SELECT SectionName, OptionText FROM FormOptions WHERE FormInstanceId = @FormInstanceId;
