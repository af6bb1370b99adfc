// STAND-IN: the service's in-memory data (companies and scan jobs) and its scraper, which searches
// the local places file (setting Stub:PlacesFile) instead of map searches on the internet.
using System.Globalization;
using System.Text.Json;
using ZalteVio.Shared;
using ZalteVio.Shared.Domain;

namespace ZalteVio.Stubs.TalvofenApi;

public sealed record Place
{
    public string Name { get; init; } = "";
    public string Category { get; init; } = "";
    public string Phone { get; init; } = "";
    public string Website { get; init; } = "";
    public string Address { get; init; } = "";
    public string Province { get; init; } = "";
    public string District { get; init; } = "";
    public double? Latitude { get; init; }
    public double? Longitude { get; init; }
    public double? Rating { get; init; }
    public int ReviewCount { get; init; }
}

/// <summary>
/// One keyword at one location. Term is what a place's province, district or address must hold;
/// a district's job also names its province, which the place's province must hold.
/// </summary>
public sealed class ScrapeJob
{
    public long Id { get; init; }
    public string Keyword { get; init; } = "";
    public string Location { get; init; } = "";
    public string Term { get; init; } = "";
    public string Province { get; init; } = "";
    public int MaxResults { get; init; }
    public string Status { get; set; } = "pending";
    public int Scraped { get; set; }
    public DateTimeOffset? StartedUtc { get; set; }
}

public sealed class StubStore(IConfiguration config)
{
    private static readonly StringComparer TurkishOrder = StringComparer.Create(CultureInfo.GetCultureInfo("tr-TR"), ignoreCase: true);
    private readonly object _gate = new();
    private readonly List<CompanyDto> _companies = [];
    private readonly List<ScrapeJob> _jobs = [];
    private long _lastCompanyId;
    private long _lastJobId;

