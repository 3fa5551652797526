/*
 * Computes the resolver's next decision and the effects to run from the current decision and one
 * event, as a pure function that keeps no state of its own. Each event is screened first: one
 * tagged with an older generation, or naming an endpoint other than the current destination, is
 * rejected and the decision stays unchanged. The remaining pair of status and event kind picks a
 * transition from one table, and helpers build the common outcomes. Accept stamps a new generation
 * whenever the decision moves on, so events issued for earlier work become stale.
 */
using System.Collections.Immutable;
using ValvoNix.Connect.Contracts;
using ValvoNix.Connect.Contracts.Errors;

namespace ValvoNix.Connect.Core.Resolution;

public static class ResolverStateMachine
{
    /// <summary>
    /// Effects that start fresh work whose results replace earlier ones; any of them bumps the
    /// generation even when status and destination stay the same. Background refresh, retry
    /// scheduling and the form-loss warning are not listed, so they leave in-flight events valid.
    /// </summary>
    private static readonly ImmutableArray<ResolverEffect> SupersedingWork =
    [
        ResolverEffect.LoadTrustState,
        ResolverEffect.FetchConfig,
        ResolverEffect.ValidateConfig,
        ResolverEffect.RevalidateTrust,
        ResolverEffect.ProbeCandidates,
        ResolverEffect.ProbeCurrentEndpoint
    ];

