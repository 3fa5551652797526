/*
 * Picks the endpoint a client should use: filters the verified configuration's endpoints for this
 * context, rewrites slotted origins per install, then probes all remaining candidates concurrently
 * under one round budget, recording each result it takes in the circuit breaker. Probing stops
 * early once no unanswered candidate could outrank the best healthy one. The result weighs that
 * best candidate against the current endpoint using the policy's stickiness and failback rules.
 */
using ValvoNix.Connect.Contracts;
using ValvoNix.Connect.Contracts.Config;
using ValvoNix.Connect.Contracts.Errors;
using ValvoNix.Connect.Core.Validation;

namespace ValvoNix.Connect.Core.Resolution;

public sealed class CandidateSelector(
    EndpointProber prober,
    EndpointCircuitBreaker circuits,
    TimeProvider timeProvider,
    IReadOnlySet<string> authProfileIds,
    uint installSeed = 0)
{
    /// <summary>
    /// Picks this install's origin slot in ForInstall; the default of zero maps every slotted
    /// endpoint to slot 000.
    /// </summary>
    uint installSeed = installSeed;
    readonly EndpointProber prober = prober ?? throw new ArgumentNullException(nameof(prober));
    readonly EndpointCircuitBreaker circuits = circuits ?? throw new ArgumentNullException(nameof(circuits));
    readonly TimeProvider timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
    readonly IReadOnlySet<string> authProfileIds = authProfileIds ?? throw new ArgumentNullException(nameof(authProfileIds));

    public async ValueTask<SelectedEndpoint?> SelectAsync(
        VerifiedConfig verified,
        SelectionContext context,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(verified);
        ArgumentNullException.ThrowIfNull(context);
        ArgumentException.ThrowIfNullOrEmpty(context.DataRealmId);
        cancellationToken.ThrowIfCancellationRequested();
        // Nothing can be offered when either the authorized or the required mode is Unavailable,
        // so no probes run.
        if (context.AuthorizedMode == ServiceMode.Unavailable ||
            context.RequiredMode == ServiceMode.Unavailable)
            return null;

        var config = verified.Config;
        // Managed endpoints qualify only in Production with a managed route. The
        // last-working-first order only sets the order in which probes start and finished ones are
        // drained; Best ranks without it.
        var candidates = config.Endpoints
            .Where(endpoint => endpoint.Enabled &&
                endpoint.DataRealmId == context.DataRealmId &&
                verified.AllowedWebOrigins.Contains(endpoint.Origin) &&
                endpoint.MaxMode != ServiceMode.Unavailable &&
                authProfileIds.Contains(endpoint.AuthProfileId) &&
                (endpoint.Class != EndpointClass.Managed ||
                    (config.Profile == ConfigProfile.Production && context.HasManagedRoute)))
            .Select(ForInstall)
            .Where(circuits.IsProbeAllowed)
            .OrderBy(endpoint => endpoint.Id == context.LastWorkingEndpointId ? 0 : 1)
            .ThenBy(endpoint => endpoint.Priority)
            .ThenBy(endpoint => endpoint.Id, StringComparer.Ordinal)
            .ToList();
        var policy = config.ResolverPolicy;
        var roundBudget = TimeSpan.FromSeconds(policy.ProbeRoundBudgetSeconds);
        var roundStarted = timeProvider.GetTimestamp();
        // One linked token ends every probe when either the round budget elapses or the caller
        // cancels.
        using var budget = new CancellationTokenSource(roundBudget, timeProvider);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, budget.Token);
        var probeTimeout = TimeSpan.FromSeconds(policy.ProbeTimeoutSeconds);
        var pending = candidates.Select(endpoint => ProbeAsync(endpoint, probeTimeout, linked.Token)).ToList();
        var unanswered = candidates.ToList();
        var healthy = new List<SelectedEndpoint>(candidates.Count);
        var decisionFixed = false;
        while (pending.Count > 0)
        {
            // Finished probes are drained first, so results that completed together are recorded
            // even after the decision is fixed.
            var completed = pending.FirstOrDefault(task => task.IsCompleted);
            if (completed is null)
            {
                if (decisionFixed)
                    break;
                try
                {
                    completed = await Task.WhenAny(pending).WaitAsync(linked.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Only the caller's cancellation propagates; an expired round budget ends the
                    // round with the healthy results gathered so far.
                    cancellationToken.ThrowIfCancellationRequested();
                    break;
                }
            }

            pending.Remove(completed);
            (var endpoint, var result, var completedAt) = await completed.ConfigureAwait(false);
            unanswered.Remove(endpoint);
            circuits.Record(endpoint, result, policy);
            // Healthy results that finish after the round budget still update the circuit breaker
            // but cannot be selected.
            if (result.IsHealthy && timeProvider.GetElapsedTime(roundStarted, completedAt) <= roundBudget)
            {
                // The authorization, the endpoint's maximum or a ReadOnly or Maintenance ceiling
                // each cap the mode at ReadOnly.
                var mode = context.AuthorizedMode == ServiceMode.ReadOnly ||
                    endpoint.MaxMode == ServiceMode.ReadOnly ||
                    result.Healthy.Ceiling is ServiceMode.ReadOnly or ServiceMode.Maintenance
                        ? ServiceMode.ReadOnly
                        : ServiceMode.Full;
                healthy.Add(new SelectedEndpoint(
                    endpoint,
                    mode,
                    result.Healthy.AuthReady,
                    result.Healthy.DataAsOf));
            }

            // When no pending probe could beat the current best, cancelling the linked token stops
            // the remaining probes.
            if (!decisionFixed && pending.Count > 0 &&
                IsDecided(Best(healthy, context), unanswered, context))
            {
                decisionFixed = true;
                await linked.CancelAsync().ConfigureAwait(false);
            }
        }

        cancellationToken.ThrowIfCancellationRequested();
        var best = Best(healthy, context);
        var current = healthy.FirstOrDefault(candidate =>
            candidate.Endpoint.Id == context.CurrentEndpointId &&
            Satisfies(candidate.Mode, context.RequiredMode));
        if (current is null || best is null || ReferenceEquals(current, best) || context.PreferBest)
            return best;
        // Within StickinessSeconds of CurrentSinceTimestamp the current endpoint is kept, e.g. 45
        // s elapsed with 60 configured; a future timestamp gives a negative elapsed time and skips
        // this rule.
        if (context.CurrentSinceTimestamp is { } currentSince)
        {
            var elapsed = timeProvider.GetElapsedTime(currentSince);
            if (elapsed >= TimeSpan.Zero &&
                elapsed < TimeSpan.FromSeconds(policy.StickinessSeconds))
                return current;
        }

        // Past stickiness, moving to best needs AllowFailback and at least FailbackSuccessCount
        // consecutive successes recorded for it; otherwise current stays.
        return context.AllowFailback &&
               circuits.ConsecutiveSuccesses(best.Endpoint) >= policy.FailbackSuccessCount
            ? best
            : current;
    }

    /// <summary>
    /// Orders healthy candidates by meeting the required mode, then ascending priority, then
    /// ordinal id; null when none answered healthy.
    /// </summary>
    static SelectedEndpoint? Best(List<SelectedEndpoint> healthy, SelectionContext context) =>
        healthy
            .OrderBy(candidate => Satisfies(candidate.Mode, context.RequiredMode) ? 0 : 1)
            .ThenBy(candidate => candidate.Endpoint.Priority)
            .ThenBy(candidate => candidate.Endpoint.Id, StringComparer.Ordinal)
            .FirstOrDefault();

    /// <summary>
    /// True when best meets the required mode and every unanswered endpoint ranks after it; unless
    /// PreferBest is set, an unanswered current endpoint also keeps the round open. E.g. best at
    /// priority 2 with id "b": unanswered "a" at priority 2 blocks, "c" does not.
    /// </summary>
    static bool IsDecided(
        SelectedEndpoint? best,
        List<EndpointDescriptor> unanswered,
        SelectionContext context) =>
        best is not null &&
        Satisfies(best.Mode, context.RequiredMode) &&
        unanswered.TrueForAll(endpoint => (context.PreferBest ||
                endpoint.Id != context.CurrentEndpointId) &&
            (endpoint.Priority > best.Endpoint.Priority ||
             (endpoint.Priority == best.Endpoint.Priority &&
              string.CompareOrdinal(endpoint.Id, best.Endpoint.Id) > 0)));

    /// <summary>
    /// Tags each probe with its endpoint and finish timestamp, which SelectAsync checks against the
    /// round start.
    /// </summary>
    async Task<(EndpointDescriptor Endpoint, EndpointProbeResult Result, long CompletedAt)> ProbeAsync(
        EndpointDescriptor endpoint,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        var result = await prober.ProbeAsync(endpoint, timeout, cancellationToken).ConfigureAwait(false);
        return (endpoint, result, timeProvider.GetTimestamp());
    }

    internal EndpointDescriptor ForInstall(EndpointDescriptor endpoint)
    {
        if (endpoint.OriginSlots is not int slots)
            return endpoint;
        var slot = installSeed % (uint)slots;
        return endpoint with { Origin = $"https://s{slot:D3}-{endpoint.Origin[StructuralValidator.SlotPrefix.Length..]}" };
    }

    /// <summary>
    /// A ReadOnly requirement accepts any mode; any other requires Full, so required Full with
    /// available ReadOnly fails.
    /// </summary>
    static bool Satisfies(ServiceMode available, ServiceMode required) =>
        required == ServiceMode.ReadOnly || available == ServiceMode.Full;
}