    private readonly List<Place> _places = JsonSerializer.Deserialize<List<Place>>(
        File.ReadAllText(config["Stub:PlacesFile"] ?? Path.Combine(AppContext.BaseDirectory, "places.json")),
        new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? [];

    /// <summary>
    /// Queues one job per keyword and location, the locations counted as the desktop's plan counts
    /// them; gives the number of jobs queued.
    /// </summary>
    public int Queue(ScrapeStartRequest request)
    {
        var keywords = request.Keywords.Select(k => k.Trim()).Where(k => k.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var locations = ExpandLocations(request).ToList();
        lock (_gate)
        {
            foreach (var keyword in keywords)
            {
                foreach (var (location, term, province) in locations)
                {
                    _jobs.Add(new ScrapeJob
                    {
                        Id = ++_lastJobId,
                        Keyword = keyword,
                        Location = location,
                        Term = term,
                        Province = province,
                        MaxResults = request.MaxResultsPerQuery
                    });
                }
            }
        }

        return keywords.Count * locations.Count;
    }

    private static IEnumerable<(string Location, string Term, string Province)> ExpandLocations(ScrapeStartRequest request)
    {
        IEnumerable<(string, string, string)> WithDistricts(IEnumerable<ProvinceDto> provinces) => provinces.SelectMany(p =>
            p.Districts.Select(d => ($"{d.Name}, {p.Name}", d.Name, p.Name)).Prepend((p.Name, p.Name, "")));

        var catalog = Locations.GetCatalogResponse().Provinces;
        return request.LocationMode switch
        {
            LocationMode.AllProvinces => WithDistricts(catalog),
            LocationMode.SelectedProvinces => WithDistricts(catalog.Where(p =>
                request.Provinces.Contains(p.Name, StringComparer.OrdinalIgnoreCase))),
            LocationMode.SelectedDistricts => request.Districts
                .Select(d => d.Province.Trim())
                .Where(p => p.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(p => (p, p, ""))
                .Concat(request.Districts.Select(d => ($"{d.District}, {d.Province}", d.District, d.Province))),
            LocationMode.CustomLocations => request.CustomLocations
                .Select(l => l.Trim())
                .Where(l => l.Length > 0)
                .Select(l => (l, l, "")),
            _ => []
        };
    }

    /// <summary>
    /// Marks the first pending job running; null when none waits.
    /// </summary>
    public ScrapeJob? StartNextJob()
    {
        lock (_gate)
        {
            var job = _jobs.FirstOrDefault(j => j.Status == "pending");
            if (job != null)
            {
                job.Status = "running";
                job.StartedUtc = DateTimeOffset.UtcNow;
            }
            return job;
        }
    }

    /// <summary>
    /// Saves at most MaxResults matching places, none that this keyword already holds; a job that
    /// was cancelled meanwhile saves nothing.
    /// </summary>
    public void FinishJob(ScrapeJob job)
    {
        lock (_gate)
        {
            if (job.Status != "running") return;

            foreach (var place in _places.Where(p => Matches(p, job)))
            {
                if (job.Scraped >= job.MaxResults) break;
                if (_companies.Any(c => string.Equals(c.Keyword, job.Keyword, StringComparison.OrdinalIgnoreCase)
                                        && c.Name == place.Name && c.Address == place.Address)) continue;

                var now = DateTimeOffset.UtcNow;
                var province = Locations.ResolveProvinceName(place.Province);
                _companies.Add(new CompanyDto
                {
                    Id = ++_lastCompanyId,
                    Name = place.Name,
                    Keyword = job.Keyword,
                    Phone = place.Phone,
                    Website = place.Website,
                    Address = place.Address,
                    Province = province,
                    District = Locations.ResolveDistrictName(province, place.District),
                    Latitude = place.Latitude,
                    Longitude = place.Longitude,
                    Rating = place.Rating,
                    ReviewCount = place.ReviewCount,
                    CreatedUtc = now,
                    UpdatedUtc = now
                });
                job.Scraped++;
            }
            job.Status = "done";
        }
    }

    private static bool Matches(Place place, ScrapeJob job) =>
        (Holds(place.Category, job.Keyword) || Holds(place.Name, job.Keyword))
        && (job.Province.Length == 0 || Holds(place.Province, job.Province))
        && (Holds(place.Province, job.Term) || Holds(place.District, job.Term) || Holds(place.Address, job.Term));

    private static bool Holds(string text, string part) =>
        Locations.NormalizeLocation(text).Contains(Locations.NormalizeLocation(part), StringComparison.OrdinalIgnoreCase);

    public void Stop()
    {
        lock (_gate)
        {
            foreach (var job in _jobs.Where(j => j.Status is "pending" or "running"))
            {
                job.Status = "cancelled";
            }
        }
    }

    public ScrapeStatusResponse Status()
    {
        lock (_gate)
        {
            int Count(string status) => _jobs.Count(j => j.Status == status);
            return new ScrapeStatusResponse
            {
                Pending = Count("pending"),
                Running = Count("running"),
                Done = Count("done"),
                Error = Count("error"),
                Cancelled = Count("cancelled"),
                CompanyCount = _companies.Count,
                RunningJobs = _jobs
                    .Where(j => j.Status is "pending" or "running")
                    .Select(j => new RunningJobDto(j.Id, j.Keyword, j.Location, j.Status, j.Scraped, j.MaxResults, j.StartedUtc))
                    .ToList()
            };
        }
    }

    /// <summary>
    /// The companies that match the query's filters, in its order (by creation time, then id).
    /// </summary>
    public List<CompanyDto> Find(CompanyQueryView query)
    {
        lock (_gate)
        {
            var matching = _companies.Where(c =>
                (query.Search.Length == 0 || new[] { c.Name, c.Phone, c.Website, c.Address }.Any(t => Holds(t, query.Search)))
                && (query.Keyword.Length == 0 || string.Equals(c.Keyword, query.Keyword, StringComparison.OrdinalIgnoreCase))
                && (query.Province.Length == 0 || string.Equals(c.Province, query.Province, StringComparison.OrdinalIgnoreCase))
                && (query.District.Length == 0 || string.Equals(c.District, query.District, StringComparison.OrdinalIgnoreCase))
                && MatchesContact(c, query.Contact)
                && (query.MinRating is not { } minimum || c.Rating >= minimum));
            var ordered = string.Equals(query.SortDirection, "ASC", StringComparison.OrdinalIgnoreCase)
                ? matching.OrderBy(c => c.CreatedUtc).ThenBy(c => c.Id)
                : matching.OrderByDescending(c => c.CreatedUtc).ThenByDescending(c => c.Id);
            return ordered.ToList();
        }
    }

    private static bool MatchesContact(CompanyDto company, ContactFilter contact)
    {
        var phone = !string.IsNullOrWhiteSpace(company.Phone);
        var website = !string.IsNullOrWhiteSpace(company.Website);
        return contact switch
        {
            ContactFilter.HasPhone => phone,
            ContactFilter.HasWebsite => website,
            ContactFilter.HasPhoneAndWebsite => phone && website,
            ContactFilter.HasPhoneNoWebsite => phone && !website,
            ContactFilter.HasWebsiteNoPhone => website && !phone,
            _ => true
        };
    }

    public CompanyPageResponse Page(CompanyQueryView query)
    {
        var matching = Find(query);
        var pageSize = query.PageSize > 0 ? query.PageSize : 50;
        var page = Math.Max(1, query.Page);
        return new CompanyPageResponse
        {
            Data = matching.Skip((page - 1) * pageSize).Take(pageSize).ToList(),
            Pagination = new PaginationDto
            {
                Page = page,
                PageSize = pageSize,
                Total = matching.Count,
                Pages = (matching.Count + pageSize - 1) / pageSize
            },
            SortBy = query.SortBy,
            SortDirection = query.SortDirection
        };
    }

    public FilterOptionsResponse FilterOptions()
    {
        lock (_gate)
        {
            List<string> Distinct(Func<CompanyDto, string> value) => _companies.Select(value)
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Order(TurkishOrder)
                .ToList();
            return new FilterOptionsResponse
            {
                Keywords = Distinct(c => c.Keyword),
                Provinces = Distinct(c => c.Province),
                Districts = Distinct(c => c.District)
            };
        }
    }

    public int Delete(Predicate<CompanyDto> match)
    {
        lock (_gate)
        {
            return _companies.RemoveAll(match);
        }
    }
}

/// <summary>
/// Works the queued jobs one at a time, pausing on each for Stub:JobDelayMs (1500 by default).
/// </summary>
public sealed class ScrapeWorker(StubStore store, IConfiguration config) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var pause = TimeSpan.FromMilliseconds(config.GetValue("Stub:JobDelayMs", 1500));
        while (!stoppingToken.IsCancellationRequested)
        {
            var job = store.StartNextJob();
            await Task.Delay(job == null ? TimeSpan.FromMilliseconds(100) : pause, stoppingToken);
            if (job != null) store.FinishJob(job);
        }
    }
}
