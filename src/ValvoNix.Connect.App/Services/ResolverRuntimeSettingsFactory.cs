/*
 * Builds a resolver host from runtime settings after checking that the settings match the embedded
 * factory scope. It first obtains a trust store, either from the injected factory or as a
 * file-backed store, and requires that store to be disposable. It then wires the evaluator,
 * circuit breaker, prober, refresher and selector into a ResolverHost, all sharing one
 * TimeProvider. The host is returned with the store, and the caller becomes responsible for
 * disposing the store. ResolverRuntimeStartup carries either ready settings or a failure reason,
 * so startup code can branch on IsReady.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using ValvoNix.Connect.Contracts.Errors;
using ValvoNix.Connect.Core.Auth;
using ValvoNix.Connect.Core.Resolution;
using ValvoNix.Connect.Core.State;
using ValvoNix.Connect.Core.Validation;

namespace ValvoNix.Connect.App.Services;

public sealed record ResolverRuntimeSettings(
    FactoryBootstrap Factory,
    AuthProfileRegistry AuthProfiles,
    ConfigVerificationContext Context,
    string TrustDirectory,
    uint InstallSeed,
    DateTimeOffset? LastRootCheck,
    Action<DateTimeOffset>? RecordRootCheck = null);

public sealed record ResolverRuntimeStartup
{
    private ResolverRuntimeStartup(ResolverRuntimeSettings? settings, FailureReason? failure)
    {
        Settings = settings;
        Failure = failure;
    }

    public ResolverRuntimeSettings? Settings { get; }
    public FailureReason? Failure { get; }

    /// <summary>
    /// These attributes tell nullable analysis that Settings is non-null after IsReady returns
    /// true, and that Failure is non-null after it returns false.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.MemberNotNullWhen(true, nameof(Settings))]
    [System.Diagnostics.CodeAnalysis.MemberNotNullWhen(false, nameof(Failure))]
    public bool IsReady => Settings is not null;

    /// <summary>
    /// Ready rejects null, so IsReady is true exactly for instances made here.
    /// </summary>
    public static ResolverRuntimeStartup Ready(ResolverRuntimeSettings settings) =>
        new(settings ?? throw new ArgumentNullException(nameof(settings)), null);

    public static ResolverRuntimeStartup Blocked(FailureReason reason) => new(null, reason);
}

internal sealed record ResolverRuntimeComponents(ResolverHost Host, IDisposable Store);

public sealed class ResolverRuntimeFactory
{
    private readonly IEndpointProbe _probe;
    private readonly Func<Uri, IConfigTransport> _transports;
    private readonly TimeProvider _time;
    /// <summary>
    /// Optional store factory; when it is null, Create builds a FileTrustStateStore instead.
    /// </summary>
    private readonly Func<ResolverRuntimeSettings, TimeProvider, IConfigStore>? _createStore;
    /// <summary>
    /// Optional host resolver that is passed unchanged to the EndpointProber, even when it is null.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<IReadOnlyList<IPAddress>>>? _resolveHost;

    public ResolverRuntimeFactory(
        IEndpointProbe probe,
        Func<Uri, IConfigTransport> transports,
        TimeProvider timeProvider,
        Func<ResolverRuntimeSettings, TimeProvider, IConfigStore>? createStore = null,
        Func<string, CancellationToken, Task<IReadOnlyList<IPAddress>>>? resolveHost = null)
    {
        _probe = probe ?? throw new ArgumentNullException(nameof(probe));
        _transports = transports ?? throw new ArgumentNullException(nameof(transports));
        _time = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        _createStore = createStore;
        _resolveHost = resolveHost;
    }

    public TimeProvider TimeProvider => _time;

    internal ResolverRuntimeComponents Create(
        ResolverRuntimeSettings settings,
        Action<ResolverDiagnostic> diagnostics,
        Func<bool>? systemHasNetwork = null,
        Action<string, ProbeOutcome>? probeObserved = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(diagnostics);
        // App id, channel and profile must agree between the factory and the context, otherwise
        // Create throws before any store is created.
        if (settings.Factory.AppId != settings.Context.AppId ||
            settings.Factory.Channel != settings.Context.Channel ||
            settings.Factory.Profile != settings.Context.Profile)
        {
            throw new ArgumentException(
                "Runtime settings must match the embedded factory scope.",
                nameof(settings));
        }
        // The trust directory is required even when a custom store factory is used that may not
        // read it.
        ArgumentException.ThrowIfNullOrEmpty(settings.TrustDirectory);

        var store = _createStore is not null
            ? _createStore(settings, _time)
            : new FileTrustStateStore(
                settings.TrustDirectory,
                settings.Factory.Trust,
                settings.Context,
                _time);
        // The store must be IDisposable because it is handed back to the caller as the owned
        // resource; a store that is not disposable causes an InvalidOperationException.
        var ownedStore = store as IDisposable;
        if (ownedStore is null)
        {
            throw new InvalidOperationException(
                "The runtime factory requires an owned, disposable trust store.");
        }

        try
        {
            // The evaluator, breaker and prober are single instances passed both to their
            // consumers and to the host, so every component works on the same state.
            var evaluator = new ConfigTimeEvaluator(_time);
            var breaker = new EndpointCircuitBreaker(_time, random: null);
            var prober = new EndpointProber(
                _probe,
                _time,
                settings.Context.AppId,
                HealthResponseEvaluator.HealthSchemaVersion,
                HealthResponseEvaluator.ApiContractVersion,
                diagnostics: diagnostics,
                probeObserved: probeObserved,
                resolveHost: _resolveHost);
            var refresher = new ConfigRefresher(
                _transports,
                store,
                evaluator,
                _time,
                diagnostics);
            var selector = new CandidateSelector(
                prober,
                breaker,
                _time,
                settings.AuthProfiles.Ids,
                settings.InstallSeed);
            var host = new ResolverHost(
                store,
                refresher,
                selector,
                prober,
                breaker,
                evaluator,
                _time,
                new ResolverHostOptions
                {
                    Context = settings.Context,
                    FactorySources = settings.Factory.Sources,
                    LastRootCheck = settings.LastRootCheck,
                    DiagnosticSink = diagnostics,
                    SystemHasNetwork = systemHasNetwork,
                });
            // The returned Store is the same object the host uses, and the caller must dispose it
            // after the host is done.
            return new(host, ownedStore);
        }
        catch
        {
            // If any component constructor throws, the store is disposed before the original
            // exception is rethrown, so a failed build does not leave it open.
            ownedStore.Dispose();
            throw;
        }
    }
}
