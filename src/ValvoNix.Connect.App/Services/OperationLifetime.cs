namespace ValvoNix.Connect.App.Services;

/// <summary>
/// A lifetime that operations lease: each lease's token ends with the lifetime or with its caller's token, and
/// <see cref="StopAsync"/> cancels the lifetime, then waits until every open lease is disposed.
/// </summary>
public sealed class OperationLifetime
{
    private readonly CancellationTokenSource _cancellation;
    private readonly Lock _gate = new();
    /// <summary>
    /// Continuations run asynchronously so a waiter on the drain never runs inside the gate taken
    /// by End or StopAsync.
    /// </summary>
    private readonly TaskCompletionSource _drained = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int _open;
    private bool _stopping;

    public OperationLifetime() : this(CancellationToken.None)
    {
    }

    public OperationLifetime(CancellationToken parent)
    {
        // Linked to the parent, so cancelling the parent ends this lifetime and every lease token.
        _cancellation = CancellationTokenSource.CreateLinkedTokenSource(parent);
    }

    public CancellationToken Token => _cancellation.Token;

    /// <summary>Opens a lease; refused with <see cref="OperationCanceledException"/> once the lifetime is cancelled.</summary>
    public Lease Begin(CancellationToken cancellationToken)
    {
        // Checking and counting under the gate means no lease opens after StopAsync has cancelled
        // and possibly seen zero open.
        lock (_gate)
        {
            _cancellation.Token.ThrowIfCancellationRequested();
            cancellationToken.ThrowIfCancellationRequested();
            _open++;
        }
        // The linked source is owned by the lease and disposed with it.
        return new Lease(this, CancellationTokenSource.CreateLinkedTokenSource(_cancellation.Token, cancellationToken));
    }

    public Task StopAsync()
    {
        lock (_gate)
        {
            // A second StopAsync only returns the same drain task.
            if (!_stopping)
            {
                _stopping = true;
                _cancellation.Cancel();
                // With no open leases the drain completes at once.
                if (_open == 0) _drained.TrySetResult();
            }
        }
        return _drained.Task;
    }

    private void End()
    {
        lock (_gate)
        {
            // Leases ending before a stop only lower the count; the drain completes only when the
            // last one ends after stopping.
            if (--_open == 0 && _stopping) _drained.TrySetResult();
        }
    }

    public sealed class Lease : IDisposable
    {
        private readonly OperationLifetime _owner;
        private readonly CancellationTokenSource _token;
        private int _disposed;

        internal Lease(OperationLifetime owner, CancellationTokenSource token)
        {
            _owner = owner;
            _token = token;
        }

        public CancellationToken Token => _token.Token;

        public void Dispose()
        {
            // Only the first Dispose ends the lease; a second would otherwise decrement the open
            // count again.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            _token.Dispose();
            _owner.End();
        }
    }
}
