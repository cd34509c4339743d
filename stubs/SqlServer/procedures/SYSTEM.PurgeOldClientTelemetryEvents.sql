-- @OlderThanDays int = 90
DELETE FROM ClientTelemetry WHERE CreatedAt < datetime('now', '-' || @OlderThanDays || ' days');
SELECT changes() AS Purged;
