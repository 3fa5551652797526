/*
 * Refreshes signed configuration from a list of sources and folds the result into persisted trust
 * state. RefreshAsync shares one RunAsync at a time among callers. RunAsync fetches from the
 * sources two at a time under a single time budget, and Choose reduces what finished to one
 * candidate plus any newer root chain. CommitRootsAsync then persists a root conflict or newer
 * roots, and only then does AdmitAsync evaluate and commit the config. Each stage returns a
 * ConfigRefreshResult carrying the state to keep using, so a failed store write leaves the caller
 * on its current state. I/O or access failures during writes are reported to the optional
 * diagnostic sink instead of thrown.
 */
using ValvoNix.Connect.Contracts.Config;
using ValvoNix.Connect.Contracts.Errors;
using ValvoNix.Connect.Core.State;
using ValvoNix.Connect.Core.Trust;
using ValvoNix.Connect.Core.Validation;

namespace ValvoNix.Connect.Core.Resolution;

/// <summary>Performs the parallel refresh with one shared all-source deadline.</summary>
public sealed partial class ConfigRefresher
{
    /// <summary>
    /// Width of the fetch window: FetchAsync keeps at most this many source fetches running and
    /// starts the next as each finishes. With five sources, sources 0 and 1 start first, and source
    /// 2 starts only once one of them completes.
    /// </summary>
    private const int MaxConcurrentSources = 2;
    private readonly Func<Uri, IConfigTransport> _transportFactory;
    private readonly IConfigStore _store;
    private readonly ConfigTimeEvaluator _timeEvaluator;
    private readonly TimeProvider _timeProvider;
    private readonly Lock _gate = new();
    /// <summary>
    /// The shared refresh task, read and replaced only under _gate. RefreshAsync replaces it once
    /// it has completed, while DrainAsync only awaits whatever is stored here.
    /// </summary>
    private Task<ConfigRefreshResult>? _inFlight;
    /// <summary>
    /// Optional; every call site uses a null-conditional invoke, so a null sink drops diagnostics.
    /// </summary>
    private readonly Action<ResolverDiagnostic>? _diagnosticSink;

    public ConfigRefresher(
        Func<Uri, IConfigTransport> transportFactory,
        IConfigStore store,
        ConfigTimeEvaluator timeEvaluator,
        TimeProvider timeProvider,
        Action<ResolverDiagnostic>? diagnosticSink = null)
    {
        _diagnosticSink = diagnosticSink;
        // The diagnostic sink is the only optional dependency; the other four throw on null.
        _transportFactory = transportFactory ?? throw new ArgumentNullException(nameof(transportFactory));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _timeEvaluator = timeEvaluator ?? throw new ArgumentNullException(nameof(timeEvaluator));
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
    }

    /// <summary>
    /// Queries the request's sources under one deadline and reduces the finished outcomes through
    /// Choose; nothing is committed here. Caller cancellation is rethrown, while budget expiry only
    /// stops collecting and keeps the outcomes already gathered.
    /// </summary>
    public async ValueTask<ConfigFetchResult> FetchAsync(
        ConfigRefreshRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Current);
        ArgumentNullException.ThrowIfNull(request.Sources);
        ArgumentNullException.ThrowIfNull(request.Context);
        // The budget must be positive; it becomes the single deadline shared by all sources, not a
        // per-source timeout.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(request.Budget, TimeSpan.Zero);
        cancellationToken.ThrowIfCancellationRequested();

        // A root conflict already observed short-circuits the fetch so no source is queried;
        // HasRootConflict lets CommitRootsAsync keep rejecting.
        if (request.Current.RootConflictObserved)
        {
            return new ConfigFetchResult(null, FailureReason.UntrustedConfigRoot)
                { HasRootConflict = true };
        }

