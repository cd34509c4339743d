-- @OnlyActive bit = NULL
--IF @OnlyActive = 1
SELECT ActionId, ActionName, TTLSeconds, IsActive FROM QueryCacheConfiguration WHERE IsActive = 1 ORDER BY ActionId;
--ELSE
SELECT ActionId, ActionName FROM CacheableActions ORDER BY ActionId;
SELECT ActionId, ActionName, TTLSeconds, IsActive FROM QueryCacheConfiguration ORDER BY ActionId;
--END
