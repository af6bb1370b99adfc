/*
 * Converts strings and byte arrays to and from URL-safe Base64, passing strings through UTF-8 and
 * handing encoding work to System.Buffers.Text.Base64Url.
 */
using System.Text;

namespace ZalteVio.Shared.Licensing;

/// <summary>
/// URL-safe Base64 without padding; malformed input throws FormatException.
/// </summary>
public static class Base64Url
{
    public static string Encode(string value) => Encode(Encoding.UTF8.GetBytes(value));

    public static string Encode(byte[] value) => System.Buffers.Text.Base64Url.EncodeToString(value);

    /// <summary>
    /// Decoded bytes that are not valid UTF-8 are replaced with U+FFFD, not rejected.
    /// </summary>
    public static string DecodeToString(string value) => Encoding.UTF8.GetString(DecodeToBytes(value));

    public static byte[] DecodeToBytes(string value) => System.Buffers.Text.Base64Url.DecodeFromChars(value);
}
