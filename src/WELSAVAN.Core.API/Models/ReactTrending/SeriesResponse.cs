/*
 * Trend data for a set of tags: sampled points, min/max bands, first timestamps and bucket
 * statistics as arrays of arrays, plus raw and shown counts.
 */
namespace WELSAVAN.Core.API.Models.ReactTrending;

public class SeriesResponse
{
    public Sample[][] Series { get; set; }
    public long[] RawCounts { get; set; }
    public int[] ShownCounts { get; set; }
    public Band[][] Bands { get; set; }
    public long[][] FirstTimestamps { get; set; }
    public BucketStat[][] BucketStats { get; set; }
}
