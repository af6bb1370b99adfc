/*
 * Turns a byte array back into a string by XOR-ing every byte with one key byte.
 */
namespace ZalteVio.Desktop.Services;

internal static class StringXorDecoder
{
    public static string Reveal(byte[] encoded, byte key)
    {
        Span<char> chars = stackalloc char[encoded.Length];
        for (var i = 0; i < encoded.Length; i++)
        {
            chars[i] = (char)(encoded[i] ^ key);
        }
        return new string(chars);
    }
}
