using System.Runtime.Versioning;
using ValvoNix.Connect.Contracts.Config;
using ValvoNix.Connect.Contracts.Errors;
using ValvoNix.Connect.Core.Navigation;
using ValvoNix.Connect.Core.Resolution;
using ValvoNix.Connect.Core.Updates;
using ValvoNix.Connect.Core.Telemetry;
using ValvoNix.Connect.Core.State;
using Microsoft.Extensions.Logging;

namespace ValvoNix.Connect.App.Services;

public sealed partial class ResolverRuntime : IDisposable, IAsyncDisposable
{
    private readonly ResolverHost? _host;
    private readonly IDisposable? _store;
    private readonly NativeHttpClients _clients;
    /// <summary>
    /// Stays empty when start-up failed, so UpdateSources still works without a host.
    /// </summary>
    private readonly IReadOnlyList<Uri> _factorySources = [];
    private readonly ILogger<ResolverRuntime> _logger;
    private readonly Queue<(DateTimeOffset At, ResolverDiagnostic Diagnostic)> _diagnostics = [];
    private readonly Lock _diagnosticsLock = new();
    private readonly List<ContentEvent> _content = [];
    private readonly Lock _contentLock = new();
    private readonly Lock _lifecycle = new();
    private readonly OperationLifetime _application;
    private OperationLifetime? _foreground;
    /// <summary>
    /// Replaced by every StopAsync; operations waiting for a start wait on whichever instance they
    /// read.
    /// </summary>
    private TaskCompletionSource _started =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// _tail is the last run or stop; the next Start begins only after it settles.
    /// </summary>
    private Task _run = Task.CompletedTask, _tail = Task.CompletedTask, _activation = Task.CompletedTask;
    private bool _shutdownRequested;
    private Task? _shutdown;
    private readonly Func<bool>? _networkProbe;
    private bool _networkAvailable = true;

    public ResolverRuntime(
        ResolverRuntimeFactory factory,
        ResolverRuntimeStartup settings,
        NativeHttpClients clients,
        ILogger<ResolverRuntime> logger,
        OperationLifetime? application = null,
        Func<bool>? networkProbe = null)
    {
        ArgumentNullException.ThrowIfNull(factory); ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(clients); ArgumentNullException.ThrowIfNull(logger);
        _clients = clients;
        TimeProvider = factory.TimeProvider;
        Reachability = new ReachabilityLedger(TimeProvider);
        _logger = logger;
        // Without a shared lifetime the runtime owns one, which ShutdownAsync stops.
        _application = application ?? new OperationLifetime();
        _networkProbe = networkProbe;
        // A failed start-up leaves no host: Start has no effect, owned operations throw
        // InvalidOperationException, and recovery import returns NotStored with this failure.
        if (!settings.IsReady)
        {
            StartupFailure = settings.Failure;
            return;
        }

        Channel = settings.Settings.Context.Channel;
        var components = factory.Create(settings.Settings, RecordDiagnostic, networkProbe,
            Reachability.RecordProbe);
        _factorySources = settings.Settings.Factory.Sources;
        _host = components.Host; _store = components.Store;
        // Forwards each root check to the platform callback that persists it.
        _host.RootCheckRecorded += (_, at) => settings.Settings.RecordRootCheck?.Invoke(at);
        _host.TrustReset += (_, _) => LogTrustReset(logger);
    }

    public FailureReason? StartupFailure { get; }
    public ConfigChannel? Channel { get; }
    public TimeProvider TimeProvider { get; }
    public ReachabilityLedger Reachability { get; }
    public bool IsShutdownRequested => Volatile.Read(ref _shutdownRequested);
    internal Action? WaitRearmed { get; set; }
    public IReadOnlyList<(DateTimeOffset At, ResolverDiagnostic Diagnostic)> Diagnostics
    {
        // Both getters return snapshots copied under the lock, so callers may enumerate while new
        // entries arrive.
        get { lock (_diagnosticsLock) return _diagnostics.ToArray(); }
    }
    public IReadOnlyList<ContentEvent> ContentDiagnostics
    {
        get { lock (_contentLock) return [.. _content]; }
    }
    public EndpointConfig? ActiveConfig => _host?.ActiveConfig;
    public UpdateTrust? UpdateTrust => _host?.UpdateTrust;
    /// <summary>
    /// Active config sources come first, then the factory sources; duplicates are kept.
    /// </summary>
    public IEnumerable<Uri> UpdateSources => (ActiveConfig?.BootstrapSources.Select(static source => source.Url)
        ?? []).Concat(_factorySources);
    public static bool IsStartupFixture => false;
    public ResolverSession? Session => _host?.Session;
    public event EventHandler<ResolverTransition>? TransitionApplied
    {
        // With no host, subscriptions are dropped and the handler never fires.
        add { if (_host is not null) _host.TransitionApplied += value; }
        remove { if (_host is not null) _host.TransitionApplied -= value; }
    }

