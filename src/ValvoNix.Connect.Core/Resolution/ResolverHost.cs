using System.Threading.Channels;
using ValvoNix.Connect.Contracts;
using ValvoNix.Connect.Contracts.Config;
using ValvoNix.Connect.Contracts.Errors;
using ValvoNix.Connect.Core.State;
using ValvoNix.Connect.Core.Updates;

namespace ValvoNix.Connect.Core.Resolution;

/// <summary>
/// Drives the resolver: one event loop is the only writer of the session and of the trust state it holds. Each
/// event goes through <see cref="ResolverSession"/>; an accepted transition is raised through
/// <see cref="TransitionApplied"/> and its effects are carried out by the existing parts, each posting its outcome
/// with the generation it started under, so that an outcome a later transition superseded is refused as stale.
/// </summary>
public sealed class ResolverHost : IDisposable
{
    /// <summary>
    /// Roots are also checked when the clock has moved backwards past the last check. For example,
    /// a last check at 10:00 means the next refresh at or after 10:00 the following day checks
    /// again.
    /// </summary>
    private static readonly TimeSpan RootCheckInterval = TimeSpan.FromDays(1);
    private readonly IConfigStore _store;
    private readonly ConfigRefresher _refresher;
    private readonly CandidateSelector _selector;
    private readonly EndpointProber _prober;
    private readonly EndpointCircuitBreaker _circuits;
    private readonly ConfigTimeEvaluator _timeEvaluator;
    private readonly TimeProvider _time;
    private readonly ResolverHostOptions _options;
    /// <summary>
    /// Unbounded and never completed, so TryWrite always succeeds. Single reader, because only the
    /// loop in RunAsync drains it.
    /// </summary>
    private readonly Channel<Func<CancellationToken, Task>> _work = Channel.CreateUnbounded<Func<CancellationToken, Task>>(
        new UnboundedChannelOptions { SingleReader = true });
    private readonly CancellationTokenSource _lifetime = new();
    private readonly List<Task> _effects = [];
    /// <summary>
    /// Written only on the loop, by adopt actions and the loop-run operations. Effects on the
    /// thread pool and the public properties read it without the loop.
    /// </summary>
    private LoadedTrustState? _trust;
    private ConfigFetchResult? _fetched;
    private readonly Lock _rootCheckGate = new();
    /// <summary>
    /// Request runs on effect threads, so this is read and written only under _rootCheckGate.
    /// </summary>
    private DateTimeOffset? _lastRootCheck;
    /// <summary>
    /// A TimeProvider timestamp, not wall-clock time. It changes only when a candidate replaces a
    /// different destination.
    /// </summary>
    private long? _currentSince;
    /// <summary>
    /// Counts consecutive retries for the backoff delay and resets whenever the session reaches a
    /// ready status.
    /// </summary>
    private int _failures;
    private bool _launched;
    /// <summary>
    /// Set from any thread by SetNetworkAvailable and read by Arm on the loop.
    /// </summary>
    private volatile bool _networkAvailable = true;
    private ITimer? _timer;
    private CancellationToken _running;

