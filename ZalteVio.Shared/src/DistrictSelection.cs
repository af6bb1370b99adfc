/*
 * Immutable record pairing a province with a district, compared by value.
 */
namespace ZalteVio.Shared;

public sealed record DistrictSelection(string Province, string District);