        using CancellationTokenSource budget = new(
            request.Budget,
            _timeProvider);
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            budget.Token);

        // The deadline token is driven by the injected TimeProvider, and linked fires on either
        // the deadline or caller cancellation; each fetch gets linked.Token. Outcomes are
        // collected in completion order, not source order.
        List<Task<SourceOutcome>> pending = new(MaxConcurrentSources);
        List<SourceOutcome> outcomes = new(request.Sources.Count);
        var next = 0;
        while (next < request.Sources.Count || pending.Count > 0)
        {
            // Top up the window; once linked is cancelled no further source starts.
            while (!linked.IsCancellationRequested
                && next < request.Sources.Count
                && pending.Count < MaxConcurrentSources)
            {
                pending.Add(FetchFromAsync(
                    request,
                    request.Sources[next++],
                    linked.Token));
            }

            // Reached when cancellation stopped new starts with nothing in flight, for example
            // when the budget fires after one fetch completes but before the next starts.
            if (pending.Count == 0)
            {
                break;
            }

            Task<SourceOutcome> completed;
            try
            {
                // WhenAny does not throw; it yields the first finished task. WaitAsync lets the
                // deadline interrupt the wait even if a running fetch ignores its token.
                completed = await Task.WhenAny(pending).WaitAsync(
                    linked.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    // The shared budget expired. Retain only sources that have
                    // already completed within that deadline.
                    break;
                }
                // Caller cancellation: wait for the started fetches to finish before throwing. The
                // cast to non-generic Task is required because SuppressThrowing is only accepted
                // there, and it keeps their exceptions from replacing the cancellation.
                await ((Task)Task.WhenAll(pending)).ConfigureAwait(
                    ConfigureAwaitOptions.SuppressThrowing);
                cancellationToken.ThrowIfCancellationRequested();
                break;
            }

            // Removing the finished task frees a slot for the next start; awaiting it only unwraps
            // a result that already exists.
            pending.Remove(completed);
            outcomes.Add(await completed.ConfigureAwait(false));
        }

        // Catches caller cancellation that raced with the last loop exit, so a cancelled caller
        // gets an exception rather than a Choose result.
        cancellationToken.ThrowIfCancellationRequested();
        return Choose(outcomes, request);
    }

    /// <summary>Admits a candidate after source fetch; this never touches the network.</summary>
    public async ValueTask<ConfigRefreshResult> AdmitAsync(
        LoadedTrustState current,
        ConfigCandidate candidate,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(candidate);
        cancellationToken.ThrowIfCancellationRequested();

        // A recorded root conflict rejects any candidate outright.
        if (current.RootConflictObserved)
        {
            return new ConfigRefreshResult(
                ConfigRefreshStatus.Rejected,
                current,
                FailureReason.UntrustedConfigRoot);
        }
        // PendingRoots is set when adopted roots failed to persist in CommitRootsAsync, so
        // admission reports Unavailable rather than Rejected until a later refresh writes those
        // roots.
        if (current.PendingRoots is not null)
        {
            return new ConfigRefreshResult(
                ConfigRefreshStatus.Unavailable,
                current,
                FailureReason.UntrustedConfigRoot);
        }

        VerificationResult<ConfigAdmissionOutcome> admission = ConfigAdmission.Evaluate(
            current.State,
            candidate.Chain,
            candidate.Verified,
            candidate.Artifact);
        // FreshnessRollback is reported as Unchanged; any other admission failure is Rejected.
        // Both keep current as the state.
        if (!admission.IsAccepted)
        {
            return new ConfigRefreshResult(
                admission.Failure == FailureReason.FreshnessRollback
                    ? ConfigRefreshStatus.Unchanged
                    : ConfigRefreshStatus.Rejected,
                current,
                admission.Failure);
        }
        // Accepted, but the admitted state needs no write, so nothing is persisted.
        if (!admission.Value.RequiresCommit)
        {
            return new ConfigRefreshResult(
                ConfigRefreshStatus.Unchanged,
                current,
                null);
        }

        bool committed;
        try
        {
            // Only IOException and UnauthorizedAccessException become a diagnostic and a false
            // commit; other exceptions, cancellation included, propagate.
            committed = await _store.CommitAsync(
                admission.Value.State,
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            _diagnosticSink?.Invoke(new ResolverDiagnostic(
                    ResolverOperation.CommitConfig,
                    ResolverDiagnosticKind.IoFailure)
            );

            committed = false;
        }
        // The new LoadedTrustState is built only after the store reports success; a false result
        // leaves the caller on current with status Unavailable and no failure reason.
        return committed
            ? new ConfigRefreshResult(
                ConfigRefreshStatus.Accepted,
                LoadedTrustState.Create(
                    admission.Value.State,
                    candidate.Chain,
                    candidate.Verified),
                null)
            : new ConfigRefreshResult(
                ConfigRefreshStatus.Unavailable,
                current,
                null);
    }

    /// <summary>Runs at most one refresh for this resolver and awaits its result.</summary>
    public Task<ConfigRefreshResult> RefreshAsync(
        ConfigRefreshRequest request,
        CancellationToken cancellationToken,
        CancellationToken ownerCancellationToken = default)
    {
        // A call that finds a refresh running joins it and its own request is not used, so joiners
        // receive the first caller's result. The owner token cancels the shared work;
        // cancellationToken only ends this caller's wait through WaitAsync, leaving the refresh
        // running for the others.
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        ownerCancellationToken.ThrowIfCancellationRequested();
        Task<ConfigRefreshResult> task;
        lock (_gate)
        {
            // A completed task is replaced whether it succeeded, faulted or was cancelled, so a
            // failed refresh is not reused.
            if (_inFlight is null || _inFlight.IsCompleted)
            {
                _inFlight = RunAsync(request, ownerCancellationToken);
            }
            task = _inFlight;
        }
        return task.WaitAsync(cancellationToken);
    }

    /// <summary>Waits for the in-flight shared refresh to drain without starting a new one.</summary>
    public async Task DrainAsync()
    {
        // The task is read under the lock and awaited outside it; a refresh started after this
        // snapshot is not waited for. Cancellation is swallowed, while any other exception from
        // the refresh propagates.
        Task<ConfigRefreshResult>? task;
        lock (_gate)
        {
            task = _inFlight;
        }
        if (task is not null)
        {
            try
            {
                await task.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    /// <summary>Persists an observed root conflict, or adopts and persists newer roots.</summary>
    public async ValueTask<ConfigRefreshResult> CommitRootsAsync(
        LoadedTrustState current,
        ConfigFetchResult fetched,
        ConfigVerificationContext context,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(fetched);
        ArgumentNullException.ThrowIfNull(context);
        cancellationToken.ThrowIfCancellationRequested();

        // The conflict branch takes precedence over any root advance. It sets the conflict flag,
        // clears LastWorkingEndpoint and returns Rejected whether or not the write succeeds.
        if (fetched.HasRootConflict || current.RootConflictObserved)
        {
            TrustState state = current.State with
            {
                RootConflictObserved = true,
                LastWorkingEndpoint = null,
            };
            var committedConflict = true;
            // The write is skipped when current.State already records the conflict, so a persisted
            // conflict is not written again.
            if (!current.State.RootConflictObserved)
            {
                committedConflict = await TryCommitRootsAsync(
                        state,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            if (!committedConflict)
            {
                _diagnosticSink?.Invoke(new ResolverDiagnostic(
                        ResolverOperation.CommitRoots,
                        ResolverDiagnosticKind.NotCommitted,
                        FailureReason.UntrustedConfigRoot)
                );
            }
            // On a failed write the in-memory State stays as it was and PendingRootConflict is
            // set; Config is dropped in both cases.
            return new ConfigRefreshResult(
                ConfigRefreshStatus.Rejected,
                current with
                {
                    State = committedConflict ? state : current.State,
                    Config = null,
                    ConfigFailure = FailureReason.UntrustedConfigRoot,
                    PendingRootConflict = !committedConflict,
                },
                FailureReason.UntrustedConfigRoot);
        }

        // The fetched chain is used, falling back to roots adopted earlier but not persisted, so a
        // failed root write is retried on the next refresh even when no source reports new roots.
        RootChain? chain = fetched.UpdatedChain ?? current.PendingRoots;
        RootChain? pending = current.PendingRoots;
        // A fetched chain that does not extend the pending one disagrees with it, so nothing is
        // adopted.
        if (pending is not null &&
            chain is not null &&
            !chain.Extends(pending))
        {
            return new ConfigRefreshResult(
                ConfigRefreshStatus.Unavailable,
                current,
                FailureReason.UntrustedConfigRoot);
        }
        // Only a strictly higher newest root version advances trust. With the current chain at
        // version 4, a chain at 4 gives Unchanged, while one at 5 is adopted.
        if (chain is null || chain.NewestRoot.RootVersion <= current.Chain.NewestRoot.RootVersion)
        {
            return new ConfigRefreshResult(
                ConfigRefreshStatus.Unchanged,
                current,
                null);
        }
        // AdoptRoots computes the new state in memory only; the cancellation check that follows
        // keeps a cancelled caller from reaching the store write.
        LoadedTrustState committed = ConfigAdmission.AdoptRoots(
            current,
            chain,
            context);
        cancellationToken.ThrowIfCancellationRequested();
        bool saved = await TryCommitRootsAsync(
            committed.State,
            cancellationToken).ConfigureAwait(false);
        // Failed write: keep the current State but remember chain as PendingRoots and take the new
        // discovery sources, so AdmitAsync reports Unavailable until the roots persist.
        if (!saved)
        {
            return new ConfigRefreshResult(
                ConfigRefreshStatus.Unavailable,
                current with
                {
                    Config = null,
                    ConfigFailure = FailureReason.UntrustedConfigRoot,
                    PendingRoots = chain,
                    DiscoverySources = committed.DiscoverySources,
                },
                FailureReason.UntrustedConfigRoot);
        }
        return new ConfigRefreshResult(
            ConfigRefreshStatus.TrustUpdated,
            committed,
            committed.ConfigFailure);
    }

    /// <summary>
    /// Store write shared by both root paths; returns the store's own result, or false after
    /// reporting a CommitRoots I/O diagnostic.
    /// </summary>
    private async ValueTask<bool> TryCommitRootsAsync(
        TrustState state,
        CancellationToken cancellationToken)
    {
        try
        {
            return await _store.CommitAsync(
                state,
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _diagnosticSink?.Invoke(new ResolverDiagnostic(
                    ResolverOperation.CommitRoots,
                    ResolverDiagnosticKind.IoFailure)
            );
            return false;
        }
    }

    /// <summary>
    /// Body of the shared refresh, cancelled only by the owner token. Roots are committed before
    /// admission, so AdmitAsync evaluates against the chain held in rootCommit.State.
    /// </summary>
    private async Task<ConfigRefreshResult> RunAsync(
        ConfigRefreshRequest request,
        CancellationToken ownerCancellationToken)
    {
        ConfigFetchResult fetched = await FetchAsync(
                request,
                ownerCancellationToken)
            .ConfigureAwait(false);

        ConfigRefreshResult rootCommit = await CommitRootsAsync(
                request.Current,
                fetched,
                request.Context,
                ownerCancellationToken)
            .ConfigureAwait(false);
        // A root conflict or unpersisted roots end the refresh before any config is admitted.
        if (rootCommit.Status is
            ConfigRefreshStatus.Unavailable or
            ConfigRefreshStatus.Rejected)
        {
            return rootCommit;
        }

        // No usable candidate. ConfigForked, StateChanged and UnsupportedAppVersion map to
        // Rejected; anything else maps to Unavailable, including a null failure when no outcome
        // was collected.
        if (fetched.Best is null)
        {
            // A root advance is still reported as TrustUpdated, preferring the state's own config
            // failure over the fetch failure.
            if (rootCommit.Status == ConfigRefreshStatus.TrustUpdated)
            {
                return rootCommit with
                {
                    Failure = rootCommit.State.ConfigFailure ?? fetched.Failure,
                };
            }
            return new ConfigRefreshResult(
                fetched.Failure is FailureReason.ConfigForked
                    or FailureReason.StateChanged
                    or FailureReason.UnsupportedAppVersion
                    ? ConfigRefreshStatus.Rejected
                    : ConfigRefreshStatus.Unavailable,
                rootCommit.State,
                fetched.Failure);
        }

        ConfigRefreshResult result = await AdmitAsync(
                rootCommit.State,
                fetched.Best,
                ownerCancellationToken)
            .ConfigureAwait(false);

        // Preserve any best-effort root evidence discovered while searching
        // for this artifact, even if the verified config itself is rejected.
        return rootCommit.Status == ConfigRefreshStatus.TrustUpdated &&
            result.Status != ConfigRefreshStatus.Accepted
            ? result with
            {
                Status = ConfigRefreshStatus.TrustUpdated,
                Failure = rootCommit.State.ConfigFailure is { } rootFailure
                    ? rootFailure
                    : result.Failure,
            }
            : result;
    }

    // Choose the single newest real configuration before persisting a trust
    // advance; the caller never commits TrustState while responses are still being
    // evaluated. Returning the bounded source outcomes preserves every new root
    // even when V3012 rejects that artifact as a coordinated rollback or fork.
    private ConfigFetchResult Choose(
        List<SourceOutcome> outcomes,
        ConfigRefreshRequest request)
    {
        // The baseline is the pending roots if present, else the current chain; an outcome chain
        // with a higher newest root version replaces it. With the current chain at 3 and sources
        // reporting 3 and 5, newest is the chain at 5.
        RootChain newest = outcomes
            .Select(outcome => outcome.Chain)
            .Append(request.Current.PendingRoots ?? request.Current.Chain)
            .MaxBy(chain => chain.NewestRoot.RootVersion)!;

        // Every reported chain must be one that newest extends; otherwise the sources disagree on
        // root history, which is returned as a root conflict before any config is looked at.
        if (outcomes.Any(outcome => !newest.Extends(outcome.Chain)))
        {
            return new ConfigFetchResult(null, FailureReason.UntrustedConfigRoot)
            {
                HasRootConflict = true,
            };
        }

        // StateChanged from any source overrides every candidate.
        if (outcomes.Exists(outcome => outcome.Failure == FailureReason.StateChanged))
        {
            return new ConfigFetchResult(null, FailureReason.StateChanged);
        }

        // Compared with the committed chain, not the pending one, so pending roots still count as
        // a transition and reach CommitRootsAsync.
        RootChain? localTrustTransition =
            newest.NewestRoot.RootVersion >
                request.Current.Chain.NewestRoot.RootVersion
                ? newest
                : null;

        List<ConfigCandidate> candidates = [];
        // The default failure is the first source failure in completion order. Any candidate that
        // fails re-verification or the network-time check overwrites it, so the last such
        // candidate wins.
        FailureReason? failure = outcomes
            .Select(outcome => outcome.Failure)
            .FirstOrDefault(reason => reason is not null);
        foreach (SourceOutcome outcome in outcomes)
        {
            ConfigCandidate? candidate = outcome.Candidate;
            if (candidate is null)
            {
                continue;
            }

            // Each candidate is re-verified against newest rather than its source's own chain, so
            // all candidates are ordered under one chain and carry that chain forward.
            VerificationResult<VerifiedConfig> verified = VerifyForOrdering(
                candidate.Artifact.Span,
                newest,
                request.Context);
            FailureReason? networkFailure = verified.IsAccepted
                ? _timeEvaluator.GetNetworkFailure(
                    request.Current.State,
                    newest,
                    verified.Value)
                : verified.Failure;
            if (verified.IsAccepted && networkFailure is null)
            {
                candidates.Add(new ConfigCandidate(
                    verified.Value,
                    newest,
                    candidate.Artifact));
            }
            else
            {
                failure = networkFailure;
            }
        }
        if (candidates.Count == 0)
        {
            return new ConfigFetchResult(null, failure, localTrustTransition);
        }

        // Every source's newest root is valid under the same newest chain.
        // The highest version dominates; two distinct artifacts of that same
        // version are a wire-detectable local fork and must converge to one.
        ConfigCandidate best = candidates
            .MaxBy(candidate => (
                candidate.Verified.Config.ConfigEpoch,
                candidate.Verified.Config.ConfigVersion))!;
        // Tuples compare epoch first, so (2, 1) beats (1, 9). Another candidate with the same
        // epoch and version but a different signing-input hash is a fork, while two sources
        // serving the identical artifact have equal hashes and pass.
        if (candidates.Exists(candidate =>
                candidate.Verified.Config.ConfigEpoch ==
                    best.Verified.Config.ConfigEpoch &&
                candidate.Verified.Config.ConfigVersion ==
                    best.Verified.Config.ConfigVersion &&
                !candidate.Verified.SigningInputSha256.AsSpan()
                    .SequenceEqual(best.Verified.SigningInputSha256.AsSpan())))
        {
            return new ConfigFetchResult(
                null,
                FailureReason.ConfigForked,
                localTrustTransition);
        }

        // V3034 min-version cannot be authorized by an artifact that failed
        // verification. The winning signed artifact decides the requirement.
        if (request.Context.InstalledAppVersion <
            best.Verified.Config.MinSupportedAppVersion)
        {
            return new ConfigFetchResult(
                null,
                FailureReason.UnsupportedAppVersion,
                localTrustTransition);
        }
        // Success carries the winner, no failure, and any root transition for CommitRootsAsync to
        // persist.
        return new ConfigFetchResult(
            best,
            null,
            localTrustTransition);
    }

    /// <summary>
    /// Verifies with every part of the installed version at int.MaxValue, so a
    /// MinSupportedAppVersion above the real version cannot fail this pass; Choose checks the real
    /// version against the winner only.
    /// </summary>
    private static VerificationResult<VerifiedConfig> VerifyForOrdering(
        ReadOnlySpan<byte> artifact,
        RootChain chain,
        ConfigVerificationContext context)
    {
        ConfigVerificationContext noRollbackContext = context with
        {
            InstalledAppVersion = new AppVersion(
                int.MaxValue,
                int.MaxValue,
                int.MaxValue),
        };
        return ConfigVerifier.Verify(artifact, chain, noRollbackContext);
    }

    /// <summary>
    /// One source's result: the candidate it produced if any, its failure, and the root chain it
    /// reported, which Choose checks against the newest chain.
    /// </summary>
    private sealed record SourceOutcome(
        ConfigCandidate? Candidate,
        FailureReason? Failure,
        RootChain? Chain);
}
