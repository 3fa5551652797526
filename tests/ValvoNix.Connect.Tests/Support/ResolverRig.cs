/*
 * Wires a ResolverRuntime to the stub server and copies every applied transition into a list.
 * Tests then poll that list until a decision matches. The list is written from the runtime's event
 * and read by the test, so every access takes its lock and readers get a copy. Root-check times
 * reach RootChecks through the settings callback.
 */
using Microsoft.Extensions.Logging.Abstractions;
using ValvoNix.Connect.App.Runtime;
using ValvoNix.Connect.App.Services;
using ValvoNix.Connect.Contracts.Config;
using ValvoNix.Connect.Core.Resolution;
using ValvoNix.Connect.Core.Validation;
using ValvoNix.Connect.Stubs;

namespace ValvoNix.Connect.Tests.Support;

/// <summary>
/// A resolver runtime joined as MauiProgram joins it (HttpEndpointProbe, HttpConfigTransport over NativeHttpClients,
/// a FileTrustStateStore, the embedded factory data), reaching the stand-in server, with its trust in a folder.
/// </summary>
internal sealed class ResolverRig : IAsyncDisposable
{
    /// <summary>
    /// Guarded by a lock on itself, because the event handler and the test may touch it at the same
    /// time.
    /// </summary>
    private readonly List<ResolverTransition> _transitions = [];

    public ResolverRig(StubServer server, string trustDirectory, DateTimeOffset? lastRootCheck = null)
    {
        // Every HTTP client uses the handler made by the stub server, so requests reach the stub
        // server and not the network.
        var clients = new NativeHttpClients(server.CreateHandler);
        var factory = new ResolverRuntimeFactory(new HttpEndpointProbe(clients.Probe),
            source => new HttpConfigTransport(clients.Config, source), TimeProvider.System);
        var bootstrap = FactoryBootstrapResource.Load().Value!;
        var settings = new ResolverRuntimeSettings(bootstrap, FactoryBootstrapResource.LoadAuthProfiles(bootstrap).Value!,
            new ConfigVerificationContext(bootstrap.AppId, bootstrap.Channel, bootstrap.Profile, new AppVersion(1, 0, 0)),
            trustDirectory, 7, lastRootCheck, RootChecks.Add);
        Runtime = new ResolverRuntime(factory, ResolverRuntimeStartup.Ready(settings), clients,
            NullLogger<ResolverRuntime>.Instance, new OperationLifetime());
        Runtime.TransitionApplied += (_, transition) => { lock (_transitions) _transitions.Add(transition); };
    }

    public ResolverRuntime Runtime { get; }
    public List<DateTimeOffset> RootChecks { get; } = [];

    public IReadOnlyList<ResolverTransition> Transitions
    {
        // Returns a copy taken under the lock, so callers can enumerate it while new transitions
        // keep arriving.
        get { lock (_transitions) return [.. _transitions]; }
    }

    /// <summary>Waits until a transition after the first <paramref name="after"/> ones reaches what <paramref name="reached"/> asks.</summary>
    public async Task<ResolverDecision> WaitAsync(Func<ResolverDecision, bool> reached, int after = 0)
    {
        // Polls every 20 ms for up to 30 seconds of wall-clock time.
        for (DateTime deadline = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < deadline; await Task.Delay(20))
        {
            // Skipping the first `after` transitions lets a caller wait only for decisions that
            // come after ones it has already seen.
            if (Transitions.Skip(after).Select(transition => transition.Decision).FirstOrDefault(reached) is { } decision)
                return decision;
        }
        // On timeout the message lists each transition's status, destination id, block reason and
        // effects, to show where the resolver stopped.
        throw new TimeoutException("Not reached; the transitions were:\n" + string.Join("\n", Transitions.Select(transition =>
            $"{transition.Decision.Status} {transition.Decision.Destination?.Endpoint.Id} {transition.Decision.BlockReason} [{string.Join(",", transition.Effects)}]")));
    }

    /// <summary>
    /// Only ReadyFull counts; any other status fails the check, even at the same endpoint.
    /// </summary>
    public static bool IsReadyAt(ResolverDecision decision, string endpointId) =>
        decision.Status == ResolverStatus.ReadyFull && decision.Destination?.Endpoint.Id == endpointId;

    public ValueTask DisposeAsync() => Runtime.DisposeAsync();
}