    /// <summary>Starts the foreground lifetime exactly once, or rearms one after
    /// <see cref="StopAsync"/>; construction never enters it.</summary>
    public void Start()
    {
        lock (_lifecycle)
        {
            ObjectDisposedException.ThrowIf(_shutdownRequested, this);
            // Without a host, or while a foreground lifetime exists, Start has no effect.
            if (_host is null || _foreground is not null) return;
            // Linked to the application lifetime, so shutdown cancels the foreground too.
            _foreground = new(_application.Token);
            // Waits for the previous run and stop to finish, ignoring their faults, so two runs
            // never overlap.
            _activation = SettleAsync(_tail);
            _run = RunAfterAsync(_activation, _host, _foreground);
            // Releases operations waiting in RunAfterStartAsync.
            _tail = _run; _started.TrySetResult();
        }
    }

    /// <summary>Cancels and drains only the current foreground generation; the app lifetime survives.</summary>
    public Task StopAsync()
    {
        lock (_lifecycle)
        {
            var foreground = _foreground;
            // Stopping when already stopped returns the previous tail without cancelling anything.
            if (foreground is null) return _tail;
            _foreground = null;
            // A fresh signal, so operations arriving from now on wait for the next Start.
            _started = new(TaskCreationOptions.RunContinuationsAsynchronously);
            // The tail completes once the run loop has ended and every foreground lease is
            // disposed.
            _tail = Task.WhenAll(_run, foreground.StopAsync());
            return _tail;
        }
    }

