// STAND-IN: a plain SEO engine. It fetches each website's home page once, with a short timeout
// (setting Stub:SeoTimeoutSeconds, 10 by default), and scores only what that page shows.
using System.Diagnostics;
using System.Net;
using System.Text.RegularExpressions;
using ZalteVio.Shared;

namespace ZalteVio.Stubs.TalvofenApi;

public sealed partial class SeoAuditor(IConfiguration config)
{
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(config.GetValue("Stub:SeoTimeoutSeconds", 10)) };

    public async Task<SeoAuditDto> AuditAsync(CompanyDto company, CancellationToken cancellationToken)
    {
        var row = new SeoAuditDto
        {
            CompanyId = company.Id,
            Name = company.Name,
            Keyword = company.Keyword,
            Website = company.Website,
            Province = company.Province,
            District = company.District,
            HasWebsite = !string.IsNullOrWhiteSpace(company.Website)
        };
        if (!row.HasWebsite)
        {
            return row with { Opportunity = "Yuksek", Status = "Web sitesi yok", Issues = "Web sitesi yok", IssueCount = 1 };
        }

        var url = company.Website.Trim();
        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            url = "https://" + url;
        }

        var watch = Stopwatch.StartNew();
        HttpResponseMessage response;
        string html;
        try
        {
            response = await _http.GetAsync(url, cancellationToken);
            html = await response.Content.ReadAsStringAsync(cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or UriFormatException)
        {
            return row with
            {
                Opportunity = "Yuksek",
                Status = "Site yanıt vermedi: " + ex.Message,
                Issues = "Site yanıt vermiyor",
                IssueCount = 1
            };
        }

        using (response)
        {
            var elapsed = watch.ElapsedMilliseconds;
            var metas = Tags(html, "meta");
            var title = Text(TitlePattern().Match(html).Groups[1].Value);
            var description = metas.FirstOrDefault(m => Is(m, "name", "description")) is { } meta ? Attribute(meta, "content") : "";
            var headings = H1Pattern().Matches(html);
            var canonical = Tags(html, "link").FirstOrDefault(l => Is(l, "rel", "canonical")) is { } link ? Attribute(link, "href") : "";
            row = row with
            {
                IsReachable = true,
                HttpStatusCode = (int)response.StatusCode,
                ResponseTimeMs = elapsed,
                IsHttps = response.RequestMessage?.RequestUri?.Scheme == Uri.UriSchemeHttps,
                Title = title,
                HasTitle = title.Length > 0,
                MetaDescription = description,
                HasMetaDescription = description.Length > 0,
                H1 = headings.Count > 0 ? Text(headings[0].Groups[1].Value) : "",
                HasH1 = headings.Count > 0,
                H1Count = headings.Count,
                HasViewport = metas.Any(m => Is(m, "name", "viewport")),
                CanonicalUrl = canonical,
                HasCanonical = canonical.Length > 0,
                HtmlSizeKb = (int)Math.Ceiling(System.Text.Encoding.UTF8.GetByteCount(html) / 1024.0)
            };
        }

        // Each check carries its weight of the 100 points, and its issue when it fails.
        var checks = new (bool Passed, int Weight, string Issue)[]
        {
            (row.HttpStatusCode is >= 200 and < 300, 5, $"HTTP {row.HttpStatusCode}"),
            (row.IsHttps, 15, "HTTPS yok"),
            (row.HasTitle, 20, "Title eksik"),
            (row.HasMetaDescription, 15, "Meta açıklama eksik"),
            (row.HasH1, 15, "H1 eksik"),
            (row.H1Count <= 1, 5, "Birden fazla H1"),
            (row.HasViewport, 10, "Mobil viewport eksik"),
            (row.HasCanonical, 10, "Canonical eksik"),
            (row.ResponseTimeMs <= 3000, 5, "Yavaş yanıt")
        };
        var score = checks.Where(c => c.Passed).Sum(c => c.Weight);
        var issues = checks.Where(c => !c.Passed).Select(c => c.Issue).ToList();
        return row with
        {
            Score = score,
            Grade = score >= 90 ? "A" : score >= 75 ? "B" : score >= 60 ? "C" : score >= 40 ? "D" : "F",
            Opportunity = score < 50 ? "Yuksek" : score < 80 ? "Orta" : "Dusuk",
            Status = "Analiz edildi",
            Issues = string.Join(";", issues),
            IssueCount = issues.Count
        };
    }

    private static List<string> Tags(string html, string name) =>
        Regex.Matches(html, $@"<{name}\b[^>]*>", RegexOptions.IgnoreCase).Select(m => m.Value).ToList();

    private static string Attribute(string tag, string name)
    {
        var match = Regex.Match(tag, $@"(?<![\w-]){name}\s*=\s*(?:""([^""]*)""|'([^']*)')", RegexOptions.IgnoreCase);
        return WebUtility.HtmlDecode(match.Groups[1].Value + match.Groups[2].Value).Trim();
    }

    private static bool Is(string tag, string name, string value) =>
        string.Equals(Attribute(tag, name), value, StringComparison.OrdinalIgnoreCase);

    private static string Text(string html) =>
        Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]+>", " ")), @"\s+", " ").Trim();

    [GeneratedRegex(@"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex TitlePattern();

    [GeneratedRegex(@"<h1\b[^>]*>(.*?)</h1>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex H1Pattern();
}
