namespace ZalteVio.Shared;

/// <summary>
/// Sha256 is the package's hash in hex; the desktop installs nothing without it.
/// </summary>
public sealed record DesktopUpdateManifestResponse
{
    public bool UpdateAvailable { get; init; }
    public string Version { get; init; } = "";
    public string? PackageUrl { get; init; }
    public long SizeBytes { get; init; }
    public string? Sha256 { get; init; }
}
