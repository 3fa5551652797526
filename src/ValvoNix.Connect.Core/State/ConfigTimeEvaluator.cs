/*
 * Decides whether a verified config may be used now by comparing the wall clock with the trusted
 * time, the expiry and not-before bounds, and a monotonic anchor. The anchor pair holds a wall
 * time and a monotonic timestamp, is shared across calls and is guarded by a lock. It is used to
 * detect the wall clock being set backward during the session.
 */
using ValvoNix.Connect.Contracts.Errors;
using ValvoNix.Connect.Core.Trust;
using ValvoNix.Connect.Core.Validation;

namespace ValvoNix.Connect.Core.State;

/// <summary>Evaluates config usability against a monotonic clock anchor.</summary>
public sealed class ConfigTimeEvaluator
{
    /// <summary>
    /// The wall clock may fall at most this far behind the monotonic projection before it counts as
    /// suspect.
    /// </summary>
    private static readonly TimeSpan SessionClockTolerance = TimeSpan.FromMinutes(5);
    private readonly Lock _gate = new();
    private DateTimeOffset? _anchorUtc;
    private long _anchorTimestamp;

    /// <summary>Creates an evaluator over an injected clock.</summary>
    /// <param name="timeProvider">The clock.</param>
    public ConfigTimeEvaluator(TimeProvider timeProvider)
    {
        TimeProvider = timeProvider;
    }

    internal TimeProvider TimeProvider { get; }

    /// <summary>Returns the preventive time failure, or <see langword="null"/> when network actions are usable.</summary>
    public FailureReason? GetNetworkFailure(TrustState state, RootChain chain, VerifiedConfig config)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(chain);
        ArgumentNullException.ThrowIfNull(config);
        if (state.RootConflictObserved)
            return FailureReason.RootConflict;
        DateTimeOffset now = TimeProvider.GetUtcNow();
        // Checks run in a fixed order: conflict, then suspect clock, then expiry of either the
        // newest root or the config, then not-before.
        if (IsClockSuspect(now, Max(state.LastTrustedTime, Max(chain.LastRootIssuedAt,
            config.Config.IssuedAt))))
        {
            return FailureReason.SystemClockSuspect;
        }
        if (now >= chain.NewestRoot.ExpiresAt || now >= config.Config.ExpiresAt)
            return FailureReason.ConfigExpired;
        return now < config.Config.NotBefore ? FailureReason.ConfigNotYetValid : null;
    }

    /// <summary>Whether already verified public content can be shown after catch-up failed.</summary>
    public bool CanShowCachedPublicContent(TrustState state, VerifiedConfig config)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(config);
        if (state.RootConflictObserved)
            return false;
        DateTimeOffset now = TimeProvider.GetUtcNow();
        // Unlike network use, this check lets content go past expiry by up to MaxStaleSeconds. For
        // example, with a limit of 3600 a config that expired 30 minutes ago still passes, and
        // before expiry the difference is negative. Root expiry is not considered here.
        return !IsClockSuspect(now, Max(state.LastTrustedTime, config.Config.IssuedAt))
            && now >= config.Config.NotBefore
            && now - config.Config.ExpiresAt
                <= TimeSpan.FromSeconds(config.Config.ResolverPolicy.MaxStaleSeconds);
    }

    private bool IsClockSuspect(DateTimeOffset now, DateTimeOffset trustedTime)
    {
        using Lock.Scope scope = _gate.EnterScope();
        long timestamp = TimeProvider.GetTimestamp();
        // The projection is the anchor plus monotonic elapsed time. The anchor only moves when the
        // wall clock keeps up, so a backward jump cannot reset it. Example: anchor 10:00:00 and 10
        // minutes elapsed give 10:10:00; a wall clock reading 10:03:00 is 7 minutes behind,
        // exceeds the tolerance, and is flagged.
        DateTimeOffset observed = _anchorUtc is { } anchor
            ? anchor + TimeProvider.GetElapsedTime(_anchorTimestamp, timestamp)
            : now;
        if (now >= observed)
        {
            _anchorUtc = now;
            _anchorTimestamp = timestamp;
        }
        return ClockPolicy.IsBehind(now, trustedTime)
            || observed - now > SessionClockTolerance;
    }

    private static DateTimeOffset Max(DateTimeOffset first, DateTimeOffset second)
        => first > second ? first : second;
}
