-- @TagIds nvarchar(max), @Start bigint, @End bigint, @SampleCount int, @AggregationMode nvarchar(20) = 'avg'
WITH tags AS (SELECT CAST(value AS INTEGER) AS TagId FROM json_each('[' || @TagIds || ']')),
points AS (
  SELECT v.TagId, v.Timestamp, v.Value, (v.Timestamp - @Start) * @SampleCount / (@End - @Start + 1) AS Bucket
  FROM TrendValues v JOIN tags t ON t.TagId = v.TagId
  WHERE v.Timestamp BETWEEN @Start AND @End),
ranked AS (
  SELECT *, FIRST_VALUE(Value) OVER w AS FirstValue, LAST_VALUE(Value) OVER w AS LastValue, COUNT(*) OVER (PARTITION BY TagId) AS RawCount
  FROM points WINDOW w AS (PARTITION BY TagId, Bucket ORDER BY Timestamp ROWS BETWEEN UNBOUNDED PRECEDING AND UNBOUNDED FOLLOWING)),
buckets AS (
  SELECT TagId, Bucket, MIN(Timestamp) AS FirstTimestamp, COUNT(*) AS ValueCount, SUM(Value) AS ValueSum, MIN(Value) AS MinValue,
         MAX(Value) AS MaxValue, MAX(FirstValue) AS FirstValue, MAX(LastValue) AS LastValue, MAX(RawCount) AS RawCount
  FROM ranked GROUP BY TagId, Bucket),
anchors AS (
  SELECT v.TagId, MAX(v.Timestamp) AS Timestamp FROM TrendValues v JOIN tags t ON t.TagId = v.TagId WHERE v.Timestamp < @Start GROUP BY v.TagId)
SELECT TagId AS "TagId::int", @Start + Bucket * (@End - @Start + 1) / @SampleCount AS "Timestamp::bigint",
       CASE @AggregationMode WHEN 'min' THEN MinValue WHEN 'max' THEN MaxValue WHEN 'first' THEN FirstValue WHEN 'last' THEN LastValue
            ELSE ValueSum / ValueCount END AS "Value::real",
       0 AS "IsAnchor::bit", RawCount AS "RawCount::bigint", MinValue AS "MinValue::real", MaxValue AS "MaxValue::real",
       FirstTimestamp AS "FirstTimestamp::bigint", ValueCount AS "BucketValueCount::bigint", ValueSum AS "BucketValueSum::float",
       LastValue AS "LastRealValue::real"
FROM buckets WHERE @SampleCount > 0
UNION ALL
SELECT p.TagId, p.Timestamp, p.Value, 0, (SELECT COUNT(*) FROM points c WHERE c.TagId = p.TagId), p.Value, p.Value, p.Timestamp, 1, p.Value, p.Value
FROM points p WHERE @SampleCount <= 0
UNION ALL
SELECT a.TagId, a.Timestamp, v.Value, 1, 0, v.Value, v.Value, a.Timestamp, 1, v.Value, v.Value
FROM anchors a JOIN TrendValues v ON v.TagId = a.TagId AND v.Timestamp = a.Timestamp
ORDER BY 1, 2;