    public static ResolverTransition Transition(ResolverDecision decision, ResolverEvent resolverEvent)
    {
        ArgumentNullException.ThrowIfNull(decision);
        ArgumentNullException.ThrowIfNull(resolverEvent);

        // An event without a generation skips this check; one from an earlier generation, e.g.
        // probe results tagged 4 arriving after a resume moved the decision to 5, changes nothing.
        if (resolverEvent.Generation is { } generation && generation != decision.Generation)
        {
            return Reject(decision, TransitionRejection.Stale);
        }

        // CurrentEndpointReady carries its endpoint inside the selection, so it is checked the
        // same way as events that name an endpoint directly.
        var endpoint = resolverEvent.Endpoint
                       ?? (resolverEvent.Kind == ResolverEventKind.CurrentEndpointReady
                           ? resolverEvent.Selected.Endpoint
                           : null);
        // With no destination, as after failover or going offline, any event that names an
        // endpoint is refused.
        if (endpoint is not null &&
            (decision.Destination is null || !IsSameEndpoint(decision.Destination.Endpoint, endpoint)))
        {
            return Reject(decision, TransitionRejection.WrongDestination);
        }

        // Pairs not listed fall through to NotAllowed. The SecurityViolation arm reads Reason with
        // .Value, so such an event must carry a reason or the nullable access throws. A blocked
        // decision refetches on RefreshDue only for the listed expiry, version, policy-floor and
        // clock reasons; any other block waits for Resumed. OfflineRecovery probes on ProbeDue
        // only when a usable config is held.
        return (decision.Status, resolverEvent.Kind) switch
        {
            (ResolverStatus.Start, ResolverEventKind.Launched) =>
                Accept(decision, decision with { Status = ResolverStatus.LoadTrustAndCache },
                    ResolverEffect.LoadTrustState),
            (ResolverStatus.LoadTrustAndCache, ResolverEventKind.TrustLoaded) =>
                resolverEvent.HasUsableConfig
                    ? Accept(decision,
                        decision with { Status = ResolverStatus.ProbeCandidates, HasUsableConfig = true },
                        ResolverEffect.ProbeCandidates, ResolverEffect.RefreshConfigInBackground)
                    : Accept(decision, decision with { Status = ResolverStatus.RefreshConfig, HasUsableConfig = false },
                        ResolverEffect.FetchConfig),
            (ResolverStatus.LoadTrustAndCache, ResolverEventKind.Resumed) =>
                Accept(decision, decision, ResolverEffect.LoadTrustState),
            (ResolverStatus.RefreshConfig, ResolverEventKind.ConfigFetched) =>
                Accept(decision, decision with { Status = ResolverStatus.ValidateAndAccept },
                    ResolverEffect.ValidateConfig),
            (ResolverStatus.RefreshConfig or ResolverStatus.ValidateAndAccept,
                    ResolverEventKind.ConfigUnavailable) =>
                ConfigMissing(decision),
            (ResolverStatus.ValidateAndAccept, ResolverEventKind.ConfigAccepted) =>
                Accept(decision, Admitted(decision) with { Status = ResolverStatus.ProbeCandidates },
                    ResolverEffect.ProbeCandidates),
            (not (ResolverStatus.Start or ResolverStatus.LoadTrustAndCache or ResolverStatus.ValidateAndAccept),
                    ResolverEventKind.ConfigAccepted) =>
                Revalidate(Admitted(decision)),
            (ResolverStatus.ProbeCandidates or ResolverStatus.Failover or ResolverStatus.RevalidateAndProbe,
                    ResolverEventKind.CandidateSelected) =>
                Ready(decision, resolverEvent.Selected),
            (ResolverStatus.ProbeCandidates or ResolverStatus.Failover or ResolverStatus.RevalidateAndProbe,
                    ResolverEventKind.NoCandidate) =>
                Offline(decision),
            (ResolverStatus.ReadyFull or ResolverStatus.ReadyReadOnly or ResolverStatus.AuthUnavailable
                or ResolverStatus.Suspect, ResolverEventKind.CurrentEndpointReady) =>
                Ready(decision, resolverEvent.Selected),
            (ResolverStatus.ReadyFull or ResolverStatus.ReadyReadOnly or ResolverStatus.AuthUnavailable
                or ResolverStatus.Suspect, ResolverEventKind.EndpointSuspect) =>
                Accept(decision, decision with { Status = ResolverStatus.Suspect },
                    ResolverEffect.ProbeCurrentEndpoint),
            (ResolverStatus.ReadyFull or ResolverStatus.ReadyReadOnly or ResolverStatus.AuthUnavailable
                or ResolverStatus.Suspect, ResolverEventKind.FailoverRequired) =>
                Accept(decision, decision with { Status = ResolverStatus.Failover, Destination = null },
                    ResolverEffect.WarnFormLoss, ResolverEffect.ProbeCandidates),
            (not ResolverStatus.Start, ResolverEventKind.SecurityViolation) =>
                Blocked(decision, resolverEvent.Reason!.Value),
            (ResolverStatus.SecurityBlocked, ResolverEventKind.Resumed) =>
                Accept(decision, decision with { Status = ResolverStatus.LoadTrustAndCache },
                    ResolverEffect.LoadTrustState),
            (ResolverStatus.RefreshConfig or ResolverStatus.ValidateAndAccept, ResolverEventKind.Resumed) =>
                Accept(decision, decision with { Status = ResolverStatus.RefreshConfig },
                    ResolverEffect.FetchConfig),
            (ResolverStatus.ProbeCandidates or ResolverStatus.Failover or ResolverStatus.RevalidateAndProbe
                or ResolverStatus.ReadyFull or ResolverStatus.ReadyReadOnly or ResolverStatus.AuthUnavailable
                or ResolverStatus.Suspect or ResolverStatus.OfflineRecovery,
                    ResolverEventKind.Resumed or ResolverEventKind.NetworkChanged) =>
                decision.HasUsableConfig
                    ? Revalidate(decision)
                    : Accept(decision, decision with { Status = ResolverStatus.RefreshConfig },
                        ResolverEffect.FetchConfig),
            (ResolverStatus.ProbeCandidates or ResolverStatus.Failover or ResolverStatus.RevalidateAndProbe
                or ResolverStatus.ReadyFull or ResolverStatus.ReadyReadOnly or ResolverStatus.AuthUnavailable
                or ResolverStatus.Suspect, ResolverEventKind.RefreshDue) =>
                Accept(decision, decision, ResolverEffect.RefreshConfigInBackground),
            (ResolverStatus.OfflineRecovery, ResolverEventKind.RefreshDue) =>
                decision.HasUsableConfig
                    ? Accept(decision, decision, ResolverEffect.RefreshConfigInBackground)
                    : Accept(decision, decision with { Status = ResolverStatus.RefreshConfig },
                        ResolverEffect.FetchConfig),
            (ResolverStatus.SecurityBlocked, ResolverEventKind.RefreshDue) when
                decision.BlockReason is FailureReason.RootExpired or FailureReason.UnsupportedAppVersion
                    or FailureReason.PolicyFloor or FailureReason.ConfigNotYetValid
                    or FailureReason.ConfigExpired or FailureReason.SystemClockSuspect =>
                Accept(decision, decision with { Status = ResolverStatus.RefreshConfig },
                    ResolverEffect.FetchConfig),
            (ResolverStatus.ReadyFull or ResolverStatus.ReadyReadOnly or ResolverStatus.AuthUnavailable,
                    ResolverEventKind.ProbeDue) =>
                Accept(decision, decision, ResolverEffect.ProbeCurrentEndpoint),
            (ResolverStatus.OfflineRecovery, ResolverEventKind.ProbeDue) when decision.HasUsableConfig =>
                Accept(decision, decision with { Status = ResolverStatus.ProbeCandidates },
                    ResolverEffect.ProbeCandidates),
            _ => Reject(decision, TransitionRejection.NotAllowed)
        };
    }

