namespace ValvoNix.Connect.Core.Navigation;

/// Renderer failures are bounded per selected destination and restart the
/// WebView2 process only — never the app, never the resolver.
public sealed class WebViewRecoveryTracker
{
    private const int PageFailureThreshold = 2;
    private const int MaxRendererRestarts = 2;
    private static readonly TimeSpan PageFailureWindow = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan RendererWindow = TimeSpan.FromMinutes(5);

    private readonly TimeProvider _timeProvider;
    private string? _destination;
    private int _pageFailures;
    private long? _lastPageFailure;
    private int _rendererLosses;
    private long? _firstRendererLoss;

    public WebViewRecoveryTracker(TimeProvider timeProvider)
    {
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
    }

    /// <summary>
    /// Re-selecting the same destination (ordinal) keeps all counters. Only a different one clears
    /// them.
    /// </summary>
    public void SelectDestination(string destination)
    {
        if (!string.Equals(_destination, destination, StringComparison.Ordinal))
        {
            _destination = destination;
            Reset();
        }
    }

    /// <summary>
    /// The window runs from the previous failure, not the first. A failure 5 minutes or more after
    /// the last one starts again at 1. Because the count saturates, every failure after the second
    /// returns true until a document loads or the window lapses.
    /// </summary>
    public bool RecordPageFailure()
    {
        var now = _timeProvider.GetTimestamp();
        RenewPageBudgetIfQuiet(now);
        _pageFailures = Math.Min(_pageFailures + 1, PageFailureThreshold);
        _lastPageFailure = now;
        return _pageFailures >= PageFailureThreshold;
    }

    /// A document the destination is actually displaying proves the route good
    /// again, so any failures left over from an earlier incarnation of the same
    /// page must not combine with a later, unrelated glitch into a rebuild.
    public void RecordDocumentLoaded()
    {
        _pageFailures = 0;
        _lastPageFailure = null;
    }

    private void RenewPageBudgetIfQuiet(long now)
    {
        if (_lastPageFailure is { } last && _timeProvider.GetElapsedTime(last, now) >= PageFailureWindow)
        {
            _pageFailures = 0;
            _lastPageFailure = null;
        }
    }

    /// <summary>
    /// The window is anchored at the first loss. The first two losses within 5 minutes return true
    /// and later ones false until 5 minutes have passed since that first loss. The count is capped
    /// at 3, so it cannot overflow.
    /// </summary>
    public bool TryRestartRenderer()
    {
        var now = _timeProvider.GetTimestamp();
        if (_firstRendererLoss is not { } first || _timeProvider.GetElapsedTime(first, now) >= RendererWindow)
        {
            _firstRendererLoss = now;
            _rendererLosses = 0;
        }

        _rendererLosses = Math.Min(_rendererLosses + 1, MaxRendererRestarts + 1);
        return _rendererLosses <= MaxRendererRestarts;
    }

    public void Reset()
    {
        _pageFailures = 0;
        _lastPageFailure = null;
        _rendererLosses = 0;
        _firstRendererLoss = null;
    }
}
