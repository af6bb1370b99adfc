namespace ZalteVio.Shared;

public sealed record LicenseActivationRequest(string LicenseKey, string Hwid);

/// <summary>
/// A limit of zero or less means unlimited; a null ExpiresUtc is a licence without an end.
/// </summary>
public sealed record LicenseActivationResponse
{
    public bool Success { get; init; }
    public string Message { get; init; } = "";
    public string Customer { get; init; } = "";
    public string Plan { get; init; } = "";
    public DateTimeOffset? ExpiresUtc { get; init; }
    public int MaxResultsPerQuery { get; init; }
    public int MaxKeywords { get; init; }
    public int MaxLocations { get; init; }
    public int MaxJobs { get; init; }
    public int MaxScrapeStarts { get; init; }
    public int ScrapeStartsUsed { get; init; }
}