    public Task<RecoveryImportResult> ImportRecoveryAsync(
        ReadOnlyMemory<byte> file,
        CancellationToken cancellationToken)
    {
        return _host is null
            ? Task.FromResult(new RecoveryImportResult(
                RecoveryImportStatus.NotStored, null, StartupFailure))
            : RunOwnedWhenStartedAsync(
                token => _host.ImportRecoveryAsync(file, token),
                cancellationToken);
    }
    public void ReportPageFailure(EndpointDescriptor endpoint, FailureDecision decision)
    {
        // The page names only what it fetched; the host, the sole holder of the
        // template, stamps the descriptor onto the one decision it recorded.
        RefreshNetwork();
        _host?.ReportPageFailure(endpoint, decision);
    }
    /// <summary>Whether the network is reachable now.</summary>
    public bool IsNetworkAvailable => Volatile.Read(ref _networkAvailable);
    public event EventHandler? NetworkAvailabilityChanged;
    public void NetworkChanged(bool available)
    {
        // A change re-arms the host runner timer so its next deadline for the changed
        // condition is re-established correctly (the timer was maintained for the former one).
        var changed = Interlocked.Exchange(ref _networkAvailable, available) != available;
        // The host hears every report, changed or not; the event fires only on a change.
        _host?.SetNetworkAvailable(available);
        if (changed) NetworkAvailabilityChanged?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>A best-effort connectivity query at the decision moments that read
    /// availability. Runtimes without a probe keep their last knowledge.</summary>
    public void RefreshNetwork()
    {
        var probed = _networkProbe?.Invoke();
        // Without a probe, or when the probe agrees, nothing changes.
        if (probed is { } measured && measured != IsNetworkAvailable) NetworkChanged(measured);
    }
    /// <summary>The network monitor saw the condition improve: the backoff timer
    /// yields and the runner re-probes now.</summary>
    public void Retry() => _host?.Post(ResolverEvent.Resumed());
    /// <summary>Relaunch: resets the corrupt trust files once, so the
    /// resolver starts again from the factory layer, whose records every launch already
    /// adopts and pins. Exchanged with the runner so the reset cannot interleave with a
    /// write it would then re-establish from memory.</summary>
    public Task<bool> ResetCorruptTrustAsync(CancellationToken cancellationToken)
        => _host is null ? Task.FromResult(false) : RunOwnedAsync(_host.ResetCorruptTrustAsync, cancellationToken);
    /// <summary>
    /// Dispose does not block: shutdown continues in the background and a fault is only logged.
    /// </summary>
    public void Dispose() => ShutdownAsync().ContinueWith(failed =>
    {
        _ = failed.Exception; // The app is already closed.
        LogShutdownFailed(_logger);
    }, CancellationToken.None,
        TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
        TaskScheduler.Default);
    public Task ShutdownAsync()
    {
        lock (_lifecycle)
        {
            // Shutdown happens once; every caller gets the same task.
            if (_shutdown is not null) return _shutdown;
            // Set before draining, so Start and owned operations refuse from here on.
            _shutdownRequested = true;
            return _shutdown = ShutdownCoreAsync();
        }
    }
    public ValueTask DisposeAsync() => new(ShutdownAsync());
    private async Task ShutdownCoreAsync()
    {
        // Host, store and clients are disposed even when draining faults, and only after the
        // leases drain, so no operation still holds a client.
        try { await Task.WhenAll(StopAsync(), _application.StopAsync()).ConfigureAwait(false); }
        finally { _host?.Dispose(); _store?.Dispose(); _clients.Dispose(); }
    }

    /// <summary>Exchanges exclusively with the foreground lifetime currently bound here;
    /// <see cref="StopAsync"/> cancels and drains it while <see cref="ShutdownAsync"/>
    /// cancels the parent and this current child.</summary>
    internal Task<T> RunOwnedAsync<T>(
        Func<CancellationToken, Task<T>> operation,
        CancellationToken cancellationToken = default) =>
        RunOwnedAsync(operation, awaitStart: false, cancellationToken);

    /// <summary>The same exchange, but an operation arriving before the lifecycle
    /// rearms waits for it: foreground stop and restart may order around the task,
    /// yet neither observes the other's browser state.</summary>
    internal Task<T> RunOwnedWhenStartedAsync<T>(
        Func<CancellationToken, Task<T>> operation,
        CancellationToken cancellationToken = default) =>
        RunOwnedAsync(operation, awaitStart: true, cancellationToken);

    private Task<T> RunOwnedAsync<T>(
        Func<CancellationToken, Task<T>> operation,
        bool awaitStart,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(operation);
        lock (_lifecycle)
        {
            // After shutdown this throws; while stopped, only callers willing to wait for the next
            // Start are accepted.
            ObjectDisposedException.ThrowIf(_shutdownRequested, this);
            if (_host is null) throw new InvalidOperationException("Foreground I/O requires a resolver.");
            if (_foreground is null && !awaitStart)
                throw new OperationCanceledException("The resolver is stopped.");
            // The application lease comes first, so shutdown waits for this operation even while
            // it waits for a start.
            var application = _application.Begin(cancellationToken);
            try
            {
                // The foreground lease is taken under the lock, so StopAsync cannot drain between
                // the check and the lease.
                return _foreground is { } foreground
                    ? RunOperationAsync(operation, application, foreground.Begin(application.Token), _activation)
                    : RunAfterStartAsync(operation, application, _started.Task);
            }
            catch { application.Dispose(); throw; }
        }
    }

    private async Task<T> RunAfterStartAsync<T>(
        Func<CancellationToken, Task<T>> operation,
        OperationLifetime.Lease application,
        Task started)
    {
        OperationLifetime.Lease foreground; Task activation;
        try
        {
            // Rearming replaces the signal, so a Start may fire between the read
            // and its wait (this is a thread-pool continuation we cannot hold the
            // lifecycle lock across). The control hook fires after every rearmed
            // wait so that lifecycle's own test can re-open the race window
            // deterministically; production leaves it unset.
            while (true)
            {
                // The wait ends early with the caller's cancellation or with shutdown, through the
                // application lease token.
                await started.WaitAsync(application.Token).ConfigureAwait(false);
                lock (_lifecycle)
                {
                    if (_foreground is { } current)
                    {
                        foreground = current.Begin(application.Token);
                        activation = _activation;
                        break;
                    }

                    started = _started.Task;
                    WaitRearmed?.Invoke();
                }
            }
        }
        catch { application.Dispose(); throw; }
        return await RunOperationAsync(operation, application, foreground, activation).ConfigureAwait(false);
    }

    private static async Task<T> RunOperationAsync<T>(
        Func<CancellationToken, Task<T>> operation,
        OperationLifetime.Lease application,
        OperationLifetime.Lease foreground,
        Task activation)
    {
        // Both leases are disposed on every exit, which is what lets StopAsync and shutdown drains
        // complete.
        using (application)
        using (foreground)
        {
            // The lifecycle's single-writer contract is only real once the
            // host's loop is running: an operation exchanged after Start must
            // wait for the activation sweep rather than racing it (the sweep
            // transition being dropped as stale is where the contract broke).
            await activation.WaitAsync(foreground.Token).ConfigureAwait(false);
            // The operation gets the foreground token, so StopAsync cancels it.
            var value = await operation(foreground.Token).ConfigureAwait(false);
            // A result that arrives after the foreground was stopped is discarded as cancellation.
            foreground.Token.ThrowIfCancellationRequested();
            return value;
        }
    }

    /// <summary>
    /// Fault and cancellation of the previous task are suppressed, so a failed run never blocks the
    /// next.
    /// </summary>
    private static async Task SettleAsync(Task previous) =>
        await previous.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);

