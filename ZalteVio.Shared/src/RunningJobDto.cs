/*
 * Immutable snapshot of one job; StartedUtc may be null.
 */
namespace ZalteVio.Shared;

public sealed record RunningJobDto(
    long Id,
    string Keyword,
    string Location,
    string Status,
    int Scraped,
    int Total,
    DateTimeOffset? StartedUtc);
