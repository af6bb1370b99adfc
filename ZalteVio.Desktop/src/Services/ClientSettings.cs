/*
 * Holds the desktop client's settings as an immutable record, with defaults for any field missing
 * from stored JSON.
 */
using System.Text.Json.Serialization;

namespace ZalteVio.Desktop.Services;

public sealed record ClientSettings
{
    public static string DefaultApiBaseUrl => StringXorDecoder.Reveal(
        [50, 46, 46, 42, 41, 96, 117, 117, 62, 59, 42, 51, 116, 35, 59, 56, 51, 62, 63, 44, 116, 57, 53, 55],
        90
    );
    /// <summary>
    /// Excluded from JSON, so the server address is never written to or read from the settings
    /// file.
    /// </summary>
    [JsonIgnore]
    public string ApiBaseUrl { get; init; } = DefaultApiBaseUrl;
    public string LicenseKey { get; init; } = "";
    public string DefaultKeywords { get; init; } = "kafe, restoran";
    public int DefaultMaxResultsPerQuery { get; init; } = 100;
}
