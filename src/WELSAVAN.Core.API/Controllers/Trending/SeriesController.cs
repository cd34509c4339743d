/*
 * Serves POSTed trend queries by calling the GetTrendingSeriesData stored procedure for a list of
 * tag ids and regrouping its rows into per-tag arrays. Post validates the request, shifts the
 * Unix-millisecond range into the procedure's timestamp scale, and normalises the aggregation mode
 * before running the query. Required columns are bound with GetOrdinal and optional ones with
 * FindColumnIndex. Which optional columns exist decides whether envelope bands and bucket
 * statistics are built. Rows are streamed once, each routed to the slot matching its tag's
 * position in the request, and every requested tag ends with an array, which is empty when no rows
 * came back.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using WELSAVAN.Core.API.Models.ReactTrending;

namespace WELSAVAN.Core.API.Controllers.Trending;

[ApiController]
[Route("[controller]")]
public class SeriesController : ControllerBase
{
    /// <summary>
    /// Added to the request's Start and End, and subtracted from each Timestamp and FirstTimestamp
    /// read back, so callers work in Unix milliseconds while the procedure gets its own scale; a
    /// Start of 0 is sent as 62135596800000.
    /// </summary>
    private const long UnixEpochOffsetMilliseconds = 62135596800000L;

    private readonly IConfiguration _configuration;

    public SeriesController(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    /// <summary>
    /// Case-insensitive so "MAX" passes the check; the chosen mode is lowercased afterwards so
    /// later comparisons such as the "envelope" test can be exact.
    /// </summary>
    private static readonly HashSet<string> AllowedAggregationModes = new(StringComparer.OrdinalIgnoreCase)
    {
        "avg", "last", "first", "min", "max", "envelope"
    };

    /// <summary>
    /// Resolve a column ordinal defensively — optional columns may be missing from the
    /// result of GetTrendingSeriesData, so probe by name instead of hard-coding positions.
    /// </summary>
    private static int FindColumnIndex(SqlDataReader reader, string columnName)
    {
        for (var i = 0; i < reader.FieldCount; i++)
        {
            if (string.Equals(reader.GetName(i), columnName, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        // -1 means the column is absent; every caller tests for >= 0 before reading, so a result
        // without that column just disables the features that need it.
        return -1;
    }

    /// <summary>
    /// Every output array is indexed by the tag's position in TagIds, not by the TagId value. Start
    /// equal to End passes validation.
    /// </summary>
    [HttpPost]
    public ActionResult<SeriesResponse> Post([FromBody] SeriesRequest seriesRequest)
    {
        try
        {
            if (seriesRequest.TagIds == null)
            {
                return BadRequest("Invalid request: Tags must be specified");
            }

            if (seriesRequest.Start > seriesRequest.End)
            {
                return BadRequest("Invalid request: Start must be less than End");
            }

            // One slot per requested tag; slots stay null until the tag's first row arrives and
            // are turned into arrays after the read loop.
            var sampleLists = new List<Sample>[seriesRequest.TagIds.Length];
            var result = new Sample[seriesRequest.TagIds.Length][];
            var rawCounts = new long[seriesRequest.TagIds.Length];
            var shownCounts = new int[seriesRequest.TagIds.Length];
            var bandLists = new List<Band>[seriesRequest.TagIds.Length];
            // Band and bucket-stat results stay null in the response unless their feature is
            // active.
            Band[][]? bandResult = null;
            var firstTimestampLists = new List<long>[seriesRequest.TagIds.Length];
            var firstTimestampResult = new long[seriesRequest.TagIds.Length][];
            var bucketStatLists = new List<BucketStat>[seriesRequest.TagIds.Length];
            BucketStat[][]? bucketStats = null;

            using var connection = new SqlConnection(_configuration["ConnectionStrings:MES"]);
            var db = _configuration["AppSettings:IH_100020_DB_Path"];
            connection.Open();
            // The configured database path prefixes the procedure name; tag ids go over as one
            // comma-separated string, so [3, 7] becomes "3,7".
            using var command = new SqlCommand(db + ".GetTrendingSeriesData", connection);
            command.Parameters.AddWithValue("@TagIds", string.Join(",", seriesRequest.TagIds.Select(z => z.ToString())));
            command.Parameters.AddWithValue("@Start", seriesRequest.Start + UnixEpochOffsetMilliseconds);
            command.Parameters.AddWithValue("@End", seriesRequest.End + UnixEpochOffsetMilliseconds);
            command.Parameters.AddWithValue("@SampleCount", seriesRequest.SampleCount);
            // A missing or unknown mode falls back to "avg" rather than failing the request.
            var aggregationMode = seriesRequest.AggregationMode ?? "avg";
            if (!AllowedAggregationModes.Contains(aggregationMode))
            {
                aggregationMode = "avg";
            }

            aggregationMode = aggregationMode.ToLowerInvariant();
            // Bands need envelope mode and a positive SampleCount; a SampleCount of zero or less
            // sets summaryMode, which also turns bucket statistics off.
            var fetchBands = aggregationMode == "envelope" && seriesRequest.SampleCount > 0;
            var summaryMode = seriesRequest.SampleCount <= 0;

            command.Parameters.AddWithValue("@AggregationMode", aggregationMode);

            command.CommandType = System.Data.CommandType.StoredProcedure;
            var reader = command.ExecuteReader();

            var lastTagId = -1;
            int index = -1;
            // GetOrdinal throws when a column is missing, so these four columns are mandatory and
            // a missing one ends in the catch as a 400.
            var tagIdOrdinal = reader.GetOrdinal("TagId");
            var timestampOrdinal = reader.GetOrdinal("Timestamp");
            var valueOrdinal = reader.GetOrdinal("Value");
            var isAnchorOrdinal = reader.GetOrdinal("IsAnchor");
            var rawCountOrdinal = FindColumnIndex(reader, "RawCount");
            var minOrdinal = FindColumnIndex(reader, "MinValue");
            var maxOrdinal = FindColumnIndex(reader, "MaxValue");
            var firstTimestampOrdinal = FindColumnIndex(reader, "FirstTimestamp");
            var countOrdinal = FindColumnIndex(reader, "BucketValueCount");
            var sumOrdinal = FindColumnIndex(reader, "BucketValueSum");
            var lastRealOrdinal = FindColumnIndex(reader, "LastRealValue");
            var hasEnvelopeColumns = minOrdinal >= 0 && maxOrdinal >= 0;
            // Even in envelope mode, bands are skipped if the result lacks MinValue or MaxValue.
            fetchBands = fetchBands && hasEnvelopeColumns;
            // Bucket statistics need a positive SampleCount and all five of the min, max, count,
            // sum and last-real columns.
            var hasSummaryColumns = !summaryMode && hasEnvelopeColumns && countOrdinal >= 0 && sumOrdinal >= 0 && lastRealOrdinal >= 0;
            while (reader.Read())
            {
                var tagId = reader.GetInt32(tagIdOrdinal);
                // Relies on each tag's rows arriving together: the lookup runs only when TagId
                // changes, and a tag whose rows reappear after another tag gets fresh lists that
                // replace what was gathered before.
                if (lastTagId != tagId)
                {
                    lastTagId = tagId;
                    // Array.IndexOf finds the first position only, so a tag id listed twice fills
                    // just its first slot and the later one stays empty; ids that were not
                    // requested give -1 and their rows are skipped.
                    index = Array.IndexOf(seriesRequest.TagIds, tagId);
                    if (index != -1)
                    {
                        sampleLists[index] = new List<Sample>();
                        firstTimestampLists[index] = new List<long>();
                        if (fetchBands)
                        {
                            bandLists[index] = new List<Band>();
                        }
                        if (hasSummaryColumns)
                        {
                            bucketStatLists[index] = new List<BucketStat>();
                        }
                    }
                }

                if (index != -1)
                {
                    var timestamp = reader.GetInt64(timestampOrdinal) - UnixEpochOffsetMilliseconds;

                    // Anchor rows are kept as samples but are not counted in shownCounts and never
                    // update rawCounts.
                    var isAnchor = reader.GetBoolean(isAnchorOrdinal);
                    if (!isAnchor)
                    {
                        if (rawCountOrdinal >= 0)
                        {
                            // Overwritten by each non-anchor row, so the value from the tag's last
                            // such row wins.
                            rawCounts[index] = reader.GetInt64(rawCountOrdinal);
                        }
                        shownCounts[index]++;
                    }

                    // FirstTimestamp is shifted like Timestamp; without that column the sample's
                    // own timestamp is used.
                    firstTimestampLists[index].Add(
                        firstTimestampOrdinal >= 0 ? reader.GetInt64(firstTimestampOrdinal) - UnixEpochOffsetMilliseconds : timestamp);

                    sampleLists[index].Add(new Sample
                    {
                        Timestamp = timestamp,
                        Value = reader.GetFloat(valueOrdinal)
                    });

                    if (hasSummaryColumns)
                    {
                        bucketStatLists[index].Add(new BucketStat
                        {
                            Timestamp = timestamp,
                            ValueCount = reader.GetInt64(countOrdinal),
                            ValueSum = reader.GetDouble(sumOrdinal),
                            MinValue = reader.GetFloat(minOrdinal),
                            MaxValue = reader.GetFloat(maxOrdinal),
                            LastRealValue = reader.GetFloat(lastRealOrdinal)
                        });
                    }

                    if (fetchBands)
                    {
                        bandLists[index].Add(new Band
                        {
                            Timestamp = timestamp,
                            Min = reader.GetFloat(minOrdinal),
                            Max = reader.GetFloat(maxOrdinal)
                        });
                    }
                }
            }

            for (var i = 0; i < seriesRequest.TagIds.Length; i++)
            {
                // Tags that returned no rows get empty arrays, so the response has one entry per
                // requested tag.
                result[i] = sampleLists[i] == null ? Array.Empty<Sample>() : sampleLists[i].ToArray();
                firstTimestampResult[i] = firstTimestampLists[i] == null ? Array.Empty<long>() : firstTimestampLists[i].ToArray();
                if (rawCountOrdinal < 0)
                {
                    // Without a RawCount column, fall back to the number of non-anchor points.
                    rawCounts[i] = shownCounts[i];
                }
            }

            if (fetchBands)
            {
                bandResult = new Band[seriesRequest.TagIds.Length][];
                for (var i = 0; i < seriesRequest.TagIds.Length; i++)
                {
                    bandResult[i] = bandLists[i] == null ? Array.Empty<Band>() : bandLists[i].ToArray();
                }
            }

            if (hasSummaryColumns)
            {
                bucketStats = new BucketStat[seriesRequest.TagIds.Length][];
                for (var i = 0; i < seriesRequest.TagIds.Length; i++)
                {
                    bucketStats[i] = bucketStatLists[i] == null ? Array.Empty<BucketStat>() : bucketStatLists[i].ToArray();
                }
            }

            // True only when TagIds is an empty array, because result has one entry per requested
            // tag whether or not rows came back.
            if (result.Length == 0)
            {
                return BadRequest("Invalid request: No data found");
            }

            return Ok(new SeriesResponse
            {
                Series = result,
                RawCounts = rawCounts,
                ShownCounts = shownCounts,
                Bands = bandResult,
                FirstTimestamps = firstTimestampResult,
                BucketStats = bucketStats
            });
        }
        catch (Exception ex)
        {
            // Every failure, including database errors and missing mandatory columns, becomes a
            // 400 carrying the exception message.
            return BadRequest("Invalid request: " + ex.Message);
        }
    }
}
