namespace ZalteVio.Shared.Licensing;

/// <summary>
/// The signed part of a licence token. A null ExpiresUtc is a licence without an end.
/// </summary>
public sealed record LicensePayload
{
    public string Version { get; init; } = "1";
    public string LicenseId { get; init; } = "";
    public string Hwid { get; init; } = "";
    public DateTimeOffset? ExpiresUtc { get; init; }
}
