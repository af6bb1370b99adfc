/*
 * Drives each desktop operation through the HTTP client of a locally started test service:
 * activation, starting and stopping scans, listing, filtering, paging, sorting, deleting and
 * exporting companies, SEO audits, health and catalogue calls, and update downloads. Each test
 * starts its own StubServer and disposes it at the end, so companies found in one test never reach
 * another. Scans are awaited with WaitForJobsAsync, or run through ScanAsync, before anything is
 * read, so the counts reflect finished jobs. Options such as the job delay, the places file and
 * the update package are passed as configuration arguments at startup.
 */
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using MiniExcelLibs;
using ZalteVio.Shared;

namespace ZalteVio.Tests;

/// <summary>
/// Every job of the desktop, through its TalvofenApiClient, against the API service's stand-in.
/// </summary>
public class StubServiceTests
{
    /// <summary>
    /// Several scans use both keywords, so each location yields two jobs.
    /// </summary>
    private static readonly string[] Keywords = ["kafe", "restoran"];

    [Fact]
    public async Task ActivationIsRefused()
    {
        await using var server = await StubServer.StartAsync();

        // With no key configured, activation throws an InvalidOperationException whose message
        // asks for the key.
        var empty = await Assert.ThrowsAsync<InvalidOperationException>(() => server.Client.ActivateAsync());
        Assert.Equal("Lisans kodu boş. Kodu girip tekrar deneyin.", empty.Message);

        // A token made of three dot-separated parts gets as far as server validation, which fails
        // because the service has no public key; the server's message comes through as the
        // exception message.
        server.Configure("TALVOFEN1.e30.c2lnbmF0dXJl");
        var other = await Assert.ThrowsAsync<InvalidOperationException>(() => server.Client.ActivateAsync());
        Assert.Equal("Server license public key is not configured.", other.Message);
    }

    [Fact]
    public async Task ScanQueuesTwoJobsALocationAndListsItsCompanies()
    {
        await using var server = await StubServer.StartAsync();

        var started = await server.Client.StartScrapeAsync(new ScrapeStartRequest
        {
            Keywords = [.. Keywords], LocationMode = LocationMode.CustomLocations, CustomLocations = ["Kadıköy", "İstanbul", "Çankaya"]
        });
        // Two keywords times three locations gives six jobs.
        Assert.Equal(6, started.JobsCreated);
        // Straight after the start, no job has finished: all six are pending or running.
        Assert.Equal(6, started.Status.Pending + started.Status.Running);
        // The pair restoran and Çankaya must already be listed among the running jobs.
        Assert.Contains(started.Status.RunningJobs, j => j is { Keyword: "restoran", Location: "Çankaya" });

        // Waits until the scan has finished, so the counts below are final.
        var status = await server.WaitForJobsAsync();
        Assert.Equal(6, status.Done);
        // A place found again under the same keyword (Kadıköy lies in İstanbul) is saved once.
        Assert.Equal(7, status.CompanyCount);
        // The unfiltered default query returns all seven companies.
        var companies = (await server.Client.CompaniesAsync(new CompanyQueryView())).Data;
        // Names are put in ordinal order because the list comes back in its default sort, not by
        // name.
        Assert.Equal(
            ["Bahariye Kafe", "Beşiktaş Balıkçısı", "Kadıköy Köfte Salonu", "Kızılay Kitap Kafe", "Moda Kahve Evi", "Ortaköy Kahvecisi", "Tunalı Restoran"],
            companies.Select(c => c.Name).Order(StringComparer.Ordinal));
        var moda = Assert.Single(companies, c => c.Name == "Moda Kahve Evi");
        // The saved row keeps the district as well as the province and keyword.
        Assert.Equal(("kafe", "İstanbul", "Kadıköy"), (moda.Keyword, moda.Province, moda.District));
        var ortakoy = Assert.Single(companies, c => c.Name == "Ortaköy Kahvecisi");
        // Ortaköy is found only by the İstanbul-wide job, yet it still carries its own district,
        // Beşiktaş.
        Assert.Equal(("İstanbul", "Beşiktaş"), (ortakoy.Province, ortakoy.District));
    }

