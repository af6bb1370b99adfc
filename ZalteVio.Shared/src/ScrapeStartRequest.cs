/*
 * Input record for starting jobs; every list property defaults to an empty list rather than null.
 */
namespace ZalteVio.Shared;

public sealed record ScrapeStartRequest
{
    public List<string> Keywords { get; init; } = [];
    public LocationMode LocationMode { get; init; }
    public List<string> Provinces { get; init; } = [];
    public List<DistrictSelection> Districts { get; init; } = [];
    public List<string> CustomLocations { get; init; } = [];
    /// <summary>
    /// Defaults to 100 when an initializer omits it.
    /// </summary>
    public int MaxResultsPerQuery { get; init; } = 100;
}
