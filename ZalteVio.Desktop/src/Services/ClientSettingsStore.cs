/*
 * Reads and writes ClientSettings as indented web-style JSON in a per-user application data
 * folder. Both Load and Save pass through Normalize, so values on disk and values handed back stay
 * in the same ranges.
 */
using System.IO;
using System.Text.Json;

namespace ZalteVio.Desktop.Services;

public static class ClientSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    public static string DirectoryPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "ZalteVioLeadSuite"
    );

    public static string FilePath => Path.Combine(DirectoryPath, "settings.json");

    public static ClientSettings Load()
    {
        // A missing file, or any read or parse failure below, gives plain defaults instead of an
        // error.
        if (!File.Exists(FilePath)) return new ClientSettings();
        try
        {
            return Normalize(JsonSerializer.Deserialize<ClientSettings>(File.ReadAllText(FilePath), JsonOptions) ?? new ClientSettings());
        }
        catch
        {
            return new ClientSettings();
        }
    }

    public static void Save(ClientSettings settings)
    {
        // CreateDirectory does nothing when the folder already exists, so Save also works on first
        // run.
        Directory.CreateDirectory(DirectoryPath);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(Normalize(settings), JsonOptions));
    }

    /// <summary>
    /// Forces ApiBaseUrl back to the built-in default. It trims the key and restores empty
    /// keywords. The page size maps as follows: 0 or less gives 100, 10 gives 20, 300 gives 250,
    /// and 150 stays 150.
    /// </summary>
    private static ClientSettings Normalize(ClientSettings settings)
    {
        return settings with
        {
            ApiBaseUrl = ClientSettings.DefaultApiBaseUrl,
            LicenseKey = settings.LicenseKey.Trim(),
            DefaultKeywords = string.IsNullOrWhiteSpace(settings.DefaultKeywords)
                ? "kafe, restoran"
                : settings.DefaultKeywords.Trim(),
            DefaultMaxResultsPerQuery = settings.DefaultMaxResultsPerQuery <= 0
                ? 100
                : Math.Clamp(settings.DefaultMaxResultsPerQuery, 20, 250)
        };
    }
}
