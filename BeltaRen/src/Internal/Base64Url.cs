/*
 * Converts bytes to and from unpadded base64url text and makes random values in that form.
 * Decoding maps the alphabet back to standard base64 and restores padding before using Convert.
 */
using System.Security.Cryptography;

namespace BeltaRen.Internal;

internal static class Base64Url
{
    public static string Encode(ReadOnlySpan<byte> data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] Decode(string value)
    {
        if (!TryDecode(value, out var bytes))
        {
            throw new FormatException("Invalid base64url value.");
        }

        return bytes;
    }

    public static bool TryDecode(string value, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        // Any other character, including '=' padding, makes decoding fail, so only unpadded input
        // is accepted.
        if (value is null || value.Any(static c => !(char.IsAsciiLetterOrDigit(c) || c is '-' or '_')))
        {
            return false;
        }

        var standard = value.Replace('-', '+').Replace('_', '/');
        // Example: a 6-character value has remainder 2, gets "==" and decodes to 4 bytes;
        // remainder 1 cannot come from whole bytes.
        switch (standard.Length % 4)
        {
            case 2: standard += "=="; break;
            case 3: standard += "="; break;
            case 1: return false;
        }

        try
        {
            bytes = Convert.FromBase64String(standard);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    public static string Random(int byteCount)
    {
        Span<byte> buffer = stackalloc byte[byteCount];
        // Example: 32 random bytes encode to 43 characters once the padding is trimmed.
        RandomNumberGenerator.Fill(buffer);
        return Encode(buffer);
    }
}
