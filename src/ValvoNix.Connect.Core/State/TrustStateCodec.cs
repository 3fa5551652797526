using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using ValvoNix.Connect.Core.Trust;
using ValvoNix.Connect.Contracts.Errors;

namespace ValvoNix.Connect.Core.State;

public static class TrustStateCodec
{
    /// <summary>The only trust-state format this version of CORE writes or reads.</summary>
    public const int CurrentFormatVersion = 1;

    /// <summary>The full protected-file size accepted by the reader and the encoder.</summary>
    public const int MaxEnvelopeBytes = 4 * 1024 * 1024;

    /// <summary>
    /// Envelope: a SHA-256 digest of a UTF-8 JSON body, written ahead of the body. A file that fails the
    /// digest, or whose body is empty, oversized or not this contract, is corrupt rather than a benign
    /// fresh start. The digest is integrity-only; the body is not encrypted.
    /// </summary>
    public static byte[] Encode(TrustState state)
    {
        var encoded = TryEncode(state, out var envelope);
        if (!encoded) throw new ArgumentException("The encoded trust state exceeds the maximum readable envelope size.", nameof(state));
        return envelope!;
    }

    /// <summary>
    /// Returns false only when the body is too large. An inconsistent state still throws, so
    /// invalid input is never reported as a size overflow.
    /// </summary>
    internal static bool TryEncode(TrustState state, [NotNullWhen(true)] out byte[]? envelope)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (!state.IsConsistent()) throw new ArgumentException("The trust state violates the envelope invariants.", nameof(state));

        byte[] body = JsonSerializer.SerializeToUtf8Bytes(state, TrustStateJsonContext.Default.TrustState);
        // Room is left for the 32-byte digest so the sealed file never exceeds what Decode
        // accepts. For example, a body of 4,194,272 bytes is the largest allowed.
        if (body.Length > MaxEnvelopeBytes - SHA256.HashSizeInBytes) { envelope = null; return false; }

        envelope = Seal(body);
        return true;
    }

    public static VerificationResult<TrustState> Decode(ReadOnlySpan<byte> envelope)
    {
        // The check uses <= so that a bare digest with no body counts as corrupt.
        if (envelope.Length <= SHA256.HashSizeInBytes || envelope.Length > MaxEnvelopeBytes) return Corrupt();

        var body = envelope[SHA256.HashSizeInBytes..];
        // The digest is checked before parsing, so a truncated or altered body never reaches the
        // JSON parser.
        if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(body), envelope[..SHA256.HashSizeInBytes]))
            return Corrupt();

        var parsed = PayloadParser.Parse<TrustState>(body, TrustStateJsonContext.Default.TrustState);
        // Parsed values must pass the same check the encoder applies, so well-formed JSON that
        // breaks an invariant is still corrupt.
        return parsed.IsAccepted && parsed.Value.IsConsistent() ? VerificationResult<TrustState>.Accept(parsed.Value) : Corrupt();
    }

    internal static byte[] Seal(ReadOnlySpan<byte> body)
    {
        var envelope = new byte[SHA256.HashSizeInBytes + body.Length];
        // The digest fills the first 32 bytes and the body follows, which is the split Decode
        // relies on.
        SHA256.HashData(body, envelope);
        body.CopyTo(envelope.AsSpan(SHA256.HashSizeInBytes));
        return envelope;
    }

    private static VerificationResult<TrustState> Corrupt() => VerificationResult<TrustState>.Reject(FailureReason.CorruptedState);
}
