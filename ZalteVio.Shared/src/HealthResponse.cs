/*
 * Immutable record pairing a status string with a DateTimeOffset timestamp.
 */
namespace ZalteVio.Shared;

public sealed record HealthResponse(string Status, DateTimeOffset ServerTimeUtc);
