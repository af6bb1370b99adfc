/*
 * Loads a Turkish province and district catalog once from an embedded JSON resource and answers
 * name lookups against it. Names are compared through a key that trims, folds Turkish letters to
 * ASCII and uppercases, so "İzmir", "izmir" and " IZMIR " all match. The resolve methods return
 * the catalog's spelling on a match and the trimmed input otherwise.
 */
using System.Reflection;
using System.Text.Json;

namespace ZalteVio.Shared.Domain;

public sealed record ProvinceCenter(string Name, double Latitude, double Longitude);

public static class Locations
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The default Lazy mode loads the catalog once across threads, and a load failure is cached
    /// and rethrown on each later access.
    /// </summary>
    private static readonly Lazy<LocationCatalogResponse> Catalog = new(LoadCatalog);
    private static readonly Lazy<IReadOnlyList<ProvinceCenter>> ProvinceCenters = new(() =>
        Catalog.Value.Provinces
            .Select(p => new ProvinceCenter(p.Name, p.Latitude, p.Longitude))
            .ToList());

    public static IReadOnlyList<ProvinceCenter> Provinces => ProvinceCenters.Value;
    public static readonly IReadOnlyList<string> PriorityProvinces =
    [
        "İstanbul", "Ankara", "İzmir", "Bursa", "Antalya", "Adana", "Konya", "Gaziantep", "Kocaeli",
        "Mersin", "Diyarbakır", "Hatay", "Manisa", "Kayseri", "Samsun", "Balıkesir", "Tekirdağ",
        "Eskişehir", "Sakarya", "Denizli"
    ];

    public static LocationCatalogResponse GetCatalogResponse() => Catalog.Value;

    /// <summary>
    /// Tries three steps in order: an exact key match, then the first province in catalog order
    /// whose key occurs inside the input, then Ankara. First throws if Ankara itself is absent from
    /// the catalog.
    /// </summary>
    public static ProvinceCenter FindCenter(string location)
    {
        var normalized = NormalizeKey(location);
        // For example, "Kadıköy, İstanbul" becomes the key "KADIKOY, ISTANBUL", misses the exact
        // match and would hit İstanbul by containment.
        return Provinces.FirstOrDefault(p => NormalizeKey(p.Name) == normalized)
               ?? Provinces.FirstOrDefault(p => normalized.Contains(NormalizeKey(p.Name), StringComparison.Ordinal))
               ?? Provinces.First(p => NormalizeKey(p.Name) == NormalizeKey("Ankara"));
    }

    public static string ResolveProvinceName(string value)
    {
        var normalized = NormalizeKey(value);
        return Catalog.Value.Provinces
            .FirstOrDefault(p => NormalizeKey(p.Name) == normalized)?.Name ?? CleanLocation(value);
    }

    public static string ResolveDistrictName(string province, string district)
    {
        var normalizedProvince = NormalizeKey(province);
        var normalizedDistrict = NormalizeKey(district);
        var matchedProvince = Catalog.Value.Provinces.FirstOrDefault(p => NormalizeKey(p.Name) == normalizedProvince);
        // Districts are searched only inside the matched province, and any miss returns the
        // trimmed district text.
        return matchedProvince?.Districts.FirstOrDefault(d => NormalizeKey(d.Name) == normalizedDistrict)?.Name
               ?? CleanLocation(district);
    }

    /// <summary>
    /// Case is kept, so "Şişli" becomes "Sisli", and null input becomes an empty string through
    /// CleanLocation.
    /// </summary>
    public static string NormalizeLocation(string value) => CleanLocation(value)
        .Replace('ı', 'i').Replace('İ', 'I')
        .Replace('ğ', 'g').Replace('Ğ', 'G')
        .Replace('ü', 'u').Replace('Ü', 'U')
        .Replace('ş', 's').Replace('Ş', 'S')
        .Replace('ö', 'o').Replace('Ö', 'O')
        .Replace('ç', 'c').Replace('Ç', 'C');

    private static string NormalizeKey(string value) => NormalizeLocation(value).ToUpperInvariant();
    private static string CleanLocation(string value) => (value ?? "").Trim();

    /// <summary>
    /// Finds the resource by a name suffix, ignoring case, so the namespace prefix of the resource
    /// name does not matter. A missing resource, a missing stream or a null deserialization result
    /// each throw InvalidOperationException.
    /// </summary>
    private static LocationCatalogResponse LoadCatalog()
    {
        var assembly = typeof(Locations).Assembly;
        var resourceName = assembly.GetManifestResourceNames()
            .FirstOrDefault(name => name.EndsWith("turkey-locations.json", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("Lokasyon kataloğu bulunamadı.");

        using var stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException("Lokasyon kataloğu okunamadı.");
        return JsonSerializer.Deserialize<LocationCatalogResponse>(stream, JsonOptions)
               ?? throw new InvalidOperationException("Lokasyon kataloğu çözümlenemedi.");
    }
}
