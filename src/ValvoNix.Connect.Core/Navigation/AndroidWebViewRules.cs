using System.Diagnostics.CodeAnalysis;

namespace ValvoNix.Connect.Core.Navigation;

/// <summary>
/// The pure rules behind the Android WebView client's callbacks.
/// </summary>
public static class AndroidWebViewRules
{
    /// <summary>
    /// Chromium's error description for a cache miss.
    /// </summary>
    public const string CacheMiss = "net::ERR_CACHE_MISS";

    /// <summary>
    /// Which navigation requests the shell examines before the engine loads them:
    /// main-frame requests, and market:/intent: hand-offs regardless of which frame asks.
    /// </summary>
    public static bool ChecksNavigation(bool isMainFrame, string scheme)
    {
        return isMainFrame || scheme == "market" || scheme == "intent";
    }

    /// <summary>
    /// A server redirect is a navigation but never a user gesture.
    /// </summary>
    public static bool IsUserGesture(bool hasGesture, bool isRedirect)
    {
        return hasGesture && !isRedirect;
    }

    /// <summary>
    /// "about:blank" is the first step of an in-shell popup, never a destination to open.
    /// </summary>
    public static bool IsPopupAddress([NotNullWhen(true)] string? url) => url is not null && url != "about:blank";

    public static ContentFailure ClassifyContentFailure(AndroidLoadError error)
    {
        return error switch
        {
            AndroidLoadError.HostLookup => ContentFailure.HostLookup,
            AndroidLoadError.Connect => ContentFailure.Connect,
            AndroidLoadError.Timeout => ContentFailure.Timeout,
            AndroidLoadError.FailedSslHandshake => ContentFailure.TlsFailure,
            AndroidLoadError.UnsupportedScheme or AndroidLoadError.UnsafeResource
                or AndroidLoadError.BadUrl => ContentFailure.Blocked,
            AndroidLoadError.Unknown => ContentFailure.Unknown,
            _ => ContentFailure.Transport
        };
    }

    /// <summary>
    /// Whether a load error is reported: any error except a cache miss.
    /// </summary>
    public static bool ReportsContentFailure(AndroidLoadError? error, string? description)
    {
        return error is { } code && !IsCacheMiss(code, description);
    }

    /// <summary>
    /// What to do about a failed content load; only own-origin loads are acted on.
    /// A sub-resource network failure is counted; for the main frame, a cache miss steps
    /// back and a network or unknown failure checks readiness.
    /// </summary>
    public static AndroidLoadErrorAction LoadErrorAction(
        bool isMainFrame,
        bool isOwnOrigin,
        AndroidLoadError? error,
        string? description)
    {
        if (!isOwnOrigin) return AndroidLoadErrorAction.None;
        if (!isMainFrame)
        {
            return IsNetworkFailure(error)
                ? AndroidLoadErrorAction.CountSubresourceFailure
                : AndroidLoadErrorAction.None;
        }

        if (error is { } code && IsCacheMiss(code, description))
            return AndroidLoadErrorAction.StepBack;

        return IsNetworkFailure(error) || error is AndroidLoadError.Unknown
            ? AndroidLoadErrorAction.CheckReadiness
            : AndroidLoadErrorAction.MainFrameFailed;
    }

    private static bool IsCacheMiss(AndroidLoadError error, string? description)
        => error is AndroidLoadError.Unknown && description == CacheMiss;

    private static bool IsNetworkFailure(AndroidLoadError? error)
    {
        return error is AndroidLoadError.Timeout or AndroidLoadError.HostLookup
            or AndroidLoadError.Connect or AndroidLoadError.FailedSslHandshake;
    }
}
