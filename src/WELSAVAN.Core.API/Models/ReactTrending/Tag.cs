/*
 * Display and range settings of one trend tag; the required modifier forces TagName to be set at
 * creation, while every other member may stay null.
 */
namespace WELSAVAN.Core.API.Models.ReactTrending;

public class Tag
{
    public int? TagId { get; set; }

    public required string TagName { get; set; }

    public char? TagType { get; set; }

    public string? Alias { get; set; }

    public string? Color { get; set; }

    public double? MinValue { get; set; }

    public double? MaxValue { get; set; }

    public string? Unit { get; set; }
}
