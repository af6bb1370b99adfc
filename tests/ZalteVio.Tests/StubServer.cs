/*
 * Starts the TalvofenApiStub web app on a loopback port chosen by the system and points the
 * desktop's TalvofenApiClient at the address it bound. Tests call StartAsync, may call Configure
 * with a licence key, then ScanAsync or WaitForJobsAsync, which poll StatusAsync until nothing is
 * pending or running.
 */
using Microsoft.AspNetCore.Builder;
using ZalteVio.Desktop.Services;
using ZalteVio.Shared;
using ZalteVio.Stubs.TalvofenApi;

namespace ZalteVio.Tests;

/// <summary>
/// The API service's stand-in on a free loopback port, and the desktop's own client pointed at it.
/// </summary>
public sealed class StubServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    private StubServer(WebApplication app) => _app = app;

    public TalvofenApiClient Client { get; } = new();

    public static async Task<StubServer> StartAsync(params string[] settings)
    {
        var app = TalvofenApiStub.Create(["--urls", "http://127.0.0.1:0", "--Stub:JobDelayMs=10", .. settings]);
        await app.StartAsync();
        var server = new StubServer(app);
        // Configuring with an empty key gives the client its base URL before any call; tests
        // needing a licence call Configure again.
        server.Configure("");
        return server;
    }

    /// <summary>
    /// Urls is read only after StartAsync, so it holds the bound port rather than 0.
    /// </summary>
    public void Configure(string licenseKey) =>
        Client.Configure(new ClientSettings { ApiBaseUrl = _app.Urls.First(), LicenseKey = licenseKey }, "ABCD-1234");

    /// <summary>
    /// Queues a scan of the keywords over custom locations and waits until its jobs are worked.
    /// </summary>
    public async Task<ScrapeStartResponse> ScanAsync(string[] keywords, params string[] locations)
    {
        var started = await Client.StartScrapeAsync(new ScrapeStartRequest
        {
            Keywords = [.. keywords], LocationMode = LocationMode.CustomLocations, CustomLocations = [.. locations]
        });
        await WaitForJobsAsync();
        return started;
    }

    public async Task<ScrapeStatusResponse> WaitForJobsAsync()
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (true)
        {
            var status = await Client.StatusAsync();
            if (status.Pending == 0 && status.Running == 0) return status;
            // Polling stops with a failed assertion after 20 seconds; a finished status is still
            // returned first.
            Assert.True(DateTime.UtcNow < deadline, "The stand-in's jobs did not finish.");
            await Task.Delay(50);
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
