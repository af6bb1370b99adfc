/*
 * Wraps the server's HTTP API for the desktop app: health, license activation, scraping, company
 * listing, deletion and export, catalogs, SEO audits and update downloads. Configure sets the
 * settings and hardware id that later calls read, so it must run first. Most calls are built by
 * Create, which adds the license headers. Their replies go through ReadJsonAsync, which turns
 * error replies into InvalidOperationException with a message from ExtractError and
 * NormalizeUserMessage.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Net.Http.Headers;
using System.Text.Json.Serialization;
using ZalteVio.Shared;
using ZalteVio.Shared.Licensing;

namespace ZalteVio.Desktop.Services;

public sealed class TalvofenApiClient
{
    /// <summary>
    /// Header names are built from ASCII byte tables; Create attaches both to each request it
    /// builds.
    /// </summary>
    private static readonly string LicenseHeader = Encoding.ASCII.GetString([88, 45, 76, 105, 99, 101, 110, 115, 101, 45, 75, 101, 121]);
    private static readonly string HwidHeader = Encoding.ASCII.GetString([88, 45, 72, 87, 73, 68]);
    /// <summary>
    /// One client, with this 8-minute timeout, is shared by every request method here.
    /// </summary>
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromMinutes(8) };
    /// <summary>
    /// Web defaults give camelCase names; the converter writes enums as names, not numbers.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Until Configure runs this holds record defaults: the default address and an empty license
    /// key.
    /// </summary>
    private ClientSettings _settings = new();
    private string _hwid = "";

    /// <summary>
    /// The caller's record is untouched; a modified copy is stored with 'with'.
    /// </summary>
    public void Configure(ClientSettings settings, string hwid)
    {
        // Trimming spaces and trailing slashes keeps joins with '/api/...' paths to a single
        // slash.
        _settings = settings with { ApiBaseUrl = settings.ApiBaseUrl.Trim().TrimEnd('/') };
        _hwid = hwid;
    }

    /// <summary>
    /// Sends no license headers. GetFromJsonAsync throws on a failing status, so the fallback only
    /// covers a JSON null body.
    /// </summary>
    public async Task<HealthResponse> HealthAsync(CancellationToken cancellationToken = default)
    {
        return await _httpClient.GetFromJsonAsync<HealthResponse>(_settings.ApiBaseUrl + "/api/health", _jsonOptions, cancellationToken) 
            ?? new HealthResponse("error", DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Activation sends the key and hardware id in the JSON body, not in the headers Create would
    /// add.
    /// </summary>
    public async Task<LicenseActivationResponse> ActivateAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            _settings.ApiBaseUrl + "/api/license/activate",
            new LicenseActivationRequest(_settings.LicenseKey, _hwid),
            _jsonOptions,
            cancellationToken
        );
        return await ReadJsonAsync<LicenseActivationResponse>(response, cancellationToken);
    }

    public async Task<ScrapeStartResponse> StartScrapeAsync(ScrapeStartRequest request, CancellationToken cancellationToken = default)
    {
        using var message = Create(HttpMethod.Post, "/api/scrape/start");
        message.Content = JsonContent.Create(request, options: _jsonOptions);
        using var response = await _httpClient.SendAsync(message, cancellationToken);
        return await ReadJsonAsync<ScrapeStartResponse>(response, cancellationToken);
    }

    /// <summary>
    /// A failure here throws HttpRequestException from EnsureSuccessStatusCode, and any server
    /// message in the body is not read.
    /// </summary>
    public async Task StopScrapeAsync(CancellationToken cancellationToken = default)
    {
        using var message = Create(HttpMethod.Post, "/api/scrape/stop");
        using var response = await _httpClient.SendAsync(message, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    public async Task<ScrapeStatusResponse> StatusAsync(CancellationToken cancellationToken = default)
    {
        using var message = Create(HttpMethod.Get, "/api/scrape/status");
        using var response = await _httpClient.SendAsync(message, cancellationToken);
        return await ReadJsonAsync<ScrapeStatusResponse>(response, cancellationToken);
    }

    public async Task<CompanyPageResponse> CompaniesAsync(CompanyQueryView query, CancellationToken cancellationToken = default)
    {
        // The query string is built with includePage true, unlike the delete-all and export calls
        // that use the same query type.
        using var message = Create(HttpMethod.Get, "/api/companies" + query.ToQueryString(includePage: true));
        using var response = await _httpClient.SendAsync(message, cancellationToken);
        return await ReadJsonAsync<CompanyPageResponse>(response, cancellationToken);
    }

    public async Task<FilterOptionsResponse> FilterOptionsAsync(CancellationToken cancellationToken = default)
    {
        using var message = Create(HttpMethod.Get, "/api/companies/filters");
        using var response = await _httpClient.SendAsync(message, cancellationToken);
        return await ReadJsonAsync<FilterOptionsResponse>(response, cancellationToken);
    }

    public async Task<int> DeleteCompanyAsync(long id, CancellationToken cancellationToken = default)
    {
        using var message = Create(HttpMethod.Delete, $"/api/companies/{id}");
        using var response = await _httpClient.SendAsync(message, cancellationToken);
        var result = await ReadJsonAsync<DeleteResponse>(response, cancellationToken);
        return result.Deleted;
    }

    public async Task<int> DeleteCompaniesAsync(CompanyQueryView query, CancellationToken cancellationToken = default)
    {
        // Deletes by the filter query built with includePage false and returns the count the
        // server reports.
        using var message = Create(HttpMethod.Delete, "/api/companies" + query.ToQueryString(includePage: false));
        using var response = await _httpClient.SendAsync(message, cancellationToken);
        var result = await ReadJsonAsync<DeleteResponse>(response, cancellationToken);
        return result.Deleted;
    }

    /// <summary>
    /// Sends no license headers and falls back to an empty catalog only for a JSON null body.
    /// </summary>
    public async Task<LocationCatalogResponse> LocationsAsync(CancellationToken cancellationToken = default)
    {
        return await _httpClient.GetFromJsonAsync<LocationCatalogResponse>(_settings.ApiBaseUrl + "/api/locations", _jsonOptions, cancellationToken)
            ?? new LocationCatalogResponse();
    }

    public async Task<DesktopUpdateManifestResponse> DesktopUpdateManifestAsync(
        string currentVersion,
        CancellationToken cancellationToken = default)
    {
        // Trimmed, then percent-encoded so '+' or spaces survive: '1.2.0+b ' becomes '1.2.0%2Bb'.
        var encodedCurrentVersion = Uri.EscapeDataString(currentVersion.Trim());
        return await _httpClient.GetFromJsonAsync<DesktopUpdateManifestResponse>(
            _settings.ApiBaseUrl + "/api/updates/desktop?currentVersion=" + encodedCurrentVersion,
            _jsonOptions,
            cancellationToken)
            ?? new DesktopUpdateManifestResponse();
    }

    /// <summary>
    /// Streams to disk without buffering the whole reply; url is used as given, not joined to the
    /// base, and no license headers are sent.
    /// </summary>
    public async Task DownloadFileAsync(
        string url,
        string destinationPath,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();

        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var target = File.Create(destinationPath);

        var total = response.Content.Headers.ContentLength;
        var buffer = new byte[128 * 1024];
        var readTotal = 0L;
        int read;
        while ((read = await source.ReadAsync(buffer.AsMemory(), cancellationToken)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            readTotal += read;
            // Reported only when the length is known and positive. With 1,000,000 bytes expected,
            // a first 131,072-byte chunk reports 13.1072; clamping caps overshoot at 100.
            if (total is > 0)
            {
                progress?.Report(Math.Clamp(readTotal / (double)total.Value * 100, 0, 100));
            }
        }

        // Sent once the copy loop finishes, so callers reach 100 even without a length header.
        progress?.Report(100);
    }

    /// <summary>
    /// Returns the raw bytes; errors come from EnsureSuccessStatusCode, so no server message is
    /// extracted.
    /// </summary>
    public async Task<byte[]> ExportAsync(CompanyQueryView query, CancellationToken cancellationToken = default)
    {
        using var message = Create(HttpMethod.Get, "/api/companies/export" + query.ToQueryString(includePage: false));
        using var response = await _httpClient.SendAsync(message, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(cancellationToken);
    }

    public async Task<SeoAuditResponse> SeoAuditAsync(SeoAuditRequest request, CancellationToken cancellationToken = default)
    {
        using var message = Create(HttpMethod.Post, "/api/seo/audit");
        message.Content = JsonContent.Create(request, options: _jsonOptions);
        using var response = await _httpClient.SendAsync(message, cancellationToken);
        return await ReadJsonAsync<SeoAuditResponse>(response, cancellationToken);
    }

    public async Task<MinevoSeoCatalogResponse> MinevoSeoCatalogAsync(CancellationToken cancellationToken = default)
    {
        using var message = Create(HttpMethod.Get, "/api/seo/minevo/catalog");
        using var response = await _httpClient.SendAsync(message, cancellationToken);
        return await ReadJsonAsync<MinevoSeoCatalogResponse>(response, cancellationToken);
    }

    /// <summary>
    /// Joins base address and path and adds the license key and hardware id headers.
    /// </summary>
    private HttpRequestMessage Create(HttpMethod method, string path)
    {
        return new HttpRequestMessage(method, _settings.ApiBaseUrl + path)
        {
            Headers =
            {
                { LicenseHeader, _settings.LicenseKey },
                { HwidHeader, _hwid }
            }
        };
    }

    /// <summary>
    /// A JSON null body on success also throws, so callers never get null; failures carry
    /// ExtractError's text.
    /// </summary>
    private async Task<T> ReadJsonAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadFromJsonAsync<T>(_jsonOptions, cancellationToken)
                ?? throw new InvalidOperationException("Sunucu bos yanit verdi.");
        }

        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        throw new InvalidOperationException(ExtractError(body, response.StatusCode));
    }

    /// <summary>
    /// Prefers the 'error' property, then 'message'. For example, {"error":"License expired"}
    /// becomes the fixed expired-license text. Plain text, an array root or a non-string value
    /// falls through to the whole body.
    /// </summary>
    private static string ExtractError(string body, System.Net.HttpStatusCode statusCode)
    {
        // An empty body gives only the numeric status code in the message.
        if (string.IsNullOrWhiteSpace(body)) return $"Sunucu hatasi: {(int)statusCode}";

        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.TryGetProperty("error", out var error))
            {
                return NormalizeUserMessage(error.GetString() ?? body);
            }
            if (document.RootElement.TryGetProperty("message", out var message))
            {
                return NormalizeUserMessage(message.GetString() ?? body);
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
        }

        return NormalizeUserMessage(body);
    }

    /// <summary>
    /// Matches known server messages by case-insensitive substring and maps them to fixed Turkish
    /// texts; the first matching check wins, and anything unmatched is returned trimmed.
    /// </summary>
    private static string NormalizeUserMessage(string message)
    {
        var normalized = (message ?? "").Trim();
        if (normalized.Length == 0) return "Sunucu boş hata yanıtı verdi.";

        if (normalized.Contains("License key is empty", StringComparison.OrdinalIgnoreCase))
            return "Lisans kodu boş. Kodu girip tekrar deneyin.";
        if (normalized.Contains("License key format is invalid", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("License payload is invalid", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("License signature is invalid", StringComparison.OrdinalIgnoreCase))
            return "Lisans kodu geçersiz. Kodu kontrol edip tekrar deneyin.";
        if (normalized.Contains("License expired", StringComparison.OrdinalIgnoreCase))
            return "Lisans süresi dolmuş. Yeni lisans tanımlanması gerekiyor.";
        // Must precede the general 'sorgu hakki' rule below, which would otherwise catch this
        // message and only fix its spelling.
        if (normalized.Contains("Deneme sorgu hakki kullanilmis", StringComparison.OrdinalIgnoreCase))
            return "Deneme sorgu hakkı kullanılmış.";
        if (normalized.Contains("tarama ozelligini icermiyor", StringComparison.OrdinalIgnoreCase))
            return "Bu lisans tarama özelliğini içermiyor.";
        // Keeps the server's wording but restores accented letters; both substrings must be
        // present.
        if (normalized.Contains("sektor", StringComparison.OrdinalIgnoreCase) && normalized.Contains("tarama baslatabilir", StringComparison.OrdinalIgnoreCase))
            return normalized.Replace("sektor", "sektör", StringComparison.OrdinalIgnoreCase)
                .Replace("baslatabilir", "başlatabilir", StringComparison.OrdinalIgnoreCase);
        if (normalized.Contains("sorgu hakki", StringComparison.OrdinalIgnoreCase))
            return normalized.Replace("sorgu hakki", "sorgu hakkı", StringComparison.OrdinalIgnoreCase)
                .Replace("baslatabilir", "başlatabilir", StringComparison.OrdinalIgnoreCase);
        // Either a 'Google rate limit' text or an 'HTTP 429' mention gives the same wait-and-retry
        // message.
        if (normalized.Contains("Google rate limit", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("HTTP 429", StringComparison.OrdinalIgnoreCase))
            return "Google geçici limit verdi. Birkaç dakika bekleyip tekrar deneyin.";

        return normalized;
    }

    private sealed record DeleteResponse(bool Success, int Deleted);
}
