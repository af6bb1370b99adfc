/*
 * Shapes company records and a paged list of them for exchange, with CompanyDto computing a
 * sales-priority label on each read from its own contact, rating and location fields.
 */
namespace ZalteVio.Shared;

public sealed record CompanyDto
{
    public long Id { get; init; }
    public string Name { get; init; } = "";
    public string Keyword { get; init; } = "";
    public string Phone { get; init; } = "";
    public string Website { get; init; } = "";
    public string Address { get; init; } = "";
    public string Province { get; init; } = "";
    public string District { get; init; } = "";
    public double? Latitude { get; init; }
    public double? Longitude { get; init; }
    public double? Rating { get; init; }
    public int ReviewCount { get; init; }
    public string Source { get; init; } = "google_maps";
    public DateTimeOffset CreatedUtc { get; init; }
    public DateTimeOffset UpdatedUtc { get; init; }

    public string SalesPriority
    {
        get
        {
            var score = 0;
            if (!string.IsNullOrWhiteSpace(Phone)) score += 35;
            // A missing website scores higher than a present one (30 versus 10), so companies
            // without a site rank as stronger prospects.
            score += string.IsNullOrWhiteSpace(Website) ? 30 : 10;
            // A null Rating fails this pattern and adds nothing.
            if (Rating is >= 4) score += 15;
            if (ReviewCount >= 20) score += 10;
            if (!string.IsNullOrWhiteSpace(Province)) score += 5;

            // Scores reach at most 95; for example a phone gives 35, no website adds 30 and a
            // rating of 4.5 adds 15, for 80, which maps to Yüksek.
            return score >= 70 ? "Yüksek" : score >= 45 ? "Orta" : "Düşük";
        }
    }
}

public sealed record CompanyPageResponse
{
    public List<CompanyDto> Data { get; init; } = new();
    public PaginationDto Pagination { get; init; } = new();
    public string SortBy { get; init; } = "created_utc";
    public string SortDirection { get; init; } = "DESC";
}

public sealed record PaginationDto
{
    public int Page { get; init; }
    public int PageSize { get; init; }
    public int Total { get; init; }
    public int Pages { get; init; }
}