    [Fact]
    public async Task ScanCountsLocationsAsThePlanKeepsDistrictsInTheirProvinceAndLimitsResults()
    {
        await using var server = await StubServer.StartAsync();

        // MaxResultsPerQuery of 1 caps the single job at one company.
        var limited = await server.Client.StartScrapeAsync(new ScrapeStartRequest
        {
            Keywords = ["kafe"], LocationMode = LocationMode.CustomLocations, CustomLocations = ["İstanbul"], MaxResultsPerQuery = 1
        });
        Assert.Equal(1, limited.JobsCreated);
        Assert.Equal(1, (await server.WaitForJobsAsync()).CompanyCount);

        // Amasya's Merkez Kahvesi is not found in Bartın's district of the same name.
        var districts = await server.Client.StartScrapeAsync(new ScrapeStartRequest
        {
            Keywords = ["kafe"], LocationMode = LocationMode.SelectedDistricts, Districts = [new("Bartın", "Merkez"), new("Bartın", "Amasra")]
        });
        // Two selected districts produce three jobs, so the scan plan does not simply create one
        // job per district.
        Assert.Equal(3, districts.JobsCreated);
        Assert.Equal(1, (await server.WaitForJobsAsync()).CompanyCount);

        var provinces = await server.Client.StartScrapeAsync(new ScrapeStartRequest
        {
            Keywords = [.. Keywords], LocationMode = LocationMode.SelectedProvinces, Provinces = ["Bartın", "Atlantis"]
        });
        // Bartın and the unknown Atlantis give five jobs for each keyword, ten for the two
        // keywords.
        Assert.Equal(2 * 5, provinces.JobsCreated);

        // A blank keyword leaves no usable sector, so the request is refused with a message asking
        // for at least one sector and one location.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => server.Client.StartScrapeAsync(new ScrapeStartRequest
        {
            Keywords = [" "], LocationMode = LocationMode.CustomLocations, CustomLocations = ["İstanbul"]
        }));
        Assert.Equal("En az bir sektör ve bir lokasyon girin.", refused.Message);
    }

    [Fact]
    public async Task StopCancelsWhatIsLeft()
    {
        // A one-minute delay on each job keeps them waiting long enough for the stop to catch all
        // of them.
        await using var server = await StubServer.StartAsync("--Stub:JobDelayMs=60000");

        var started = await server.Client.StartScrapeAsync(new ScrapeStartRequest { Keywords = ["kafe"], LocationMode = LocationMode.AllProvinces });
        // AllProvinces mode creates one job per province plus one per district: 81 + 973 = 1054.
        Assert.Equal(81 + 973, started.JobsCreated);
        await server.Client.StopScrapeAsync();

        var status = await server.Client.StatusAsync();
        // After the stop, every job is cancelled, none is pending or running, and no company was
        // saved.
        Assert.Equal((0, 0, 1054, 0), (status.Pending, status.Running, status.Cancelled, status.CompanyCount));
        Assert.Empty(status.RunningJobs);
    }

    [Fact]
    public async Task ListFiltersPagesSortsAndOffersFilterOptions()
    {
        await using var server = await StubServer.StartAsync();
        // ScanAsync scans the given locations and waits for the result, which is the same seven
        // companies as in the first scan test.
        await server.ScanAsync(Keywords, "Kadıköy", "İstanbul", "Çankaya");

        // The keyword filter ignores case: 4 kafe matches at 3 per page make 2 pages, and page 2
        // holds the single remaining row.
        var page = await server.Client.CompaniesAsync(new CompanyQueryView { Keyword = "KAFE", Page = 2, PageSize = 3 });
        Assert.Equal((2, 3, 4, 2), (page.Pagination.Page, page.Pagination.PageSize, page.Pagination.Total, page.Pagination.Pages));
        Assert.Single(page.Data);

        // In the default created_utc DESC order the ids come out descending, and ASC returns
        // exactly the reverse.
        var newest = await server.Client.CompaniesAsync(new CompanyQueryView());
        var oldest = await server.Client.CompaniesAsync(new CompanyQueryView { SortDirection = "ASC" });
        Assert.Equal(newest.Data.Select(c => c.Id).Order().Reverse(), newest.Data.Select(c => c.Id));
        Assert.Equal(newest.Data.Select(c => c.Id).Reverse(), oldest.Data.Select(c => c.Id));

        // Compares names in ordinal order, independent of the list's sort.
        async Task<IEnumerable<string>> Names(CompanyQueryView query) =>
            (await server.Client.CompaniesAsync(query)).Data.Select(c => c.Name).Order(StringComparer.Ordinal);
        // The contact filter and the minimum rating combine, so a row must meet both.
        Assert.Equal(["Kadıköy Köfte Salonu", "Ortaköy Kahvecisi"],
            await Names(new CompanyQueryView { Contact = ContactFilter.HasPhoneNoWebsite, MinRating = 4 }));
        Assert.Equal(["Bahariye Kafe"], await Names(new CompanyQueryView { Contact = ContactFilter.HasWebsiteNoPhone }));
        // Search ignores case when matching names.
        Assert.Equal(["Moda Kahve Evi", "Ortaköy Kahvecisi"], await Names(new CompanyQueryView { Search = "KAHVE" }));
        // Search also matches text inside phone numbers.
        Assert.Equal(["Kızılay Kitap Kafe", "Tunalı Restoran"], await Names(new CompanyQueryView { Search = "0312" }));
        // Province and district narrow the list together, down to the three Kadıköy companies.
        Assert.Equal(["Bahariye Kafe", "Kadıköy Köfte Salonu", "Moda Kahve Evi"],
            await Names(new CompanyQueryView { Province = "İstanbul", District = "Kadıköy" }));

        var options = await server.Client.FilterOptionsAsync();
        // The options list only values present in saved companies, and Çankaya sorts between
        // Beşiktaş and Kadıköy, which ordinal order would not give.
        Assert.Equal(Keywords, options.Keywords);
        Assert.Equal(["Ankara", "İstanbul"], options.Provinces);
        Assert.Equal(["Beşiktaş", "Çankaya", "Kadıköy"], options.Districts);
    }

    [Fact]
    public async Task DeleteRemovesOneCompanyOrWhatAFilterMatches()
    {
        await using var server = await StubServer.StartAsync();
        // This scan covers only Kadıköy and Çankaya, which leaves five companies.
        await server.ScanAsync(Keywords, "Kadıköy", "Çankaya");
        var moda = (await server.Client.CompaniesAsync(new CompanyQueryView { Search = "Moda" })).Data.Single();

        // Deleting returns the number of rows removed: 1 the first time, then 0 once the row is
        // gone.
        Assert.Equal(1, await server.Client.DeleteCompanyAsync(moda.Id));
        Assert.Equal(0, await server.Client.DeleteCompanyAsync(moda.Id));
        // Bulk delete uses only the filter; Page = 9 does not limit it, and both Ankara rows are
        // removed.
        Assert.Equal(2, await server.Client.DeleteCompaniesAsync(new CompanyQueryView { Province = "Ankara", Page = 9 }));

        var left = await server.Client.CompaniesAsync(new CompanyQueryView());
        Assert.Equal(["Bahariye Kafe", "Kadıköy Köfte Salonu"], left.Data.Select(c => c.Name).Order(StringComparer.Ordinal));
        // The filter options shrink along with the deleted rows.
        Assert.Equal(["İstanbul"], (await server.Client.FilterOptionsAsync()).Provinces);
    }

    [Fact]
    public async Task ExportOpensAsAWorkbookOfTheMatchingRows()
    {
        await using var server = await StubServer.StartAsync();
        await server.ScanAsync(Keywords, "Kadıköy", "Çankaya");

        var bytes = await server.Client.ExportAsync(new CompanyQueryView { Keyword = "restoran" });

        // The first row is read as headers, so each row is a dictionary keyed by column titles
        // such as Firma and Sektör.
        var rows = MiniExcel.Query(new MemoryStream(bytes), useHeaderRow: true, excelType: ExcelType.XLSX)
            .Cast<IDictionary<string, object>>().ToList();
        Assert.Equal(["Kadıköy Köfte Salonu", "Tunalı Restoran"], rows.Select(r => (string)r["Firma"]).Order(StringComparer.Ordinal));
        Assert.All(rows, r => Assert.Equal("restoran", r["Sektör"]));
    }

    [Fact]
    public async Task SeoAuditScoresAServedPageAndCountsCompaniesWithoutAWebsite()
    {
        // Port 0 lets the system pick a free port, and site.Urls gives the real address after the
        // start.
        await using var site = WebApplication.Create(["--urls", "http://127.0.0.1:0"]);
        // The page has an HTML entity in the title, the attributes of the meta description in
        // reverse order, nested markup inside the first H1, and a second H1.
        site.MapGet("/", () => Results.Content(
            """
            <html><head><title>Test Kafe &amp; Pastane</title>
            <meta name="viewport" content="width=device-width"><meta content="Taze kahve" name="description">
            </head><body><h1>Test <b>Kafe</b></h1><h1>Menü</h1></body></html>
            """, "text/html"));
        await site.StartAsync();
        // The service is given a places file so the scan finds three Ankara cafés: one on the
        // local site, one pointing at port 1 that is expected not to answer, and one without a
        // website.
        var places = Path.Combine(Directory.CreateTempSubdirectory("zaltevio-places").FullName, "places.json");
        File.WriteAllText(places, $$"""
            [
              { "name": "Test Kafe", "category": "Kafe", "website": "{{site.Urls.First()}}/", "province": "Ankara", "phone": "1" },
              { "name": "Kapalı Kafe", "category": "Kafe", "website": "http://127.0.0.1:1/", "province": "Ankara" },
              { "name": "Sitesiz Kafe", "category": "Kafe", "province": "Ankara" }
            ]
            """);
        await using var server = await StubServer.StartAsync($"--Stub:PlacesFile={places}");
        await server.ScanAsync(["kafe"], "Ankara");

        var audit = await server.Client.SeoAuditAsync(new SeoAuditRequest { Limit = 10 });

        // Three companies are requested; the two with websites are audited and the third is
        // counted as having no website.
        Assert.Equal((3, 2, 1), (audit.Requested, audit.Audited, audit.WithoutWebsite));
        var page = Assert.Single(audit.Data, r => r.Name == "Test Kafe");
        Assert.True(page is { IsReachable: true, HttpStatusCode: 200, IsHttps: false, HasTitle: true, HasMetaDescription: true, HasH1: true, H1Count: 2, HasViewport: true, HasCanonical: false });
        // The title entity is decoded, the description is found despite its attribute order, and
        // the H1 text loses its inner tags.
        Assert.Equal(("Test Kafe & Pastane", "Taze kahve", "Test Kafe"), (page.Title, page.MetaDescription, page.H1));
        // Three issues leave a score of 70, which maps to grade C and opportunity Orta.
        Assert.Equal((70, "C", "Orta"), (page.Score, page.Grade, page.Opportunity));
        Assert.Equal(("HTTPS yok;Birden fazla H1;Canonical eksik", 3), (page.Issues, page.IssueCount));
        // A page well under a kilobyte is still reported as 1.
        Assert.Equal(1, page.HtmlSizeKb);
        var closed = Assert.Single(audit.Data, r => r.Name == "Kapalı Kafe");
        Assert.False(closed.IsReachable);
        Assert.StartsWith("Site yanıt vermedi", closed.Status);
        var webless = Assert.Single(audit.Data, r => r.Name == "Sitesiz Kafe");
        // A company without a website is marked as the highest opportunity, spelled Yuksek in the
        // audit result.
        Assert.Equal((false, "Yuksek"), (webless.HasWebsite, webless.Opportunity));

        // Leaving out companies without websites, allowing one result and requiring a phone leaves
        // only Test Kafe, the only one of them with a phone.
        var withWebsites = await server.Client.SeoAuditAsync(new SeoAuditRequest { IncludeWithoutWebsite = false, Limit = 1, Contact = ContactFilter.HasPhone });
        Assert.Equal("Test Kafe", Assert.Single(withWebsites.Data).Name);
    }

    [Fact]
    public async Task HealthCatalogueAndLocationsAnswer()
    {
        await using var server = await StubServer.StartAsync();

        Assert.Equal("ok", (await server.Client.HealthAsync()).Status);
        var catalog = await server.Client.MinevoSeoCatalogAsync();
        // With no bundled catalogue, every count is zero.
        Assert.Equal((false, 0, 0, 0), (catalog.Bundled, catalog.SkillCount, catalog.AgentCount, catalog.ScriptCount));
        var locations = await server.Client.LocationsAsync();
        Assert.Equal((81, 973), (locations.Provinces.Count, locations.Provinces.Sum(p => p.Districts.Count)));
    }

    [Fact]
    public async Task UpdateManifestOffersOnlyANewerPackageWhichDownloadsWithItsHashAndProgress()
    {
        var folder = Directory.CreateTempSubdirectory("zaltevio-update").FullName;
        var package = Path.Combine(folder, "package.zip");
        // Random content of 300 KB makes the SHA-256 check meaningful and is large enough for
        // several progress reports.
        File.WriteAllBytes(package, RandomNumberGenerator.GetBytes(300 * 1024));
        await using var server = await StubServer.StartAsync($"--Stub:UpdatePackage={package}", "--Stub:UpdateVersion=1.2.0");

        // An equal version gets no update offer, while " 1.1.9 " is trimmed, found older, and
        // offered 1.2.0 along with the package size.
        Assert.False((await server.Client.DesktopUpdateManifestAsync("1.2.0")).UpdateAvailable);
        var manifest = await server.Client.DesktopUpdateManifestAsync(" 1.1.9 ");
        Assert.True(manifest.UpdateAvailable);
        Assert.Equal(("1.2.0", 300 * 1024L), (manifest.Version, manifest.SizeBytes));

        var target = Path.Combine(folder, "downloaded.zip");
        var progress = new ProgressRecorder();
        await server.Client.DownloadFileAsync(manifest.PackageUrl!, target, progress);

        Assert.Equal(manifest.Sha256, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(target))).ToLowerInvariant());
        // Progress must be reported more than twice, start below 100 and end at exactly 100.
        Assert.True(progress.Values.Count > 2 && progress.Values[0] < 100 && progress.Values[^1] == 100);
        // Sorting the values leaves them unchanged, so progress never went down.
        Assert.Equal(progress.Values.Order(), progress.Values);
    }

    /// <summary>
    /// Records each value synchronously, whereas Progress&lt;T&gt; posts its reports to a captured
    /// context or the thread pool.
    /// </summary>
    private sealed class ProgressRecorder : IProgress<double>
    {
        public List<double> Values { get; } = [];
        public void Report(double value) => Values.Add(value);
    }
}
