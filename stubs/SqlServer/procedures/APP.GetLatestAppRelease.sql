-- @AppCode nvarchar(50), @Platform nvarchar(20) = NULL
SELECT * FROM AppReleases WHERE AppCode = @AppCode AND (@Platform IS NULL OR Platform = @Platform) ORDER BY Id DESC LIMIT 1;
