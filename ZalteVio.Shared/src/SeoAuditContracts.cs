/*
 * Request and response records for an SEO audit: the request narrows the companies by text,
 * keyword, location, contact, minimum rating and a count limit, and the response reports the
 * engine, its counts and the per-company results.
 */
namespace ZalteVio.Shared;

public sealed record SeoAuditRequest
{
    public string Search { get; init; } = "";
    public string Keyword { get; init; } = "";
    public string Province { get; init; } = "";
    public string District { get; init; } = "";
    public ContactFilter Contact { get; init; } = ContactFilter.All;
    public double? MinRating { get; init; }
    public int Limit { get; init; } = 50;
    /// <summary>
    /// Defaults to true, so companies with no website are included unless the caller sets this to
    /// false.
    /// </summary>
    public bool IncludeWithoutWebsite { get; init; } = true;
}

public sealed record SeoAuditResponse
{
    public string Engine { get; init; } = "Minevo SEO";
    public string EngineVersion { get; init; } = "";
    public int SkillCount { get; init; }
    public int AgentCount { get; init; }
    public int ScriptCount { get; init; }
    public int Requested { get; init; }
    public int Audited { get; init; }
    public int WithoutWebsite { get; init; }
    public List<SeoAuditDto> Data { get; init; } = new();
}
