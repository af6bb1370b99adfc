// STAND-IN: the desktop's API service can't be had, so this small server answers the routes that
// TalvofenApiClient calls, in the shapes that it reads, and keeps its data in memory. Its scraper
// searches a local places file instead of the map searches on the internet, its SEO engine fetches
// only each home page, and its licence activation always refuses: it holds no licence key.
using System.Globalization;
using System.Security.Cryptography;
using MiniExcelLibs;
using ZalteVio.Shared;
using ZalteVio.Shared.Domain;
using ZalteVio.Shared.Licensing;
using ZalteVio.Stubs.TalvofenApi;

TalvofenApiStub.Create(args).Run();

namespace ZalteVio.Stubs.TalvofenApi
{
    public static class TalvofenApiStub
    {
        /// <summary>
        /// Builds the server with its routes; settings come from the command line, such as
        /// --urls http://127.0.0.1:5080 --Stub:JobDelayMs=500.
        /// </summary>
        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Services.AddSingleton<StubStore>();
            builder.Services.AddSingleton<SeoAuditor>();
            builder.Services.AddHostedService<ScrapeWorker>();
            var app = builder.Build();
            var config = app.Configuration;

            app.MapGet("/api/health", () => new HealthResponse("ok", DateTimeOffset.UtcNow));

            // The licence server's stand-in: no public key is configured and no setting gives one,
            // so every key is refused with the message that validation gives.
            app.MapPost("/api/license/activate", (LicenseActivationRequest request) => Results.Json(
                new { error = LicenseTokenService.ValidateToken(request.LicenseKey, request.Hwid, publicKeyPem: "").Message },
                statusCode: StatusCodes.Status403Forbidden));

            app.MapGet("/api/locations", () => Locations.GetCatalogResponse());

            app.MapPost("/api/scrape/start", (ScrapeStartRequest request, StubStore store) =>
            {
                var created = store.Queue(request);
                return created == 0
                    ? Results.Json(new { error = "En az bir sektör ve bir lokasyon girin." }, statusCode: StatusCodes.Status400BadRequest)
                    : Results.Ok(new ScrapeStartResponse(true, created, $"{created:N0} sorgu kuyruğa alındı.", store.Status()));
            });
            app.MapPost("/api/scrape/stop", (StubStore store) =>
            {
                store.Stop();
                return store.Status();
            });
            app.MapGet("/api/scrape/status", (StubStore store) => store.Status());

