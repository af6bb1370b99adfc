/*
 * Derives a machine identifier by SHA-256 hashing the registry MachineGuid, machine name, OS
 * version string and processor count, joined with '|'.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using ZalteVio.Shared.Licensing;

namespace ZalteVio.Desktop.Services;

public static class HwidProvider
{
    public static string GetHwid()
    {
        var machineGuid = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", "")?.ToString() ?? "";
        var raw = string.Join('|', new[]
        {
            machineGuid,
            Environment.MachineName,
            Environment.OSVersion.VersionString,
            Environment.ProcessorCount.ToString(System.Globalization.CultureInfo.InvariantCulture)
        });
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        var hex = Convert.ToHexString(hash).ToUpperInvariant();
        // Keeps only the first 32 of the 64 hex characters, as four 8-character groups joined by
        // dashes.
        var parts = Enumerable.Range(0, 4).Select(i => hex.Substring(i * 8, 8));
        // The grouped value then goes through the shared licensing normalizer.
        return LicenseTokenService.NormalizeHwid(string.Join("-", parts));
    }
}
