/*
 * Value types for trend series, a timestamped value, a min/max band and per-bucket statistics,
 * plus the request naming a time range, a sample count, an aggregation mode and the tag ids to
 * read.
 */
namespace WELSAVAN.Core.API.Models.ReactTrending;

public struct Sample
{
    public long Timestamp { get; set; }
    public float Value { get; set; }
}

public struct Band
{
    public long Timestamp { get; set; }
    public float Min { get; set; }
    public float Max { get; set; }
}

public struct BucketStat
{
    public long Timestamp { get; set; }
    public long ValueCount { get; set; }
    public double ValueSum { get; set; }
    public float MinValue { get; set; }
    public float MaxValue { get; set; }
    public float LastRealValue { get; set; }
}

public class SeriesRequest
{
    public long Start { get; set; }
    public long End { get; set; }
    public int SampleCount { get; set; }
    /// <summary>
    /// The default applies only when the JSON omits the field; an explicit null still replaces it.
    /// </summary>
    public string AggregationMode { get; set; } = "avg";
    public int[] TagIds { get; set; }
}
