using System.Globalization;

namespace ZalteVio.Shared;

/// <summary>
/// The company list's filters, paging and sorting, sent as query parameters. Empty text and a
/// null rating are left out.
/// </summary>
public sealed record CompanyQueryView
{
    public string Search { get; init; } = "";
    public string Keyword { get; init; } = "";
    public string Province { get; init; } = "";
    public string District { get; init; } = "";
    public ContactFilter Contact { get; init; } = ContactFilter.All;
    public double? MinRating { get; init; }
    public int Page { get; init; } = 1;
    public int PageSize { get; init; } = 50;
    public string SortBy { get; init; } = "created_utc";
    public string SortDirection { get; init; } = "DESC";

    /// <summary>
    /// Gives "?name=value&amp;..." with every value escaped and numbers in the invariant culture;
    /// page and pageSize only when includePage is true.
    /// </summary>
    public string ToQueryString(bool includePage)
    {
        var parameters = new List<(string Name, string Value)>
        {
            ("search", Search.Trim()),
            ("keyword", Keyword.Trim()),
            ("province", Province.Trim()),
            ("district", District.Trim()),
            ("contact", Contact.ToString()),
            ("minRating", MinRating?.ToString(CultureInfo.InvariantCulture) ?? ""),
            ("sortBy", SortBy),
            ("sortDirection", SortDirection)
        };
        if (includePage)
        {
            parameters.Add(("page", Page.ToString(CultureInfo.InvariantCulture)));
            parameters.Add(("pageSize", PageSize.ToString(CultureInfo.InvariantCulture)));
        }

        return "?" + string.Join("&", parameters
            .Where(p => p.Value.Length > 0)
            .Select(p => $"{p.Name}={Uri.EscapeDataString(p.Value)}"));
    }
}