    public ResolverHost(
        IConfigStore store,
        ConfigRefresher refresher,
        CandidateSelector selector,
        EndpointProber prober,
        EndpointCircuitBreaker circuits,
        ConfigTimeEvaluator timeEvaluator,
        TimeProvider timeProvider,
        ResolverHostOptions options)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _refresher = refresher ?? throw new ArgumentNullException(nameof(refresher));
        _selector = selector ?? throw new ArgumentNullException(nameof(selector));
        _prober = prober ?? throw new ArgumentNullException(nameof(prober));
        _circuits = circuits ?? throw new ArgumentNullException(nameof(circuits));
        _timeEvaluator = timeEvaluator ?? throw new ArgumentNullException(nameof(timeEvaluator));
        _time = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        // Seeded from the persisted value, so a restart within a day of the last root check does
        // not check again.
        _lastRootCheck = options.LastRootCheck;
    }

    public event EventHandler<DateTimeOffset>? RootCheckRecorded;
    public event EventHandler? TrustReset;
    public event EventHandler<ResolverTransition>? TransitionApplied;

    public ResolverSession Session { get; } = new();
    public EndpointConfig? ActiveConfig => Volatile.Read(ref _trust)?.Config?.Config;

    public UpdateTrust? UpdateTrust => Volatile.Read(ref _trust) is { } trust
        ? new UpdateTrust(trust.Chain, _options.Context, trust.Config?.Config)
        : null;

    /// <summary>Runs the loop until <paramref name="cancellationToken"/> ends it; the first run launches the resolver, a later one resumes it.</summary>
    public async Task RunAsync(CancellationToken cancellationToken = default)
    {
        // Linked to _lifetime so that Dispose also ends a running loop.
        using var run = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
        _running = run.Token;
        // Queued before the loop starts reading, so this is the first event it applies.
        Post(_launched ? ResolverEvent.Resumed() : ResolverEvent.Launched());
        _launched = true;
        try
        {
            while (true)
            {
                // Throws OperationCanceledException when the run ends, which is the loop's only
                // normal exit. Work that faults, including errors that effects rethrow here, ends
                // RunAsync with that error.
                Func<CancellationToken, Task> work = await _work.Reader.ReadAsync(run.Token).ConfigureAwait(false);
                await work(run.Token).ConfigureAwait(false);
            }
        }
        finally
        {
            // Cancels in-flight effects before waiting for them. SuppressThrowing keeps their
            // cancellation or failures from replacing the loop's own exception.
            run.Cancel();
            Disarm();
            Task[] effects;
            lock (_effects) effects = [.. _effects];
            await Task.WhenAll(effects).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        }
    }

    public void Post(ResolverEvent resolverEvent)
    {
        ArgumentNullException.ThrowIfNull(resolverEvent);
        Enqueue(_ => Apply(resolverEvent));
    }

    public void SetNetworkAvailable(bool available)
    {
        _networkAvailable = available;
        // Runs at once on the caller's thread, before the NetworkChanged event reaches the
        // session.
        _circuits.ResetForNetworkChange();
        Enqueue(_ => Apply(ResolverEvent.NetworkChanged()));
    }

    /// <summary>A page of the held destination failed: a suspect page is checked again, a quarantined one replaced.</summary>
    public void ReportPageFailure(EndpointDescriptor endpoint, FailureDecision decision)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        Enqueue(_ =>
        {
            SelectedEndpoint? held = Session.Current.Destination;
            // Failures reported for an endpoint no longer held, or while no config gives a policy,
            // are dropped.
            if (held is null || held.Endpoint.Id != endpoint.Id || ActiveConfig is not { } config) return Task.CompletedTask;
            switch (decision)
            {
                case FailureDecision.Suspect or FailureDecision.CheckReadiness:
                    return Apply(ResolverEvent.EndpointSuspect(held.Endpoint));
                case FailureDecision.Quarantine:
                    // Counts as a TLS failure against the endpoint's circuit before failover is
                    // asked for.
                    _circuits.Record(held.Endpoint, EndpointProbeResult.Failure(ProbeOutcome.TlsFailure), config.ResolverPolicy);
                    return Apply(ResolverEvent.FailoverRequired(held.Endpoint));
                default:
                    return Task.CompletedTask;
            }
        });
    }

    /// <summary>Imports a recovery file inside the loop; an imported config is adopted at once.</summary>
    public Task<RecoveryImportResult> ImportRecoveryAsync(ReadOnlyMemory<byte> file, CancellationToken cancellationToken) =>
        Call(async token =>
        {
            RecoveryImportResult result = await new RecoveryImporter(_store, _timeEvaluator)
                .ImportAsync(file, _options.Context, token, _trust?.Chain).ConfigureAwait(false);
            // The imported state becomes _trust only if the session accepts ConfigAccepted; Start
            // and LoadTrustAndCache refuse it.
            if (result.State is { } imported && result.Status is RecoveryImportStatus.Imported or RecoveryImportStatus.AlreadyCurrent)
                await Apply(ResolverEvent.ConfigAccepted(), () => _trust = imported).ConfigureAwait(false);
            return result;
        }, cancellationToken);

    /// <summary>Only while the resolver is blocked by a corrupt trust state: deletes it and starts again from the factory data.</summary>
    public Task<bool> ResetCorruptTrustAsync(CancellationToken cancellationToken) =>
        Call(async token =>
        {
            if (Session.Current is not { Status: ResolverStatus.SecurityBlocked, BlockReason: FailureReason.RootChainInvalid or FailureReason.CorruptedState })
                return false;
            await _store.ResetAsync(token).ConfigureAwait(false);
            _trust = null;
            lock (_rootCheckGate) _lastRootCheck = null; // the factory chain is checked for newer roots at once, as at a first start
            TrustReset?.Invoke(this, EventArgs.Empty);
            // From SecurityBlocked this moves to LoadTrustAndCache and loads the now-reset store.
            await Apply(ResolverEvent.Resumed()).ConfigureAwait(false);
            return true;
        }, cancellationToken);

    public void Dispose()
    {
        _lifetime.Cancel();
        Disarm();
        _refresher.DrainAsync().GetAwaiter().GetResult();
        _lifetime.Dispose();
    }

    private Task<T> Call<T>(Func<CancellationToken, Task<T>> operation, CancellationToken cancellationToken)
    {
        // Continuations run asynchronously, so a caller awaiting the result never runs on the loop
        // inside TrySetResult.
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Runs only while a RunAsync loop is reading; until then the returned task stays pending.
        Enqueue(async loop =>
        {
            // Ends the operation when either the caller cancels or the run ends.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(loop, cancellationToken);
            try { completion.TrySetResult(await operation(linked.Token).ConfigureAwait(false)); }
            catch (OperationCanceledException error) { completion.TrySetCanceled(error.CancellationToken); }
            catch (Exception error) { completion.TrySetException(error); }
        });
        return completion.Task;
    }

    private void Enqueue(Func<CancellationToken, Task> work) => _work.Writer.TryWrite(work);

    private Task Apply(ResolverEvent resolverEvent, Action? adopt = null)
    {
        // Rejected transitions (stale, wrong destination, not allowed) skip adopt, timer and
        // effects. An effect outcome from a superseded generation therefore never changes _trust.
        ResolverTransition transition = Session.Apply(resolverEvent);
        if (!transition.IsAccepted) return Task.CompletedTask;
        // Adopted before Arm, the handlers and the new effects, because all three read _trust
        // through ActiveConfig or directly.
        adopt?.Invoke();
        Arm(transition);
        TransitionApplied?.Invoke(this, transition);
        foreach (ResolverEffect effect in transition.Effects)
            Start(effect, transition.Decision);
        return Task.CompletedTask;
    }

    private void Start(ResolverEffect effect, ResolverDecision decision)
    {
        Func<long, CancellationToken, Task<(ResolverEvent, Action?)?>>? run = effect switch
        {
            ResolverEffect.LoadTrustState => LoadTrustAsync,
            ResolverEffect.FetchConfig => FetchConfigAsync,
            ResolverEffect.ValidateConfig => ValidateConfigAsync,
            ResolverEffect.RevalidateTrust => (_, _) => Task.FromResult(RevalidateTrust()),
            ResolverEffect.ProbeCandidates => ProbeCandidatesAsync,
            ResolverEffect.ProbeCurrentEndpoint => (generation, token) => ProbeCurrentAsync(generation, decision.Destination, token),
            ResolverEffect.RefreshConfigInBackground => RefreshInBackgroundAsync,
            _ => null, // WarnFormLoss is the page's to show; ScheduleRetry arms the timer in Arm.
        };
        if (run is null) return;
        // Captured on the loop, so an effect keeps the token of the run that started it even after
        // a later run replaces _running.
        CancellationToken token = _running; // effects end with the run that started them
        Task task = Task.Run(async () =>
        {
            try
            {
                // The generation the effect started under travels in the event, so the session can
                // refuse it if a later transition has advanced.
                if (await run(decision.Generation, token).ConfigureAwait(false) is { } outcome)
                    Enqueue(_ => Apply(outcome.Item1, outcome.Item2));
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                _options.DiagnosticSink?.Invoke(new ResolverDiagnostic(Operation(effect), ResolverDiagnosticKind.IoFailure));
                // An I/O failure while loading trust blocks the session as a corrupted state,
                // which ResetCorruptTrustAsync can clear. Other effects report the cycle as
                // unavailable under their starting generation.
                Enqueue(_ => Apply(effect == ResolverEffect.LoadTrustState
                    ? ResolverEvent.SecurityViolation(FailureReason.CorruptedState)
                    : ResolverEvent.ConfigUnavailable(decision.Generation)));
            }
            catch (Exception error)
            {
                // Rethrown on the loop, which ends RunAsync.
                Enqueue(_ => Task.FromException(error));
            }
        }, CancellationToken.None);
        lock (_effects)
        {
            // Completed tasks are pruned here, so the list holds only effects that may still be
            // running.
            _effects.RemoveAll(effectTask => effectTask.IsCompleted);
            _effects.Add(task);
        }
    }

    private async Task<(ResolverEvent, Action?)?> LoadTrustAsync(long generation, CancellationToken cancellationToken)
    {
        VerificationResult<LoadedTrustState> loaded = await _store.LoadAsync(cancellationToken).ConfigureAwait(false);
        if (!loaded.IsAccepted)
        {
            // A stored config out of its time is no block: the trust it came with stands and a new config is fetched.
            if (loaded.Failure is FailureReason.ConfigExpired or FailureReason.ConfigNotYetValid &&
                await _store.LoadForRecoveryAsync(cancellationToken).ConfigureAwait(false) is { IsAccepted: true } held)
            {
                // Keeps state and chain, drops the config and records why. TrustLoaded with false
                // then makes the session fetch a new config.
                LoadedTrustState stale = new(held.Value.State, held.Value.Chain, null, loaded.Failure);
                return (ResolverEvent.TrustLoaded(generation, false), () => _trust = stale);
            }
            _options.DiagnosticSink?.Invoke(new ResolverDiagnostic(ResolverOperation.LoadTrust, ResolverDiagnosticKind.Rejected, loaded.Failure));
            // Relies on Failure being set whenever the load is not accepted.
            return (ResolverEvent.SecurityViolation(loaded.Failure.Value), () => _trust = null);
        }
        LoadedTrustState trust = loaded.Value;
        if (trust.RootConflictObserved)
            return (ResolverEvent.SecurityViolation(FailureReason.RootConflict), () => _trust = trust);
        FailureReason? timeFailure = trust.Config is { } config ? _timeEvaluator.GetNetworkFailure(trust.State, trust.Chain, config) : null;
        if (timeFailure is FailureReason.SystemClockSuspect or FailureReason.RootConflict)
            return (ResolverEvent.SecurityViolation(timeFailure.Value), () => _trust = trust);
        bool usable = trust.Config is not null && timeFailure is null;
        // A config failing its time check is dropped but its reason is kept, and the session
        // fetches instead of probing.
        return (ResolverEvent.TrustLoaded(generation, usable), () => _trust = usable ? trust : trust with { Config = null, ConfigFailure = timeFailure });
    }

    private async Task<(ResolverEvent, Action?)?> FetchConfigAsync(long generation, CancellationToken cancellationToken)
    {
        LoadedTrustState? current = _trust;
        if (current is null) return (ResolverEvent.ConfigUnavailable(generation), null);
        // The first fetch uses the fixed initial budget; background refreshes use the policy's
        // budget once a config exists.
        ConfigFetchResult fetched = await _refresher.FetchAsync(Request(current, _options.InitialFetchBudget), cancellationToken)
            .ConfigureAwait(false);
        // A new config, an updated chain or a root conflict each count as a fetch. _fetched is set
        // only if the session accepts ConfigFetched.
        if (fetched.Best is not null || fetched.UpdatedChain is not null || fetched.HasRootConflict)
            return (ResolverEvent.ConfigFetched(generation), () => _fetched = fetched);
        _options.DiagnosticSink?.Invoke(new ResolverDiagnostic(ResolverOperation.FetchConfig, ResolverDiagnosticKind.TransportFailure, fetched.Failure));
        return fetched.Failure is FailureReason.UnsupportedAppVersion or FailureReason.ConfigForked
            ? (ResolverEvent.SecurityViolation(fetched.Failure.Value), null)
            : (ResolverEvent.ConfigUnavailable(generation), null);
    }

    private async Task<(ResolverEvent, Action?)?> ValidateConfigAsync(long generation, CancellationToken cancellationToken)
    {
        if (_trust is not { } current || _fetched is not { } fetched) return (ResolverEvent.ConfigUnavailable(generation), null);
        ConfigRefreshResult result = await _refresher.CommitRootsAsync(current, fetched, _options.Context, cancellationToken)
            .ConfigureAwait(false);
        // A root rejection still replaces _trust with the state the refresher returned.
        if (result.Status == ConfigRefreshStatus.Rejected)
            return (ResolverEvent.SecurityViolation(result.Failure ?? FailureReason.UntrustedConfigRoot), () => _trust = result.State);
        // Admission runs only when the roots step produced state and a config was fetched.
        if (result.Status != ConfigRefreshStatus.Unavailable && fetched.Best is not null)
            result = await _refresher.AdmitAsync(result.State, fetched.Best, cancellationToken).ConfigureAwait(false);
        return Adopt(current, result, generation);
    }

    private (ResolverEvent, Action?) Adopt(LoadedTrustState current, ConfigRefreshResult result, long generation)
    {
        // A StaleVersion rejection, or one without a reason, is not a security block; it falls
        // through to the unavailable and reconcile checks.
        if (result.Status == ConfigRefreshStatus.Rejected && result.Failure is not (FailureReason.StaleVersion or null))
            return (ResolverEvent.SecurityViolation(result.Failure.Value), null);
        if (result.Status == ConfigRefreshStatus.Unavailable || result.State.Config is null)
            return (ResolverEvent.ConfigUnavailable(generation), null);
        // Reconciled against the trust held when the effect started, not whatever _trust holds at
        // adoption.
        TrustStateUpdate update = TrustStateUpdates.Reconcile(current, result.State);
        return update.IsApplied
            ? (ResolverEvent.ConfigAccepted(), () => _trust = update.State)
            : (ResolverEvent.SecurityViolation(update.Failure ?? FailureReason.TrustStateConflict), null);
    }

    /// <summary>
    /// Posts nothing when the config still passes; the ProbeCandidates effect started alongside
    /// then decides the next status.
    /// </summary>
    private (ResolverEvent, Action?)? RevalidateTrust() =>
        _trust is { Config: { } config } trust && _timeEvaluator.GetNetworkFailure(trust.State, trust.Chain, config) is { } failure
            ? (ResolverEvent.SecurityViolation(failure), null)
            : null;

    private async Task<(ResolverEvent, Action?)?> ProbeCandidatesAsync(long generation, CancellationToken cancellationToken)
    {
        if (_trust is not { Config: { } config } trust) return (ResolverEvent.NoCandidate(generation), null);
        SelectedEndpoint? current = Session.Current.Destination;
        // Takes the data realm of the config's first endpoint, so an empty endpoint list throws
        // here.
        var context = new SelectionContext(
            config.Config.Endpoints[0].DataRealmId,
            _options.RequiredMode,
            ServiceMode.Full,
            _options.HasManagedRoute,
            trust.State.LastWorkingEndpoint?.EndpointId,
            current?.Endpoint.Id,
            _currentSince,
            AllowFailback: true);
        SelectedEndpoint? selected = await _selector.SelectAsync(config, context, cancellationToken).ConfigureAwait(false);
        if (selected is null) return (ResolverEvent.NoCandidate(generation), null);
        // Committed to the store before the session sees CandidateSelected, so the commit stands
        // even if the event is later refused as stale.
        TrustState? remembered = await RememberAsync(trust, selected.Endpoint.Id, cancellationToken).ConfigureAwait(false);
        long since = _time.GetTimestamp();
        return (ResolverEvent.CandidateSelected(generation, selected), () =>
        {
            if (current?.Endpoint.Id != selected.Endpoint.Id) _currentSince = since;
            // Merged into the trust held at adoption, so a config adopted in the meantime is kept.
            if (remembered is not null && _trust is { } held) _trust = held with { State = remembered };
        });
    }

    /// <summary>Commits the endpoint as the last working one, so that the next start tries it first.</summary>
    private async Task<TrustState?> RememberAsync(LoadedTrustState trust, string endpointId, CancellationToken cancellationToken)
    {
        // Nothing is written without an accepted config, or when the endpoint is already the
        // remembered one.
        if (trust.State.AcceptedConfig is null || trust.State.LastWorkingEndpoint?.EndpointId == endpointId) return null;
        DateTimeOffset now = _time.GetUtcNow();
        TrustState next = trust.State with
        {
            LastWorkingEndpoint = new LastWorkingEndpoint { EndpointId = endpointId, At = ConfigAdmission.ToWholeUtcSecond(now) },
        };
        if (await _store.CommitAsync(next, cancellationToken).ConfigureAwait(false)) return next;
        _options.DiagnosticSink?.Invoke(new ResolverDiagnostic(ResolverOperation.RememberEndpoint, ResolverDiagnosticKind.NotCommitted,
            EndpointId: endpointId));
        return null;
    }

    private async Task<(ResolverEvent, Action?)?> ProbeCurrentAsync(long generation, SelectedEndpoint? held, CancellationToken cancellationToken)
    {
        // No outcome without a held destination or a config to take the probe policy from.
        if (held is null || ActiveConfig is not { } config) return null;
        ResolverPolicy policy = config.ResolverPolicy;
        EndpointProbeResult result = await _prober
            .ProbeAsync(held.Endpoint, TimeSpan.FromSeconds(policy.ProbeTimeoutSeconds), cancellationToken).ConfigureAwait(false);
        CircuitTransition circuit = _circuits.Record(held.Endpoint, result, policy);
        if (result.IsHealthy)
            return (ResolverEvent.CurrentEndpointReady(generation, held with { AuthReady = result.Healthy.AuthReady, DataAsOf = result.Healthy.DataAsOf }), null);
        // A failure that the circuit counts as neither suspect nor failover posts nothing, and the
        // status stays as it is.
        return circuit.FailoverRequired ? (ResolverEvent.FailoverRequired(held.Endpoint), null)
            : circuit.Decision == FailureDecision.Suspect ? (ResolverEvent.EndpointSuspect(held.Endpoint), null)
            : null;
    }

    private async Task<(ResolverEvent, Action?)?> RefreshInBackgroundAsync(long generation, CancellationToken cancellationToken)
    {
        if (_trust is not { } current) return null;
        TimeSpan budget = current.Config is { } config
            ? TimeSpan.FromSeconds(config.Config.ResolverPolicy.ConfigFetchBudgetSeconds)
            : _options.InitialFetchBudget;
        ConfigRefreshResult result = await _refresher.RefreshAsync(Request(current, budget), cancellationToken, cancellationToken)
            .ConfigureAwait(false);
        // Other statuses are dropped silently, so a background refresh never takes a ready session
        // out of service.
        if (result.Status is not (ConfigRefreshStatus.Accepted or ConfigRefreshStatus.TrustUpdated or ConfigRefreshStatus.Rejected))
            return null;
        (ResolverEvent outcome, Action? adopt) = Adopt(current, result, generation);
        // An unavailable outcome is dropped for the same reason: it would only be refused outside
        // RefreshConfig and ValidateAndAccept.
        return outcome.Kind == ResolverEventKind.ConfigUnavailable ? null : (outcome, adopt);
    }

    /// <summary>A refresh of the stored and factory sources; roots are checked when none was checked for a day.</summary>
    /// <remarks>Effects build their requests off the loop: the check time is taken under a lock, and its record raised on the loop.</remarks>
    private ConfigRefreshRequest Request(LoadedTrustState current, TimeSpan budget)
    {
        bool checkRoots;
        lock (_rootCheckGate)
        {
            DateTimeOffset now = _time.GetUtcNow();
            // A first start (no record) or a clock that has gone backwards also triggers a check.
            checkRoots = _lastRootCheck is not { } last || now - last >= RootCheckInterval || now < last;
            if (checkRoots)
            {
                _lastRootCheck = now;
                // Raised later on the loop rather than under the lock, so handlers never run while
                // the gate is held.
                Enqueue(_ =>
                {
                    RootCheckRecorded?.Invoke(this, now);
                    return Task.CompletedTask;
                });
            }
        }
        // Stored sources come before factory sources, and duplicates are removed.
        return new ConfigRefreshRequest(current, [.. current.DiscoverySources.Concat(_options.FactorySources).Distinct()],
            _options.Context, budget, checkRoots);
    }

    /// <summary>Replaces the one timer: a retry after a failure, a periodic refresh while ready, none while working.</summary>
    private void Arm(ResolverTransition transition)
    {
        ResolverDecision decision = transition.Decision;
        bool ready = decision.Status is ResolverStatus.ReadyFull or ResolverStatus.ReadyReadOnly or ResolverStatus.AuthUnavailable;
        // A blocked session always gets a retry timer, even though Blocked itself requests no
        // ScheduleRetry effect.
        bool retry = transition.Effects.Contains(ResolverEffect.ScheduleRetry) || decision.Status == ResolverStatus.SecurityBlocked;
        if (!ready && !retry && decision.Status == ResolverStatus.OfflineRecovery) return; // the pending retry stands
        Disarm();
        if (ready) _failures = 0;
        // && binds tighter than ||, so no timer is armed while the network is known to be down. A
        // later NetworkChanged event re-arms it.
        if (!ready && !retry || !_networkAvailable || _options.SystemHasNetwork?.Invoke() == false) return;
        // Ready sessions refresh after the policy interval (3600 seconds without a policy).
        // Retries probe again if a usable config exists, otherwise they refetch, after a backoff
        // that grows with _failures.
        ResolverPolicy? policy = ActiveConfig?.ResolverPolicy;
        (ResolverEvent due, TimeSpan delay) = ready
            ? (ResolverEvent.RefreshDue(), TimeSpan.FromSeconds(policy?.RefreshIntervalSeconds ?? 3600))
            : (decision.HasUsableConfig ? ResolverEvent.ProbeDue() : ResolverEvent.RefreshDue(),
                ConfigRefreshSchedule.NextRetry(++_failures, policy!, Random.Shared));
        // One-shot timer: each firing is applied on the loop, and the resulting transition arms
        // the next one.
        _timer = _time.CreateTimer(_ => Enqueue(_ => Apply(due)), null, delay, Timeout.InfiniteTimeSpan);
    }

    private void Disarm()
    {
        _timer?.Dispose();
        _timer = null;
    }

    private static ResolverOperation Operation(ResolverEffect effect) => effect switch
    {
        ResolverEffect.LoadTrustState => ResolverOperation.LoadTrust,
        ResolverEffect.FetchConfig => ResolverOperation.FetchConfig,
        ResolverEffect.ValidateConfig => ResolverOperation.CommitConfig,
        ResolverEffect.RefreshConfigInBackground => ResolverOperation.RefreshConfig,
        ResolverEffect.ProbeCurrentEndpoint => ResolverOperation.ProbeEndpoint,
        _ => ResolverOperation.SelectEndpoint,
    };
}