    private async Task RunAfterAsync(
        Task previous, ResolverHost host, OperationLifetime foreground)
    {
        // Cancellation is the normal end of a run; any other fault is logged once and the runtime
        // stays stopped until the next Start.
        try { await previous.ConfigureAwait(false); await host.RunAsync(foreground.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        // The one place an unexpected fault is known.
        catch (Exception) { LogResolverStopped(_logger); }
    }

    [LoggerMessage(EventId = 1, Level = LogLevel.Warning, Message =
        "The user reset a corrupt trust state; the resolver restarts from factory data (ADR-0008 §6).")]
    private static partial void LogTrustReset(ILogger logger);

    // The full cause alone never leaves the device: production log
    // stores are redacted, debug forwarding is the local-development exception.
    [LoggerMessage(EventId = 2, Level = LogLevel.Warning, Message =
        "Resolver operation {Operation}: {Kind}, failure {Failure}, endpoint {EndpointId}, probe {Probe}.")]
    private static partial void LogResolverDiagnostic(
        ILogger logger, ResolverOperation operation, ResolverDiagnosticKind kind,
        FailureReason? failure, string endpointId, ProbeOutcome? probe);

    [LoggerMessage(EventId = 3, Level = LogLevel.Error, Message =
        "The resolver stopped because an unexpected operation failed.")]
    private static partial void LogResolverStopped(ILogger logger);

    [LoggerMessage(EventId = 4, Level = LogLevel.Error, Message =
        "Runtime shutdown failed after draining owned operations.")]
    private static partial void LogShutdownFailed(ILogger logger);

    [LoggerMessage(EventId = 5, Level = LogLevel.Warning, Message =
        "Content load failed in {Frame} on {Host}: {Failure}, status {StatusCode}.")]
    private static partial void LogContentDiagnostic(
        ILogger logger, ContentFrame frame, ContentHost host,
        ContentFailure failure, int? statusCode);

    private void RecordDiagnostic(ResolverDiagnostic diagnostic)
    {
        // Platform-agnostic transition/handler projection: persistence and handler
        // failures no longer resurface as random card errors without their cause.
        lock (_diagnosticsLock)
        {
            _diagnostics.Enqueue((TimeProvider.GetUtcNow(), diagnostic));
            // Keeps the latest 100 entries; the 101st evicts the oldest.
            if (_diagnostics.Count > 100) _diagnostics.Dequeue();
        }
        LogResolverDiagnostic(_logger, diagnostic.Operation, diagnostic.Kind, diagnostic.Failure,
            diagnostic.EndpointId, diagnostic.Probe);
    }

    /// <summary>Records one realized load failure: the bounded
    /// ring the Diagnostics dialog replays, the per-platform log line, and the
    /// one reachability projection — coalesced by fingerprint so a tight wedge
    /// is one entry with a repeat count, not a hundred.</summary>
    public void RecordContentDiagnostic(ContentDiagnostic diagnostic)
    {
        ArgumentNullException.ThrowIfNull(diagnostic);
        // Reachability sees every failure, including those coalesced below.
        Reachability.RecordContent(diagnostic);
        var at = TimeProvider.GetUtcNow();
        lock (_contentLock)
        {
            // Only the last entry is compared: A, A, A gives one entry with Repeats 2 and the
            // latest time, while A, B, A gives three entries.
            if (_content.Count > 0 && _content[^1].Diagnostic == diagnostic)
                _content[^1] = _content[^1] with { At = at, Repeats = _content[^1].Repeats + 1 };
            else
            {
                _content.Add(new ContentEvent(at, diagnostic, 0));
                // Capped at 100 distinct runs; the oldest goes first.
                if (_content.Count > 100) _content.RemoveAt(0);
            }
        }

        LogContentDiagnostic(_logger, diagnostic.Frame, diagnostic.Host, diagnostic.Failure,
            diagnostic.StatusCode);
    }
}
