namespace ZalteVio.Shared;

/// <summary>
/// The distinct values of the saved companies, offered as list filters.
/// </summary>
public sealed record FilterOptionsResponse
{
    public List<string> Keywords { get; init; } = [];
    public List<string> Provinces { get; init; } = [];
    public List<string> Districts { get; init; } = [];
}
