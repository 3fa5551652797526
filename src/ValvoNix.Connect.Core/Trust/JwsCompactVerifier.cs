/*
 * Checks a compact JWS in a fixed order, and the first failing step picks the rejection reason.
 * Oversized input is a ConfigInvalid; a bad three-part shape or encoding is a ConfigParse. A
 * header that fails JwsProtectedHeader.Parse against the expected type returns that parser's own
 * reason, and its Value is the key id. An id missing from the trusted set is a ConfigUnknownKey,
 * and a bad signature is a ConfigSignature. On success, callers get the key id, the decoded
 * payload and a SHA-256 of the signing input, and must still check freshness themselves.
 */
using System.Security.Cryptography;
using ValvoNix.Connect.Contracts.Config;
using ValvoNix.Connect.Contracts.Errors;

namespace ValvoNix.Connect.Core.Trust;

/// <summary>A signature-authenticated JWS member before an envelope-specific freshness verb accepts it.</summary>
public sealed record VerifiedJws(string KeyId, ReadOnlyMemory<byte> Payload, ReadOnlyMemory<byte> SigningInputSha256);

/// <summary>JWS Compact verification restricted to ES256 and trusted keys.</summary>
public static class JwsCompactVerifier
{
    /// <summary>Largest accepted artifact size in bytes.</summary>
    public const int MaxArtifactBytes = 64 * 1024;
    /// <summary>JOSE ECDSA P-256 concatenated signature length.</summary>
    public const int SignatureBytes = 64;

    /// <summary>Verifies a compact JWS; semantic freshness remains an envelope-specific responsibility.</summary>
    public static VerificationResult<VerifiedJws> Verify(ReadOnlySpan<byte> artifact, string expectedType, TrustedKeySet trustedKeys)
    {
        ArgumentException.ThrowIfNullOrEmpty(expectedType);
        ArgumentNullException.ThrowIfNull(trustedKeys);
        if (artifact.Length > MaxArtifactBytes)
        return VerificationResult<VerifiedJws>.Reject(FailureReason.ConfigInvalid);

        var first = artifact.IndexOf((byte)'.');
        var last = artifact.LastIndexOf((byte)'.');
        // Exactly two dots are required: for "a.b.c", first is 1, last is 3 and the one-byte
        // middle holds no dot. Empty segments fail here because the decoder rejects empty input.
        if (first < 0 || last == first ||
            artifact.Slice(first + 1, last - first - 1).Contains((byte)'.') ||
            !Base64UrlCanonical.TryDecode(artifact[..first], out var header) ||
            !Base64UrlCanonical.TryDecode(artifact[(first + 1)..last], out var payload) ||
            !Base64UrlCanonical.TryDecode(artifact[(last + 1)..], out var signature))
        return VerificationResult<VerifiedJws>.Reject(FailureReason.ConfigParse);

        var headerResult = JwsProtectedHeader.Parse(header, expectedType);
        if (!headerResult.IsAccepted)
        return VerificationResult<VerifiedJws>.Reject(headerResult.Failure!.Value);
        if (!trustedKeys.TryGetKey(headerResult.Value!, out var publicKey))
        return VerificationResult<VerifiedJws>.Reject(FailureReason.ConfigUnknownKey);
        // The signature covers the encoded header and payload exactly as received, up to but not
        // including the last dot.
        var signedData = artifact[..last];
        // ES256 signatures are two 32-byte integers, so any other length is treated as a signature
        // failure before ECDSA runs.
        if (signature.Length != SignatureBytes || !EcdsaP256.VerifyJose(publicKey, signedData, signature))
        return VerificationResult<VerifiedJws>.Reject(FailureReason.ConfigSignature);

        // The hash covers the same encoded bytes that were just verified.
        return VerificationResult<VerifiedJws>.Accept(new(
            headerResult.Value!, payload, SHA256.HashData(signedData)));
    }
}
