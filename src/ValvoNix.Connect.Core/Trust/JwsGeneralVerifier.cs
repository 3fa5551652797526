using System.Text;
using System.Text.Json;
using ValvoNix.Connect.Contracts.Errors;

namespace ValvoNix.Connect.Core.Trust;

/// <summary>
/// JWS JSON general serialization of a root policy: one payload signed by several root keys. Accepted when
/// at least <c>threshold</c> distinct keys of the trusted set signed it; signatures by other keys are ignored.
/// </summary>
public static class JwsGeneralVerifier
{
    public const string Type = "root-policy+jws";
    private const int MaxSignatures = 16;

    public static VerificationResult<VerifiedGeneralJws> Verify(byte[] artifact, TrustedKeySet trustedKeys, int threshold)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        ArgumentNullException.ThrowIfNull(trustedKeys);
        if (artifact.Length > JwsCompactVerifier.MaxArtifactBytes)
            return Reject(FailureReason.JwsEnvelopeTooLarge);
        if (threshold < 1)
            return Reject(FailureReason.RootThresholdNotMet);

        string encodedPayload;
        List<(string Protected, string Signature)> entries = [];
        try
        {
            using JsonDocument document = JsonDocument.Parse(artifact);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || root.EnumerateObject().Count() != 2 ||
                !root.TryGetProperty("payload", out JsonElement payload) || payload.ValueKind != JsonValueKind.String ||
                !root.TryGetProperty("signatures", out JsonElement signatures) || signatures.ValueKind != JsonValueKind.Array ||
                signatures.GetArrayLength() is < 1 or > MaxSignatures)
                return Reject(FailureReason.MalformedArtifact);
            encodedPayload = payload.GetString()!;
            foreach (JsonElement signature in signatures.EnumerateArray())
            {
                if (signature.ValueKind != JsonValueKind.Object || signature.EnumerateObject().Count() != 2 ||
                    !signature.TryGetProperty("protected", out JsonElement header) || header.ValueKind != JsonValueKind.String ||
                    !signature.TryGetProperty("signature", out JsonElement value) || value.ValueKind != JsonValueKind.String)
                    return Reject(FailureReason.MalformedArtifact);
                entries.Add((header.GetString()!, value.GetString()!));
            }
        }
        catch (JsonException)
        {
            return Reject(FailureReason.MalformedArtifact);
        }
        if (!Base64UrlCanonical.TryDecode(encodedPayload, out byte[]? payloadBytes))
            return Reject(FailureReason.MalformedArtifact);

        List<string> signedBy = [];
        foreach ((string encodedHeader, string encodedSignature) in entries)
        {
            if (!Base64UrlCanonical.TryDecode(encodedHeader, out byte[]? header) ||
                !Base64UrlCanonical.TryDecode(encodedSignature, out byte[]? signature))
                return Reject(FailureReason.MalformedArtifact);
            VerificationResult<string> keyId = JwsProtectedHeader.Parse(header, Type);
            if (!keyId.IsAccepted)
                return Reject(keyId.Failure.Value);
            if (!trustedKeys.TryGetKey(keyId.Value, out var publicKey) || signedBy.Contains(keyId.Value, StringComparer.Ordinal))
                continue;
            byte[] signingInput = Encoding.ASCII.GetBytes(encodedHeader + "." + encodedPayload);
            if (signature.Length != JwsCompactVerifier.SignatureBytes || !EcdsaP256.VerifyJose(publicKey, signingInput, signature))
                return Reject(FailureReason.InvalidSignature);
            signedBy.Add(keyId.Value);
        }
        return signedBy.Count >= threshold
            ? VerificationResult<VerifiedGeneralJws>.Accept(new VerifiedGeneralJws(payloadBytes, signedBy))
            : Reject(FailureReason.RootThresholdNotMet);
    }

    private static VerificationResult<VerifiedGeneralJws> Reject(FailureReason failure) =>
        VerificationResult<VerifiedGeneralJws>.Reject(failure);
}
