/*
 * Holds one company's website audit as a flat, immutable record: identity and location, an overall
 * score and grade with five sub-scores, page, robots, sitemap and contact signals, page counts,
 * and issue and recommendation text. It has no methods or validation. Values are set once through
 * object initializers or with-expressions, and two instances are equal when every property
 * matches.
 */
namespace ZalteVio.Shared;

public sealed record SeoAuditDto
{
    public long CompanyId { get; init; }
    /// <summary>
    /// Every string property starts as an empty string rather than null, so an initializer that
    /// skips one still yields "". Only an explicit null assignment makes it null.
    /// </summary>
    public string Name { get; init; } = "";
    public string Keyword { get; init; } = "";
    public string Website { get; init; } = "";
    public string Province { get; init; } = "";
    public string District { get; init; } = "";
    public bool HasWebsite { get; init; }
    public bool IsReachable { get; init; }
    /// <summary>
    /// Score, Grade and the five sub-scores below are stored independently; the record neither
    /// derives nor checks one from the others.
    /// </summary>
    public int Score { get; init; }
    public string Grade { get; init; } = "";
    public int TechnicalScore { get; init; }
    public int ContentScore { get; init; }
    public int LocalScore { get; init; }
    public int TrustScore { get; init; }
    public int PerformanceScore { get; init; }
    public string Opportunity { get; init; } = "";
    public string PrimaryOpportunity { get; init; } = "";
    public string Status { get; init; } = "";
    /// <summary>
    /// An unset status code reads 0 and an unset response time reads 0L, which cannot be told apart
    /// from values that were actually set to zero.
    /// </summary>
    public int HttpStatusCode { get; init; }
    public long ResponseTimeMs { get; init; }
    public string Title { get; init; } = "";
    public string MetaDescription { get; init; } = "";
    public string H1 { get; init; } = "";
    public string CanonicalUrl { get; init; } = "";
    public string Technology { get; init; } = "";
    public bool IsHttps { get; init; }
    public bool HasTitle { get; init; }
    public bool HasMetaDescription { get; init; }
    public bool HasH1 { get; init; }
    /// <summary>
    /// H1Count and HasH1 are separate fields, so nothing here keeps them consistent; the same holds
    /// for each Has flag and its count.
    /// </summary>
    public int H1Count { get; init; }
    public int H2Count { get; init; }
    public bool HasCanonical { get; init; }
    public bool HasSelfCanonical { get; init; }
    public bool HasViewport { get; init; }
    public bool HasLangAttribute { get; init; }
    public bool HasMetaRobotsNoIndex { get; init; }
    public bool HasMetaRobotsNoFollow { get; init; }
    public bool HasRobotsTxt { get; init; }
    public bool RobotsMentionsSitemap { get; init; }
    public bool RobotsBlocksHome { get; init; }
    public bool HasSitemap { get; init; }
    public bool SitemapLooksValid { get; init; }
    public int SitemapUrlCount { get; init; }
    public bool HasSchema { get; init; }
    public int SchemaCount { get; init; }
    public bool HasOpenGraph { get; init; }
    public bool HasTwitterCard { get; init; }
    public bool HasHreflang { get; init; }
    public int HreflangCount { get; init; }
    public bool HasXDefaultHreflang { get; init; }
    public bool HasFavicon { get; init; }
    public bool HasPhoneSignal { get; init; }
    public bool HasAddressSignal { get; init; }
    public bool HasContactPage { get; init; }
    public bool HasSocialLinks { get; init; }
    public bool HasWhatsAppLink { get; init; }
    public bool HasGoogleMapsLink { get; init; }
    public bool HasEmailSignal { get; init; }
    public bool HasCachePolicy { get; init; }
    public bool HasHsts { get; init; }
    public int WordCount { get; init; }
    public int ImageCount { get; init; }
    public int MissingAltImageCount { get; init; }
    public int InternalLinkCount { get; init; }
    public int ExternalLinkCount { get; init; }
    public int ScriptCount { get; init; }
    public int StylesheetCount { get; init; }
    public int HtmlSizeKb { get; init; }
    /// <summary>
    /// The issue counts and the Issues, CriticalIssues and Recommendations strings are set
    /// independently, and any format of those strings is decided by whatever code builds the
    /// record.
    /// </summary>
    public int IssueCount { get; init; }
    public int CriticalIssueCount { get; init; }
    public string Issues { get; init; } = "";
    public string CriticalIssues { get; init; } = "";
    public string Recommendations { get; init; } = "";
}