            app.MapGet("/api/companies", (HttpRequest request, StubStore store) => store.Page(ReadQuery(request.Query)));
            app.MapGet("/api/companies/filters", (StubStore store) => store.FilterOptions());
            app.MapDelete("/api/companies/{id:long}", (long id, StubStore store) =>
                new { success = true, deleted = store.Delete(c => c.Id == id) });
            app.MapDelete("/api/companies", (HttpRequest request, StubStore store) =>
            {
                var matching = store.Find(ReadQuery(request.Query)).Select(c => c.Id).ToHashSet();
                return new { success = true, deleted = store.Delete(c => matching.Contains(c.Id)) };
            });
            app.MapGet("/api/companies/export", (HttpRequest request, StubStore store) =>
            {
                var rows = store.Find(ReadQuery(request.Query)).Select(c => new Dictionary<string, object?>
                {
                    ["Firma"] = c.Name,
                    ["Sektör"] = c.Keyword,
                    ["Telefon"] = c.Phone,
                    ["Website"] = c.Website,
                    ["Adres"] = c.Address,
                    ["İl"] = c.Province,
                    ["İlçe"] = c.District,
                    ["Puan"] = c.Rating,
                    ["Yorum"] = c.ReviewCount,
                    ["Satış önceliği"] = c.SalesPriority
                }).ToList();
                using var stream = new MemoryStream();
                stream.SaveAs(rows, excelType: ExcelType.XLSX);
                return Results.File(stream.ToArray(), "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "firma_listesi.xlsx");
            });

            app.MapPost("/api/seo/audit", async (SeoAuditRequest request, StubStore store, SeoAuditor auditor, CancellationToken cancellationToken) =>
            {
                var selected = store.Find(new CompanyQueryView
                    {
                        Search = request.Search,
                        Keyword = request.Keyword,
                        Province = request.Province,
                        District = request.District,
                        Contact = request.Contact,
                        MinRating = request.MinRating
                    })
                    .Where(c => request.IncludeWithoutWebsite || !string.IsNullOrWhiteSpace(c.Website))
                    .Take(request.Limit)
                    .ToList();
                var rows = new SeoAuditDto[selected.Count];
                await Parallel.ForEachAsync(Enumerable.Range(0, selected.Count),
                    new ParallelOptions { MaxDegreeOfParallelism = 8, CancellationToken = cancellationToken },
                    async (i, token) => rows[i] = await auditor.AuditAsync(selected[i], token));
                return new SeoAuditResponse
                {
                    Requested = rows.Length,
                    Audited = rows.Count(r => r.HasWebsite),
                    WithoutWebsite = rows.Count(r => !r.HasWebsite),
                    Data = rows.ToList()
                };
            });
            // No SEO package is bundled with the stand-in.
            app.MapGet("/api/seo/minevo/catalog", () => new MinevoSeoCatalogResponse { Bundled = false });

            // Settings Stub:UpdatePackage (a zip file) and Stub:UpdateVersion name the offered update.
            string? UpdatePackage() => config["Stub:UpdatePackage"] is { } path && File.Exists(path) ? Path.GetFullPath(path) : null;
            app.MapGet("/api/updates/desktop", (string? currentVersion, HttpRequest request) =>
            {
                var package = UpdatePackage();
                var version = config["Stub:UpdateVersion"] ?? "";
                if (package == null
                    || !Version.TryParse(version, out var offered)
                    || !Version.TryParse(currentVersion, out var current)
                    || offered <= current)
                {
                    return new DesktopUpdateManifestResponse { Version = version };
                }

                using var stream = File.OpenRead(package);
                return new DesktopUpdateManifestResponse
                {
                    UpdateAvailable = true,
                    Version = version,
                    PackageUrl = $"{request.Scheme}://{request.Host}/api/updates/desktop/package",
                    SizeBytes = stream.Length,
                    Sha256 = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant()
                };
            });
            app.MapGet("/api/updates/desktop/package", () => UpdatePackage() is { } package
                ? Results.File(package, "application/zip", "ZalteVio.Desktop.zip")
                : Results.NotFound());

            return app;
        }

        /// <summary>
        /// Reads the names that CompanyQueryView.ToQueryString writes; what is missing keeps its
        /// default.
        /// </summary>
        private static CompanyQueryView ReadQuery(IQueryCollection query)
        {
            string Text(string name, string fallback = "") => query[name].ToString().Trim() is { Length: > 0 } value ? value : fallback;
            int Number(string name, int fallback) => int.TryParse(Text(name), CultureInfo.InvariantCulture, out var value) ? value : fallback;
            var defaults = new CompanyQueryView();
            return new CompanyQueryView
            {
                Search = Text("search"),
                Keyword = Text("keyword"),
                Province = Text("province"),
                District = Text("district"),
                Contact = Enum.TryParse<ContactFilter>(Text("contact"), true, out var contact) ? contact : ContactFilter.All,
                MinRating = double.TryParse(Text("minRating"), NumberStyles.Float, CultureInfo.InvariantCulture, out var rating) ? rating : null,
                Page = Number("page", defaults.Page),
                PageSize = Number("pageSize", defaults.PageSize),
                SortBy = Text("sortBy", defaults.SortBy),
                SortDirection = Text("sortDirection", defaults.SortDirection)
            };
        }
    }
}
