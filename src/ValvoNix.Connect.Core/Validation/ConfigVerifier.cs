/*
 * Turns a signed endpoint-config artifact into a VerifiedConfig, or returns the first failure
 * reason it hits. Verify opens the artifact against the chain's newest root. It then checks, in
 * order, signer authorization, structure, a match with the caller's app, channel and profile, root
 * version, the installed-version floor and semantic rules. An accepted result holds the normalized
 * config, the payload, two hashes and the enabled web origins.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Security.Cryptography;
using ValvoNix.Connect.Core.Trust;
using ValvoNix.Connect.Contracts.Config;
using ValvoNix.Connect.Contracts.Errors;
using ValvoNix.Connect.Contracts.Serialization;

namespace ValvoNix.Connect.Core.Validation;

/// <summary>
/// Output of Verify; the constructor is internal, so code outside this assembly cannot build one.
/// </summary>
public sealed class VerifiedConfig
{
    internal VerifiedConfig(
        EndpointConfig config,
        ImmutableArray<byte> originalPayload,
        ImmutableArray<byte> signingInputSha256,
        ImmutableArray<byte> artifactSha256,
        IReadOnlySet<string> allowedWebOrigins)
    {
        Config = config;
        OriginalPayload = originalPayload;
        SigningInputSha256 = signingInputSha256;
        ArtifactSha256 = artifactSha256;
        AllowedWebOrigins = allowedWebOrigins;
    }

    /// <summary>
    /// SHA-256 of the whole artifact as received, unlike SigningInputSha256, which comes from the
    /// verified JWS.
    /// </summary>
    internal ImmutableArray<byte> ArtifactSha256 { get; }

    public EndpointConfig Config { get; }

    public ImmutableArray<byte> OriginalPayload { get; }

    public ImmutableArray<byte> SigningInputSha256 { get; }

    public IReadOnlySet<string> AllowedWebOrigins { get; }
}

public sealed class ConfigVerifier
{
    /// <summary>
    /// Expected JWS type handed to SignedArtifact.Open.
    /// </summary>
    public const string Type = "endpoint-config+jws";

    public static VerificationResult<VerifiedConfig> Verify(
        ReadOnlySpan<byte> artifact,
        RootChain chain,
        ConfigVerificationContext context)
    {
        ArgumentNullException.ThrowIfNull(chain);
        ArgumentNullException.ThrowIfNull(context);
        // AppId is checked against both the root policy and the config, so an empty value is
        // refused first.
        ArgumentException.ThrowIfNullOrEmpty(context.AppId);

        var newestRoot = chain.NewestRoot;
        var opened = SignedArtifact.Open(
            artifact,
            newestRoot,
            context.AppId,
            Type,
            ContractsJsonContext.Default.EndpointConfig);
        if (!opened.IsAccepted) {
            return Reject(opened.Failure!.Value);
        }

        (var config, var signed) = opened.Value!;
        // A valid signature is not enough: the newest root must also authorize the signing key for
        // this config.
        var signerAuthorization = RootPolicyVerifier.AuthorizeSigner(newestRoot, signed.KeyId, config);
        if (!signerAuthorization.IsAccepted) {
            return Reject(signerAuthorization.Failure!.Value);
        }

        var structural = StructuralValidator.Validate(config);
        if (!structural.IsAccepted) {
            return Reject(structural.Failure!.Value);
        }
        // A correctly signed config for another app, channel or profile is refused as a platform
        // mismatch.
        if (config.AppId != context.AppId || config.Channel != context.Channel || config.Profile != context.Profile) {
            return Reject(FailureReason.Platform);
        }
        // Example: a config with RootVersion 5 checked against a newest root at version 4 is
        // refused as rollback.
        if (config.RootVersion > newestRoot.RootVersion) {
            return Reject(FailureReason.Rollback);
        }
        if (context.InstalledAppVersion < config.MinSupportedAppVersion) {
            return Reject(FailureReason.PolicyFloor);
        }

        var semantic = SemanticValidator.Validate(config);
        if (!semantic.IsAccepted) {
            return Reject(semantic.Failure!.Value);
        }

        // Copies the record with both lists converted to ImmutableArray.
        var normalized = config with {
            Endpoints = config.Endpoints.ToImmutableArray(),
            BootstrapSources = config.BootstrapSources.ToImmutableArray()
        };
        // Disabled endpoints are left out, and ordinal comparison means origins must match
        // exactly, case included.
        var origins = normalized.Endpoints
            .Where(static endpoint => endpoint.Enabled)
            .Select(static endpoint => endpoint.Origin)
            .ToFrozenSet(StringComparer.Ordinal);
        return VerificationResult<VerifiedConfig>.Accept(new VerifiedConfig(
            normalized,
            [.. signed.Payload.ToArray()],
            [.. signed.SigningInputSha256.ToArray()],
            [.. SHA256.HashData(artifact)],
            origins));
    }

    private static VerificationResult<VerifiedConfig> Reject(FailureReason failure)
        => VerificationResult<VerifiedConfig>.Reject(failure);
}
