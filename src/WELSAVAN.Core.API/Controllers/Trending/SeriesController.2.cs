/*
 * Serves trend series for a list of tag ids by calling one stored procedure and splitting its rows
 * by tag. Post validates the request and sends the procedure the ids as one string, the shifted
 * time range, the sample count and an aggregation mode taken from a fixed set. It then reads rows
 * in order and starts new lists whenever TagId changes. Optional columns are looked up by name, so
 * the same loop works whether or not the result set has raw counts, min/max bands, first
 * timestamps or bucket statistics. The lists are turned into arrays in request order, and tags
 * with no rows get empty arrays.
 */
using WELSAVAN.Core.API.Models.ReactTrending;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Data;
using Microsoft.Data.SqlClient;

namespace WELSAVAN.Core.API.Controllers.Trending
{
    [ApiController]
    [Route("[controller]")]
    public class SeriesController : ControllerBase
    {
        /// <summary>
        /// Supplies both the MES connection string and the schema prefix put in front of the
        /// procedure name.
        /// </summary>
        private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;

        public SeriesController(Microsoft.Extensions.Configuration.IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Returns a column's position by case-insensitive name, or -1 when the result set lacks
        /// it. Optional columns use this because GetOrdinal throws on a missing name.
        /// </summary>
        private static int FindColumnIndex(SqlDataReader reader, string columnName)
        {
            for (int i = 0; i < reader.FieldCount; i++)
                if (string.Equals(reader.GetName(i), columnName, StringComparison.OrdinalIgnoreCase))
                    return i;
            return -1;
        }

        [HttpPost()]
        public ActionResult<SeriesResponse> Post([FromBody] SeriesRequest seriesRequest)
        {
            // Any exception, including SQL errors and missing required columns, is returned as a
            // 400 that carries the exception message.
            try
            {
                if (seriesRequest.TagIds == null)
                    return BadRequest("Invalid request: Tags must be specified");
                // Equal Start and End pass this check; only a reversed range is rejected.
                if (seriesRequest.Start > seriesRequest.End)
                    return BadRequest("Invalid request: Start must be less than End");

                // Every per-tag array is indexed by the tag's position in TagIds, not by its id,
                // so the response lines up with the request order.
                var values = new List<Sample>[seriesRequest.TagIds.Length];
                var results = new Sample[seriesRequest.TagIds.Length][];
                var rawCounts = new long[seriesRequest.TagIds.Length];
                var shownCounts = new int[seriesRequest.TagIds.Length];

                var envelopes = new List<Band>[seriesRequest.TagIds.Length];
                var firstTimestampsLists = new List<long>[seriesRequest.TagIds.Length];
                var firstTimestamps = new long[seriesRequest.TagIds.Length][];

                var bucketStats = new List<BucketStat>[seriesRequest.TagIds.Length];
                // These stay null unless envelopes or bucket stats are wanted, and the response
                // then carries null for Bands and BucketStats.
                Band[][] envelopeArrays = null;
                BucketStat[][] bucketStatsArrays = null;

                using (var conn = new SqlConnection(_configuration["ConnectionStrings:MES"]))
                {
                    var SQLSchema = _configuration["AppSettings:IH_100020_DB_Path"];

                    conn.Open();
                    SqlCommand cmd = new SqlCommand(SQLSchema + ".GetTrendingSeriesData", conn);
                    // The ids are sent as one comma-separated string, so [5, 12] becomes "5,12".
                    cmd.Parameters.AddWithValue("@TagIds", string.Join<int>(",", seriesRequest.TagIds.Select(z => z)));

                    // The same fixed offset is added here and subtracted from every timestamp read
                    // back, so response timestamps are on the request's scale. For example, a
                    // Start of 1000 is sent as 62135596801000.
                    cmd.Parameters.AddWithValue("@Start", seriesRequest.Start + 62135596800000);
                    cmd.Parameters.AddWithValue("@End", seriesRequest.End + 62135596800000);
                    cmd.Parameters.AddWithValue("@SampleCount", seriesRequest.SampleCount);

                    // A null or unknown mode falls back to "avg". The set compares
                    // case-insensitively, so "MAX" passes and is lowercased to "max" before it is
                    // sent.
                    string mode = seriesRequest.AggregationMode ?? "avg";
                    if (!AllowedAggregationModes.Contains(mode))
                        mode = "avg";
                    mode = mode.ToLowerInvariant();

                    // Envelopes need a positive SampleCount. A SampleCount of zero or less is
                    // treated as a raw query, which never builds bucket stats.
                    bool useEnvelope = mode == "envelope" && seriesRequest.SampleCount > 0;
                    bool isRawQuery = seriesRequest.SampleCount <= 0;

                    cmd.Parameters.AddWithValue("@AggregationMode", mode);

                    cmd.CommandType = CommandType.StoredProcedure;
                    var reader = cmd.ExecuteReader();

                    // Rows must arrive grouped by TagId. Each change of TagId creates fresh lists
                    // for that tag, so a later run of the same id would replace its earlier rows.
                    int tagId = -1;
                    int tagIndex = -1;
                    // These four columns are required, because GetOrdinal throws when one is
                    // missing.
                    var tagIdOrdinal = reader.GetOrdinal("TagId");
                    var timestampOrdinal = reader.GetOrdinal("Timestamp");
                    var valueOrdinal = reader.GetOrdinal("Value");
                    var isAnchorOrdinal = reader.GetOrdinal("IsAnchor");
                    int rawCountOrdinal = FindColumnIndex(reader, "RawCount");
                    int minValueOrdinal = FindColumnIndex(reader, "MinValue");
                    int maxValueOrdinal = FindColumnIndex(reader, "MaxValue");
                    int firstTimestampOrdinal = FindColumnIndex(reader, "FirstTimestamp");
                    int valueCountOrdinal = FindColumnIndex(reader, "BucketValueCount");
                    int valueSumOrdinal = FindColumnIndex(reader, "BucketValueSum");
                    int lastRealValueOrdinal = FindColumnIndex(reader, "LastRealValue");

                    // Bands need both MinValue and MaxValue. Bucket stats need those plus count,
                    // sum and last real value, and are built only for bucketed queries.
                    bool hasEnvelopeColumns = minValueOrdinal >= 0 && maxValueOrdinal >= 0;
                    bool wantEnvelope = useEnvelope && hasEnvelopeColumns;
                    bool hasStatsColumns = hasEnvelopeColumns && valueCountOrdinal >= 0 && valueSumOrdinal >= 0 && lastRealValueOrdinal >= 0;
                    bool wantBucketStats = !isRawQuery && hasStatsColumns;


                    while (reader.Read())
                    {
                        int currentTagId = reader.GetInt32(tagIdOrdinal);
                        if (tagId != currentTagId)
                        {
                            tagId = currentTagId;
                            // A row whose id is not in TagIds gives -1 and is skipped. If an id
                            // appears twice in the request, only its first position is filled and
                            // the second stays empty.
                            tagIndex = Array.IndexOf(seriesRequest.TagIds, currentTagId);
                            if (tagIndex != -1)
                            {
                                values[tagIndex] = new List<Sample>();
                                firstTimestampsLists[tagIndex] = new List<long>();
                                if (wantEnvelope)
                                    envelopes[tagIndex] = new List<Band>();
                                if (wantBucketStats)
                                    bucketStats[tagIndex] = new List<BucketStat>();
                            }
                        }
                        if (tagIndex != -1)
                        {
                            long rowTimestampMs = reader.GetInt64(timestampOrdinal) - 62135596800000;
                            // Anchor rows still go into the series but are left out of
                            // shownCounts. RawCount is assigned, not summed, so the last
                            // non-anchor row's value is the one kept.
                            if (!reader.GetBoolean(isAnchorOrdinal))
                            {
                                if (rawCountOrdinal >= 0)
                                    rawCounts[tagIndex] = reader.GetInt64(rawCountOrdinal);
                                shownCounts[tagIndex]++;
                            }

                            // Without a FirstTimestamp column, the row's own timestamp is used, so
                            // each sample has exactly one matching first timestamp.
                            firstTimestampsLists[tagIndex].Add(
                                firstTimestampOrdinal >= 0
                                    ? reader.GetInt64(firstTimestampOrdinal) - 62135596800000
                                    : rowTimestampMs);

                            values[tagIndex].Add(new Sample
                            {
                                Timestamp = rowTimestampMs,
                                Value = reader.GetFloat(valueOrdinal)
                            });

                            if (wantBucketStats)
                            {
                                bucketStats[tagIndex].Add(new BucketStat
                                {
                                    Timestamp = rowTimestampMs,
                                    ValueCount = reader.GetInt64(valueCountOrdinal),
                                    ValueSum = reader.GetDouble(valueSumOrdinal),
                                    MinValue = reader.GetFloat(minValueOrdinal),
                                    MaxValue = reader.GetFloat(maxValueOrdinal),
                                    LastRealValue = reader.GetFloat(lastRealValueOrdinal)
                                });
                            }

                            if (wantEnvelope)
                            {
                                envelopes[tagIndex].Add(new Band
                                {
                                    Timestamp = rowTimestampMs,
                                    Min = reader.GetFloat(minValueOrdinal),
                                    Max = reader.GetFloat(maxValueOrdinal)
                                });
                            }
                        }
                    }

                    // Tags that returned no rows get empty arrays rather than null. When the
                    // result set has no RawCount column, the raw count falls back to the number of
                    // non-anchor rows.
                    for (int i = 0; i < seriesRequest.TagIds.Length; i++)
                    {
                        results[i] = values[i] == null
                            ? Array.Empty<Sample>()
                            : values[i].ToArray();
                        firstTimestamps[i] = firstTimestampsLists[i] == null
                            ? Array.Empty<long>()
                            : firstTimestampsLists[i].ToArray();
                        if (rawCountOrdinal < 0)
                            rawCounts[i] = shownCounts[i];
                    }

                    if (wantEnvelope)
                    {
                        envelopeArrays = new Band[seriesRequest.TagIds.Length][];
                        for (int i = 0; i < seriesRequest.TagIds.Length; i++)
                            envelopeArrays[i] = envelopes[i] == null
                                ? Array.Empty<Band>()
                                : envelopes[i].ToArray();
                    }
                    if (wantBucketStats)
                    {
                        bucketStatsArrays = new BucketStat[seriesRequest.TagIds.Length][];
                        for (int i = 0; i < seriesRequest.TagIds.Length; i++)
                            bucketStatsArrays[i] = bucketStats[i] == null
                                ? Array.Empty<BucketStat>()
                                : bucketStats[i].ToArray();
                    }
                }

                // results has one entry per requested tag, so this branch fails only when TagIds
                // is empty. Tags with no matching rows still return 200 with empty series.
                if (results.Length > 0)
                {
                    return Ok(new SeriesResponse
                    {
                        Series = results,
                        RawCounts = rawCounts,
                        ShownCounts = shownCounts,
                        Bands = envelopeArrays,
                        FirstTimestamps = firstTimestamps,
                        BucketStats = bucketStatsArrays
                    });
                }

                return BadRequest("Invalid request: No data found");
            }
            catch (Exception e)
            {
                return BadRequest("Invalid request: " + e.Message);
            }
        }

        /// <summary>
        /// The modes that may reach the procedure, matched without regard to case.
        /// </summary>
        private static readonly HashSet<string> AllowedAggregationModes = new HashSet<string>(
            new[] { "avg", "last", "first", "min", "max", "envelope" },
            StringComparer.OrdinalIgnoreCase);
    }
}
