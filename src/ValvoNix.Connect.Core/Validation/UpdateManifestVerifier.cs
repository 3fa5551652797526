/*
 * Verifies a signed update manifest. It opens the artifact under the newest root with the
 * app-update+jws type, authorizes the signing key, then runs structural, app and channel,
 * semantic, expiry and issue-time checks in that order. The first failing step's reason is passed
 * through unchanged, and only a manifest passing every step is accepted.
 */
using ValvoNix.Connect.Contracts.Errors;
using ValvoNix.Connect.Contracts.Trust;
using ValvoNix.Connect.Contracts.Updates;
using ValvoNix.Connect.Contracts.Serialization;
using ValvoNix.Connect.Core.Trust;

namespace ValvoNix.Connect.Core.Validation;

public static class UpdateManifestVerifier
{
    public const string Type = "app-update+jws";

    public static VerificationResult<UpdateManifest> Verify(
        ReadOnlySpan<byte> artifact, RootChain chain,
        ConfigVerificationContext context, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(chain);
        ArgumentNullException.ThrowIfNull(context);
        // AppId must be non-empty because it goes to SignedArtifact.Open and is later compared
        // with the manifest's AppId.
        ArgumentException.ThrowIfNullOrEmpty(context.AppId);
        VerificationResult<OpenedArtifact<UpdateManifest>> opened =
            SignedArtifact.Open(artifact, chain.NewestRoot, context.AppId, Type,
                ContractsJsonContext.Default.UpdateManifest);
        if (!opened.IsAccepted) return Reject(opened.Failure!.Value);
        (UpdateManifest manifest, VerifiedJws jws) = opened.Value!;
        // The signer is found by the JWS key id in the newest root and checked against the
        // manifest's own app, channel, epoch and validity window, before the structural check
        // runs.
        VerificationResult<SignerAuthorization> authorized = RootPolicyVerifier.AuthorizeSigner(
            chain.NewestRoot, jws.KeyId, manifest.AppId, manifest.Channel,
            manifest.ConfigEpoch, manifest.IssuedAt, manifest.ExpiresAt);
        if (!authorized.IsAccepted) return Reject(authorized.Failure!.Value);
        VerificationResult<UpdateManifest> structural =
            StructuralValidator.Validate(manifest);
        if (!structural.IsAccepted) return Reject(structural.Failure!.Value);
        // A correctly signed, well-formed manifest for another app or channel is still rejected
        // here.
        if (manifest.AppId != context.AppId || manifest.Channel != context.Channel)
            return Reject(FailureReason.AppOrChannelMismatch);
        VerificationResult<UpdateManifest> semantic = SemanticValidator.Validate(manifest);
        if (!semantic.IsAccepted) return Reject(semantic.Failure!.Value);
        // Expiry is exclusive: when now equals ExpiresAt, the manifest counts as expired.
        if (now >= manifest.ExpiresAt) return Reject(FailureReason.Expired);
        if (ClockPolicy.IsBehind(now, manifest.IssuedAt)) return Reject(FailureReason.FutureIssuedAt);
        // The accepted value is a new record whose Packages is a new collection of the same
        // entries, so its list is a different instance from the one that was verified.
        return VerificationResult<UpdateManifest>.Accept(manifest with
        {
            Packages = [.. manifest.Packages]
        });
    }

    private static VerificationResult<UpdateManifest> Reject(FailureReason failure) =>
        VerificationResult<UpdateManifest>.Reject(failure);
}
