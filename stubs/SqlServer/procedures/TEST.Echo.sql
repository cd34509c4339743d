-- @Text nvarchar(100) = 'hello', @Number int = NULL, @User nvarchar(100) = NULL, @Length int = NULL OUTPUT
SELECT @Text AS "Text::nvarchar", @Number AS "Number::int", @User AS "UserName::nvarchar";
SELECT length(@Text) AS "@Length";
SELECT 7 AS RETURN_VALUE;
