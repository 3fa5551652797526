/*
 * Subscribes to the runtime's TransitionApplied event and hands each transition to a dispatcher,
 * which later runs the apply callback. Disposal sets a flag and unsubscribes once. Both the event
 * handler and the dispatched callback check that flag, so work already queued does nothing after
 * Dispose.
 */
using System;
using System.Threading;
using ValvoNix.Connect.Core.Resolution;

namespace ValvoNix.Connect.App.Services;

internal sealed class ResolverTransitionSubscription : IDisposable
{
    private readonly ResolverRuntime _runtime;
    private readonly Action<Action> _dispatch;
    private readonly Action<ResolverTransition> _apply;
    private int _disposed;

    internal ResolverTransitionSubscription(
        ResolverRuntime runtime,
        Action<Action> dispatch,
        Action<ResolverTransition> apply)
    {
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        _dispatch = dispatch ?? throw new ArgumentNullException(nameof(dispatch));
        _apply = apply ?? throw new ArgumentNullException(nameof(apply));
        _runtime.TransitionApplied += OnTransition;
    }

    private void OnTransition(object? sender, ResolverTransition transition)
    {
        // Skips dispatching entirely once disposed.
        if (Volatile.Read(ref _disposed) != 0) return;
        _dispatch(() =>
        {
            // The flag is checked again because the dispatcher may run this callback after Dispose
            // has already happened.
            if (Volatile.Read(ref _disposed) == 0) _apply(transition);
        });
    }

    public void Dispose()
    {
        // Exchange ensures only the first Dispose call unsubscribes, even when calls are repeated
        // or concurrent.
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            _runtime.TransitionApplied -= OnTransition;
        }
    }
}
