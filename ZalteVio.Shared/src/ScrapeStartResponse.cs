/*
 * Immutable reply carrying a success flag, created-job count, message and status snapshot.
 */
namespace ZalteVio.Shared;

public sealed record ScrapeStartResponse(bool Success, int JobsCreated, string Message, ScrapeStatusResponse Status);
