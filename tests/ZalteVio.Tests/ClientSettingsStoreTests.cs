/*
 * Checks that client settings survive a save and load with trimmed text, a normalised result limit
 * and the built-in API address, and that a missing or broken settings file gives default settings.
 * Each test sets XDG_CONFIG_HOME to its own new temporary folder, so the store's paths resolve
 * inside that folder. The old value of the variable is put back afterwards.
 */
using ZalteVio.Desktop.Services;

namespace ZalteVio.Tests;

/// <summary>
/// The store's folder lies under the user's configuration folder, pointed here at a temporary one.
/// </summary>
[Collection(nameof(ClientSettingsStoreTests))]
public sealed class ClientSettingsStoreTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("zaltevio-settings").FullName;
    /// <summary>
    /// The earlier value, which may be null, is kept before the constructor overwrites it, so
    /// Dispose can restore it.
    /// </summary>
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own root folder.
    /// </summary>
    public ClientSettingsStoreTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _root);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previous);
        // The recursive delete also removes the settings folder that the store created under the
        // root.
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public void SaveThenLoadKeepsTheKeyAndDefaults()
    {
        // Confirms that FilePath follows the variable set in the constructor, so the test never
        // touches the user's real configuration.
        Assert.StartsWith(_root, ClientSettingsStore.FilePath);
        ClientSettingsStore.Save(new ClientSettings { LicenseKey = "  KEY-1  ", DefaultKeywords = " berber ", ApiBaseUrl = "http://127.0.0.1:1" });

        var loaded = ClientSettingsStore.Load();

        Assert.Equal("KEY-1", loaded.LicenseKey);
        Assert.Equal("berber", loaded.DefaultKeywords);
        Assert.Equal(100, loaded.DefaultMaxResultsPerQuery);
        // The address given to Save is not kept: Load returns the built-in default, and the file
        // holds no trace of the given host.
        Assert.Equal(ClientSettings.DefaultApiBaseUrl, loaded.ApiBaseUrl);
        Assert.DoesNotContain("127.0.0.1", File.ReadAllText(ClientSettingsStore.FilePath));
    }

    /// <summary>
    /// The cases trace the limit rule: 0 falls back to 100, 10 is raised to 20, 500 is lowered to
    /// 250, and 50 is already in range and kept.
    /// </summary>
    [Theory]
    [InlineData(0, 100)]
    [InlineData(10, 20)]
    [InlineData(500, 250)]
    [InlineData(50, 50)]
    public void ResultLimitIsNormalised(int stored, int expected)
    {
        // Blank keywords are expected to fall back to the default keyword list.
        ClientSettingsStore.Save(new ClientSettings { DefaultKeywords = " ", DefaultMaxResultsPerQuery = stored });

        var loaded = ClientSettingsStore.Load();

        Assert.Equal(expected, loaded.DefaultMaxResultsPerQuery);
        Assert.Equal("kafe, restoran", loaded.DefaultKeywords);
    }

    [Fact]
    public void MissingOrUnreadableFileGivesDefaults()
    {
        // With no file present yet, Load gives settings equal to a freshly constructed instance.
        Assert.Equal(new ClientSettings(), ClientSettingsStore.Load());

        Directory.CreateDirectory(ClientSettingsStore.DirectoryPath);
        File.WriteAllText(ClientSettingsStore.FilePath, "{ not json");
        Assert.Equal(new ClientSettings(), ClientSettingsStore.Load());

        // A literal JSON null parses without error but yields no object, and it must also give
        // defaults.
        File.WriteAllText(ClientSettingsStore.FilePath, "null");
        Assert.Equal(new ClientSettings(), ClientSettingsStore.Load());
    }
}
