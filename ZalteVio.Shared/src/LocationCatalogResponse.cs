namespace ZalteVio.Shared;

/// <summary>
/// The location catalogue: every province with its centre and its districts.
/// </summary>
public sealed record LocationCatalogResponse
{
    public List<ProvinceDto> Provinces { get; init; } = [];
}

public sealed record ProvinceDto
{
    public string Name { get; init; } = "";
    public double Latitude { get; init; }
    public double Longitude { get; init; }
    public List<DistrictDto> Districts { get; init; } = [];
}

public sealed record DistrictDto
{
    public string Name { get; init; } = "";
}
