/*
 * Options serialized by name in JSON: which areas a map search covers, and which contact details
 * each result must have.
 */
using System.Text.Json.Serialization;

namespace ZalteVio.Shared;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum LocationMode
{
    AllProvinces,
    SelectedProvinces,
    SelectedDistricts,
    CustomLocations
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ContactFilter
{
    All,
    HasPhone,
    HasWebsite,
    HasPhoneAndWebsite,
    HasPhoneNoWebsite,
    HasWebsiteNoPhone
}
