/*
 * Decides whether a verified config or a longer root chain may replace the stored trust state,
 * never letting the accepted version or the trusted time move backward. Evaluate compares the
 * candidate's epoch and version with the high-water mark and either rejects it, returns the
 * current state unchanged, or builds a fresh state to be committed. AdoptRoots re-verifies any
 * retained config against the new chain before swapping it in. Both refuse to act once a root
 * conflict has been observed. Chain extension is checked first, and a mismatched artifact throws
 * rather than returning a rejection.
 */
using System.Security.Cryptography;
using ValvoNix.Connect.Contracts.Errors;
using ValvoNix.Connect.Contracts.Trust;
using ValvoNix.Connect.Core.Trust;
using ValvoNix.Connect.Core.Validation;

namespace ValvoNix.Connect.Core.State;

/// <summary>The candidate trust state and whether an authoritative store must retain it.</summary>
/// <param name="State">The complete candidate state.</param>
/// <param name="RequiresCommit">Whether the candidate state must still be committed.</param>
public sealed record ConfigAdmissionOutcome(TrustState State, bool RequiresCommit);

/// <summary>Applies a verified chain/config without moving authority backward.</summary>
public static class ConfigAdmission
{
    /// <summary>Adopts a pinned root chain as one authoritative generation.</summary>
    public static LoadedTrustState AdoptRoots(LoadedTrustState current, RootChain chain,
        ConfigVerificationContext context)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(chain);
        ArgumentNullException.ThrowIfNull(context);
        // A quarantined state throws here instead of returning a result, so callers must check the
        // conflict flag before adopting roots.
        if (current.RootConflictObserved)
        {
            throw new ArgumentException(
                "Root conflict quarantine cannot adopt a root branch.", nameof(current));
        }
        if (!chain.Extends(current.Chain))
        {
            throw new ArgumentException("The root chain must extend the current verified chain.",
                nameof(chain));
        }
        // The retained config is verified again under the new chain because its signatures must
        // still chain to the adopted roots; if there is no accepted config, null values flow into
        // LoadedTrustState.Create.
        StoredConfigVerification? stored = null;
        if (current.State.AcceptedConfig is { } accepted)
        {
            VerificationResult<StoredConfigVerification> verified =
                StoredConfigVerifier.Verify(accepted.Artifact.Span, chain, context);
            if (!verified.IsAccepted)
            {
                throw new InvalidOperationException(
                    "The retained config lost its verified historical evidence.");
            }
            stored = verified.Value;
        }
        // LastTrustedTime only moves forward, taking the later of the stored time and the newest
        // root's issue time, truncated to a whole second. The last working endpoint is dropped
        // when the re-verified config has no active part.
        TrustState state = current.State with
        {
            RootTransitions = [.. chain.Transitions.Select(transition => transition.Artifact)],
            LastTrustedTime = ToWholeUtcSecond(Max(current.State.LastTrustedTime,
                chain.LastRootIssuedAt)),
            LastWorkingEndpoint = stored?.Active is null ? null : current.State.LastWorkingEndpoint
        };
        return LoadedTrustState.Create(state, chain, stored?.Active, stored?.Failure,
            stored?.Historical);
    }

    /// <summary>Accepts or deterministically rejects a verified candidate.</summary>
    public static VerificationResult<ConfigAdmissionOutcome> Evaluate(TrustState current,
        RootChain chain, VerifiedConfig verified, ReadOnlyMemory<byte> artifact)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(chain);
        ArgumentNullException.ThrowIfNull(verified);
        // The artifact hash check runs before the conflict check, so a mismatched artifact throws
        // even in quarantine.
        EnsureArtifactMatches(artifact.Span, verified);
        if (current.RootConflictObserved)
            return Reject(FailureReason.RootConflict);
        EnsureChainExtends(current, chain);

        ValvoNix.Connect.Contracts.Config.EndpointConfig config = verified.Config;
        HighWaterMark high = current.HighWaterMark;
        // Epoch dominates version: candidate (2,1) against mark (1,9) gives 2.CompareTo(1) > 0 and
        // is newer; (1,3) against (1,5) gives a negative result and is rejected as stale.
        int order = CompareOrder(config.ConfigEpoch, config.ConfigVersion,
            high.ConfigEpoch, high.ConfigVersion);
        if (order < 0)
            return Reject(FailureReason.StaleVersion);
        // Re-delivering the exact same signed content is idempotent: the current state is returned
        // with RequiresCommit false. A different signing input under the same epoch and version is
        // rejected. With no stored digest, an equal order falls through and is admitted.
        if (order == 0 && high.SigningInputSha256 is { } highDigest)
        {
            return highDigest.Span.SequenceEqual(verified.SigningInputSha256.AsSpan())
                ? VerificationResult<ConfigAdmissionOutcome>.Accept(
                    new ConfigAdmissionOutcome(current, false))
                : Reject(FailureReason.DuplicateVersionDifferentContent);
        }

        LastWorkingEndpoint? endpoint = current.LastWorkingEndpoint;
        // The remembered endpoint survives only if the new config still lists that id as enabled;
        // otherwise the candidate clears it.
        bool endpointStillEnabled = endpoint is not null
            && config.Endpoints.Any(candidate => candidate.Enabled
                && candidate.Id == endpoint.EndpointId);
        // The candidate is built new rather than copied from current, so only the properties set
        // here carry over. The artifact bytes are copied with ToArray so the state does not alias
        // the caller's memory.
        TrustState candidate = new()
        {
            FormatVersion = current.FormatVersion,
            RootTransitions = [.. chain.Transitions.Select(transition => transition.Artifact)],
            AcceptedConfig = new AcceptedConfigRecord
            {
                Artifact = artifact.ToArray(),
                ArtifactSha256 = SHA256.HashData(artifact.Span)
            },
            HighWaterMark = new HighWaterMark
            {
                ConfigEpoch = config.ConfigEpoch,
                ConfigVersion = config.ConfigVersion,
                SigningInputSha256 = verified.SigningInputSha256.ToArray()
            },
            LastWorkingEndpoint = endpointStillEnabled ? endpoint : null,
            LastTrustedTime = ToWholeUtcSecond(Max(current.LastTrustedTime,
                Max(chain.LastRootIssuedAt, config.IssuedAt)))
        };
        return VerificationResult<ConfigAdmissionOutcome>.Accept(
            new ConfigAdmissionOutcome(candidate, true));
    }

    internal static int CompareOrder(int epoch, int version, int otherEpoch, int otherVersion)
        => epoch == otherEpoch ? version.CompareTo(otherVersion) : epoch.CompareTo(otherEpoch);

    /// <summary>
    /// Drops sub-second ticks and normalises to offset zero; for example, 12:00:00.750 at +02:00
    /// becomes 10:00:00 at +00:00.
    /// </summary>
    internal static DateTimeOffset ToWholeUtcSecond(DateTimeOffset value)
        => new(value.UtcTicks - (value.UtcTicks % TimeSpan.TicksPerSecond), TimeSpan.Zero);

    private static DateTimeOffset Max(DateTimeOffset first, DateTimeOffset second)
        => first > second ? first : second;

    private static VerificationResult<ConfigAdmissionOutcome> Reject(FailureReason failure)
        => VerificationResult<ConfigAdmissionOutcome>.Reject(failure);

    private static void EnsureArtifactMatches(ReadOnlySpan<byte> artifact,
        VerifiedConfig verified)
    {
        if (artifact.IsEmpty || !SHA256.HashData(artifact)
            .AsSpan().SequenceEqual(verified.ArtifactSha256.AsSpan()))
        {
            throw new ArgumentException(
                "The artifact is not the one the verified config was verified from.",
                nameof(artifact));
        }
    }

    /// <summary>
    /// Evaluate checks against the persisted root transition artifacts, whereas AdoptRoots checks
    /// against the loaded chain object.
    /// </summary>
    private static void EnsureChainExtends(TrustState current, RootChain chain)
    {
        if (!chain.ExtendsArtifacts(current.RootTransitions))
        {
            throw new ArgumentException(
                "The chain does not extend the persisted root transitions.", nameof(chain));
        }
    }
}
