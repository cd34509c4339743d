-- @Day nvarchar(10) = NULL
DELETE FROM ClientTelemetryDailyStats WHERE Day = COALESCE(@Day, date('now'));
INSERT INTO ClientTelemetryDailyStats SELECT date(CreatedAt), EventType, COUNT(*) FROM ClientTelemetry
WHERE date(CreatedAt) = COALESCE(@Day, date('now')) GROUP BY date(CreatedAt), EventType;
SELECT Day, EventType, Events FROM ClientTelemetryDailyStats WHERE Day = COALESCE(@Day, date('now')) ORDER BY EventType;
