namespace ValvoNix.Connect.Core.Navigation;

using ValvoNix.Connect.Contracts.Errors;
using ValvoNix.Connect.Core.Resolution;

/// <summary>
/// Which recovery actions are offered; produced by ShellViewState.Actions.
/// </summary>
public sealed record RecoveryActions(bool Retry, bool Import, bool Reset, bool Update);

public static class ShellViewState
{
    /// <summary>
    /// Back is consumed by the topmost layer first: menu, then update card, then notice, then web
    /// history, then the system. During a download the update card cannot be dismissed.
    /// </summary>
    public static BackAction Back(bool menuOpen, bool updateCardOpen, bool updating, bool noticeOpen, bool webCanGoBack)
    {
        if (menuOpen) return BackAction.CloseMenu;
        if (updateCardOpen) return updating ? BackAction.WaitForDownload : BackAction.DismissUpdateCard;
        if (noticeOpen) return BackAction.DismissNotice;
        return webCanGoBack ? BackAction.WebHistoryBack : BackAction.System;
    }

    /// <summary>
    /// Only a strictly older generation is stale. When either side is null, nothing is stale.
    /// </summary>
    public static bool IsStale(ResolverDecision? decision, ResolverDecision? shown)
        => decision is not null && shown is not null && decision.Generation < shown.Generation;

    /// A failed destination is an empty local document. Once a later same-launch
    /// generation resolves, restore the navigation restricted to that generation;
    /// same-generation candidate validation and suspect failover must not reload.
    public static bool ReloadsFailedDestination(ResolverDecision? decision, long? failedAtGeneration)
        => decision?.Destination is not null &&
           failedAtGeneration is { } failed &&
           decision.Generation > failed &&
           decision.Status != ResolverStatus.Suspect;

    /// The destination is hidden by a same-id placeholder rather than by a second
    /// layout tree. The renderer is also hidden while there is no decision
    /// or while the resolver is blocked or offline.
    public static ShellLayout Layout(ResolverDecision? decision, long? failedAtGeneration, bool rendererBlocked)
        => new(
            Covered: decision?.Destination is null || failedAtGeneration is not null || rendererBlocked,
            Recovery: rendererBlocked || decision is null ||
                             decision.Status is ResolverStatus.SecurityBlocked or ResolverStatus.OfflineRecovery);

    /// <summary>
    /// Statuses not listed here, such as the blocked and offline ones, show as Preparing.
    /// </summary>
    public static StartupStage Stage(ResolverStatus status) => status switch
    {
        ResolverStatus.RefreshConfig or ResolverStatus.ValidateAndAccept => StartupStage.Refreshing,
        ResolverStatus.ProbeCandidates or ResolverStatus.ReadyFull or ResolverStatus.ReadyReadOnly or
        ResolverStatus.AuthUnavailable or ResolverStatus.Suspect or ResolverStatus.Failover or
        ResolverStatus.RevalidateAndProbe => StartupStage.Probing,
        _ => StartupStage.Preparing
    };

    /// Offline is advisory; any other decision is reported by its block reason.
    public static RecoveryNotice Notice(ResolverDecision? decision, bool rendererBlocked) => rendererBlocked
        ? RecoveryNotice.RendererUnavailable
        : decision is null
            ? RecoveryNotice.Unavailable
            : decision.Status == ResolverStatus.OfflineRecovery
                ? RecoveryNotice.Offline
                : decision.BlockReason switch
                {
                    FailureReason.ConfigExpired => RecoveryNotice.BlockedExpired,
                    FailureReason.SystemClockSuspect or FailureReason.ClockSuspect => RecoveryNotice.BlockedClock,
                    FailureReason.RootChainInvalid => RecoveryNotice.BlockedCorrupt,
                    FailureReason.UnsupportedAppVersion => RecoveryNotice.BlockedVersion,
                    _ => RecoveryNotice.Blocked
                };

    /// <summary>
    /// With no decision every action is off except Reset and Update, which then compare null to a
    /// reason and are false too. Import also needs a live renderer.
    /// </summary>
    public static RecoveryActions Actions(ResolverDecision? decision, bool rendererBlocked)
        => new(
            Retry: decision is not null,
            Import: decision is not null && !rendererBlocked,
            Reset: decision?.BlockReason == FailureReason.RootChainInvalid,
            Update: decision?.BlockReason == FailureReason.UnsupportedAppVersion);
}

/// Subresource failures are accounted per loaded document: a SPA fans out dozens
/// of XHR/font/image requests, and a flaky resource inside an otherwise-good
/// launch must never masquerade as a broken destination. Only a burst of
/// resource failures on one document is reported.
public sealed class SubresourceFailureTracker
{
    /// <summary>
    /// The third network failure on one document is the one reported.
    /// </summary>
    public const int Threshold = 3;

    /// Closed set of Chromium transport errors. Any other `net::*` code is an
    /// application error the page may self-report and must not penalise the route.
    private static readonly HashSet<string> ChromiumNetworkErrors = new(StringComparer.Ordinal)
    {
        "net::ERR_CONNECTION_RESET", "net::ERR_CONNECTION_CLOSED", "net::ERR_CONNECTION_REFUSED",
        "net::ERR_CONNECTION_FAILED", "net::ERR_CONNECTION_TIMED_OUT", "net::ERR_TIMED_OUT",
        "net::ERR_NAME_NOT_RESOLVED", "net::ERR_EMPTY_RESPONSE", "net::ERR_INTERNET_DISCONNECTED",
        "net::ERR_SSL_PROTOCOL_ERROR", "net::ERR_HTTP2_PROTOCOL_ERROR", "net::ERR_QUIC_PROTOCOL_ERROR"
    };

    /// <summary>
    /// The match is ordinal and case-sensitive. Null or any unlisted code is not a network failure.
    /// </summary>
    public static bool IsNetworkFailure(string? chromiumError)
        => chromiumError is not null && ChromiumNetworkErrors.Contains(chromiumError);

    private int _failures;
    private bool _reported;

    public bool HasFailures => _failures > 0;

    /// <summary>
    /// Must run at each document start, otherwise failures from the previous page would count
    /// toward this one.
    /// </summary>
    public void PageStarted()
    {
        _failures = 0;
        _reported = false;
    }

    /// True exactly once per document: the third network failure. `_failures`
    /// stops at the threshold so an unbounded stream of failures cannot overflow.
    public bool RecordFailure()
    {
        // The count saturates, so a fourth failure leaves it at 3 and returns false because
        // _reported is already set.
        _failures = Math.Min(_failures + 1, Threshold);
        if (_reported || _failures < Threshold)
            return false;

        _reported = true;
        return true;
    }
}
