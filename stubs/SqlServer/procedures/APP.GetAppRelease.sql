-- @Id int
SELECT * FROM AppReleases WHERE Id = @Id;