    /// <summary>
    /// Marks the config usable and clears any block reason, so an accepted config lifts an earlier
    /// security block.
    /// </summary>
    private static ResolverDecision Admitted(ResolverDecision decision) =>
        decision with { HasUsableConfig = true, BlockReason = null };

    /// <summary>
    /// Re-checks trust and probes candidates again, keeping the current destination until a new
    /// selection replaces it.
    /// </summary>
    private static ResolverTransition Revalidate(ResolverDecision decision)
    {
        return Accept(decision, decision with { Status = ResolverStatus.RevalidateAndProbe },
            ResolverEffect.RevalidateTrust, ResolverEffect.ProbeCandidates);
    }

    /// <summary>
    /// Without a block reason, a missing config leads to offline recovery with a retry; with one,
    /// as when a blocked decision resumed and then found no config, the decision returns to
    /// SecurityBlocked with no effects.
    /// </summary>
    private static ResolverTransition ConfigMissing(ResolverDecision decision)
    {
        return decision.BlockReason is null
            ? Accept(decision, decision with { Status = ResolverStatus.OfflineRecovery },
                ResolverEffect.ScheduleRetry)
            : Accept(decision, decision with { Status = ResolverStatus.SecurityBlocked });
    }

    /// <summary>
    /// No candidate answered: drops the destination, schedules a retry and also refreshes config in
    /// the background.
    /// </summary>
    private static ResolverTransition Offline(ResolverDecision decision)
    {
        return Accept(decision,
            decision with { Status = ResolverStatus.OfflineRecovery, Destination = null },
            ResolverEffect.ScheduleRetry, ResolverEffect.RefreshConfigInBackground);
    }

    /// <summary>
    /// Clears the destination and config usability, and records the reason that the RefreshDue arm
    /// and ConfigMissing later read.
    /// </summary>
    private static ResolverTransition Blocked(ResolverDecision decision, FailureReason reason)
    {
        return Accept(decision,
            decision with
            {
                Status = ResolverStatus.SecurityBlocked,
                Destination = null,
                HasUsableConfig = false,
                BlockReason = reason
            });
    }

    private static ResolverTransition Ready(ResolverDecision decision, SelectedEndpoint selected)
    {
        // Auth readiness takes precedence over mode: an endpoint without auth is AuthUnavailable
        // even in Full mode; with auth, any mode other than Full is read-only.
        var status = selected.AuthReady
            ? selected.Mode == ServiceMode.Full ? ResolverStatus.ReadyFull : ResolverStatus.ReadyReadOnly
            : ResolverStatus.AuthUnavailable;
        return Accept(decision, decision with { Status = status, Destination = selected });
    }

    /// <summary>
    /// Builds an accepted transition; the effects are copied into the result in the order given.
    /// </summary>
    private static ResolverTransition Accept(
        ResolverDecision previous,
        ResolverDecision next,
        params ResolverEffect[] effects)
    {
        // Example: ProbeDue in ReadyFull keeps status and destination, but ProbeCurrentEndpoint is
        // superseding, so generation 7 becomes 8; RefreshDue in the same state only adds
        // RefreshConfigInBackground and stays at 7.
        var advances = next.Status != previous.Status || next.Destination != previous.Destination ||
                       effects.Any(SupersedingWork.Contains);
        var accepted = advances
            ? next with { Generation = previous.Generation + 1 }
            : next;
        // A null rejection marks the transition as accepted.
        return new ResolverTransition(accepted, [..effects], null);
    }

    /// <summary>
    /// A rejection leaves the decision and its generation untouched and requests no effects.
    /// </summary>
    private static ResolverTransition Reject(ResolverDecision decision, TransitionRejection rejection) =>
        new(decision, [], rejection);

    /// <summary>
    /// Endpoints match on Id and Origin together, both compared ordinally; other descriptor fields
    /// are ignored.
    /// </summary>
    private static bool IsSameEndpoint(Contracts.Config.EndpointDescriptor current,
        Contracts.Config.EndpointDescriptor other) =>
        string.Equals(current.Id, other.Id, StringComparison.Ordinal) &&
        string.Equals(current.Origin, other.Origin, StringComparison.Ordinal);
}
