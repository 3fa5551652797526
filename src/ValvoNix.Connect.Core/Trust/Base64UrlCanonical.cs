/*
 * Decodes unpadded base64url text, accepting only input made entirely of the 64 URL-safe
 * characters that decodes completely. The string overload screens out non-ASCII characters,
 * converts to bytes and defers to the span overload, which does the alphabet check and the
 * decoding.
 */
using System.Buffers;
using System.Buffers.Text;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace ValvoNix.Connect.Core.Trust;

/// <summary>RFC 7515 base64url decoding that rejects every alternate accepted representation.</summary>
internal static class Base64UrlCanonical
{
    static readonly SearchValues<byte> UrlSafeAlphabet =
        SearchValues.Create("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_"u8);

    public static bool TryDecode(ReadOnlySpan<byte> encoded, [NotNullWhen(true)] out byte[]? decoded)
    {
        decoded = null;
        // Padding '=', '+', '/' and whitespace are all outside the alphabet, so none of them reach
        // the decoder; empty input is refused too.
        if (encoded.IsEmpty || encoded.ContainsAnyExcept(UrlSafeAlphabet))
        return false;
        var destination = new byte[Base64Url.GetMaxDecodedLength(encoded.Length)];
        // The final-block flag, together with requiring Done and full consumption, rejects
        // truncated input and trailing characters that cannot form a byte.
        if (Base64Url.DecodeFromUtf8(encoded, destination, out var consumed, out var written, true) != OperationStatus.Done ||
            consumed != encoded.Length)
        return false;
        // The buffer is returned as is when it was filled exactly; otherwise only the written
        // bytes are copied out.
        decoded = written == destination.Length ? destination : destination[..written];
        return true;
    }

    public static bool TryDecode(string encoded, [NotNullWhen(true)] out byte[]? decoded)
    {
        ArgumentNullException.ThrowIfNull(encoded);
        decoded = null;
        // Checking for characters above 127 first means each remaining character maps to exactly
        // one byte, so the ASCII conversion cannot change the text.
        return !encoded.AsSpan().ContainsAnyExceptInRange((char)0, (char)127) &&
            TryDecode(Encoding.ASCII.GetBytes(encoded), out decoded);
    }
}
