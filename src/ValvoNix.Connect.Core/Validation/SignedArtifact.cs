/*
 * Opens a signed artifact in a fixed order: size limit, then structural and app-policy checks on
 * the newest root, then JWS verification against that root's signer keys, then payload parsing.
 * Each step's failure reason is returned unchanged.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using ValvoNix.Connect.Core.Trust;
using ValvoNix.Connect.Contracts.Errors;
using ValvoNix.Connect.Contracts.Serialization;
using ValvoNix.Connect.Contracts.Trust;

namespace ValvoNix.Connect.Core.Validation;

/// <summary>
/// Keeps the verified JWS next to the parsed payload so callers can still read the key id and
/// payload bytes.
/// </summary>
internal sealed record OpenedArtifact<T>(T Payload, VerifiedJws Signed) where T : class;

internal static class SignedArtifact
{
    internal static VerificationResult<OpenedArtifact<T>> Open<T>(
        ReadOnlySpan<byte> artifact,
        RootPolicy newestRoot,
        string appId,
        string type,
        JsonTypeInfo<T> typeInfo)
        where T : class
    {
        // Oversized input is refused before any parsing or cryptography.
        if (artifact.Length > JwsCompactVerifier.MaxArtifactBytes) {
            return Reject<T>(FailureReason.Envelope);
        }

        var root = StructuralValidator.Validate(newestRoot);
        if (!root.IsAccepted) {
            return Reject<T>(root.Failure!.Value);
        }
        var policyResult = RootPolicyVerifier.Validate(newestRoot, appId);
        if (!policyResult.IsAccepted) {
            return Reject<T>(policyResult.Failure!.Value);
        }
        var jws = JwsCompactVerifier.Verify(
            artifact,
            type,
            RootPolicyVerifier.CreateSignerKeySet(newestRoot));
        if (!jws.IsAccepted) {
            return Reject<T>(jws.Failure!.Value);
        }
        var parsed = PayloadParser.Parse(jws.Value!.Payload.Span, typeInfo);
        if (!parsed.IsAccepted) {
            return Reject<T>(parsed.Failure!.Value);
        }

        return VerificationResult<OpenedArtifact<T>>.Accept(new OpenedArtifact<T>(parsed.Value!, jws.Value!));
    }

    private static VerificationResult<OpenedArtifact<T>> Reject<T>(FailureReason failure)
        where T : class
        => VerificationResult<OpenedArtifact<T>>.Reject(failure);
}
