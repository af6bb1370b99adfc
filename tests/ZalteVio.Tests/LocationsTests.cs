/*
 * Tests the built-in Turkish location catalogue. It checks the province and district counts,
 * finding a province centre from loosely typed text with Ankara as the fallback, and name
 * resolution that returns the catalogue spelling when a name is found and the trimmed input when
 * it is not.
 */
using ZalteVio.Shared.Domain;

namespace ZalteVio.Tests;

public class LocationsTests
{
    [Fact]
    public void CatalogueHoldsEveryProvinceAndDistrict()
    {
        var catalog = Locations.GetCatalogResponse();

        Assert.Equal(81, catalog.Provinces.Count);
        Assert.Equal(973, catalog.Provinces.Sum(p => p.Districts.Count));
        // Every name in PriorityProvinces must also be a province in the catalogue.
        Assert.All(Locations.PriorityProvinces, name => Assert.Contains(catalog.Provinces, p => p.Name == name));
    }

    /// <summary>
    /// The cases show folding of case and the dotted İ ("IZMIR" finds "İzmir"), a province picked
    /// out of "district, province" text, and an unknown name falling back to Ankara.
    /// </summary>
    [Theory]
    [InlineData("izmir", "İzmir")]
    [InlineData("IZMIR", "İzmir")]
    [InlineData("Kadıköy, İstanbul", "İstanbul")]
    [InlineData("Atlantis", "Ankara")]
    public void FindCenterMatchesFoldedNamesAndFallsBackToAnkara(string input, string expected)
    {
        var center = Locations.FindCenter(input);

        Assert.Equal(expected, center.Name);
        // The bounds roughly frame Turkey, so every returned centre is a plausible coordinate.
        Assert.InRange(center.Latitude, 35.5, 42.5);
        Assert.InRange(center.Longitude, 25.5, 45);
    }

    [Fact]
    public void ResolveGivesTheCatalogueSpellingOrTheTrimmedInput()
    {
        Assert.Equal("Diyarbakır", Locations.ResolveProvinceName(" DIYARBAKIR "));
        // An unknown province is returned trimmed rather than refused.
        Assert.Equal("Narnia", Locations.ResolveProvinceName(" Narnia "));
        Assert.Equal("Kadıköy", Locations.ResolveDistrictName("istanbul", "kadikoy"));
        // A district is matched only inside its own province.
        Assert.Equal("kadikoy", Locations.ResolveDistrictName("Ankara", " kadikoy "));
        // When the province is unknown, the district input comes back unchanged.
        Assert.Equal("kadikoy", Locations.ResolveDistrictName("Narnia", "kadikoy"));
    }
}
