using ValvoNix.Connect.Contracts.Config;
using ValvoNix.Connect.Contracts.Notices;
using ValvoNix.Connect.Core.Trust;
using ValvoNix.Connect.Core.Updates;
using ValvoNix.Connect.Core.Validation;

namespace ValvoNix.Connect.Core.Notices;

/// <summary>One line of notice text with its text direction.</summary>
public readonly record struct NoticeLine(string Text, bool RightToLeft);

/// <summary>
/// A notice ready for display in one locale (<see cref="AppNotices.Localize"/>).
/// </summary>
public sealed record NoticeContent(NoticeLine Title, NoticeLine Body, NoticeLine? ActionLabel);

/// <summary>
/// Client presentation of an announcement: selection against the device's platform and installed
/// version, per-channel keys for the last dismissal and the last check, and localization.
/// </summary>
public static class AppNotices
{
    public const string FileName = "notice.jws";

    /// <summary>Platform tokens.</summary>
    public const string Android = "android";

    public const string Windows = "windows";
    public const string MacOs = "macos";
    public const string Ios = "ios";

    /// <summary>The channel's notice under its public folder tree.</summary>
    public static string Path(ConfigChannel channel) =>
        "/" + RootChainExtender.ChannelPath(channel) + "/" + FileName;

    public static string DismissedKey(ConfigChannel channel) =>
        "notice.dismissed." + RootChainExtender.ChannelPath(channel);

    public static string CheckedKey(ConfigChannel channel) =>
        "notice.checked." + RootChainExtender.ChannelPath(channel);

    /// <summary>Re-checks at most once per interval, whatever triggers the check.</summary>
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

    /// <summary>
    /// A missing last check or one later than now (the clock moved back) makes the check due at
    /// once. Last checked at 10:00 makes it due again from 16:00.
    /// </summary>
    public static bool IsCheckDue(DateTimeOffset now, DateTimeOffset? lastChecked) =>
        lastChecked is not { } last || last > now || now - last >= CheckInterval;

    /// <summary>
    /// A notice issued for an epoch before the active configuration's is outdated. Without an
    /// active configuration, every notice is current.
    /// </summary>
    public static bool IsCurrent(AppNotice notice, int? activeConfigEpoch)
    {
        ArgumentNullException.ThrowIfNull(notice);
        // Equal epochs count as current. A notice for epoch 3 is outdated once epoch 4 is active.
        return activeConfigEpoch is not { } epoch || notice.ConfigEpoch >= epoch;
    }

    /// <summary>
    /// Platform selection is an exact, ordinal token match; the installed version must not
    /// exceed the notice's maximum. A missing platform list or maximum places no limit.
    /// </summary>
    public static bool Applies(AppNotice notice, string platform, AppVersion installed)
    {
        ArgumentNullException.ThrowIfNull(notice);
        // An empty platform list matches no platform. An installed version equal to the maximum
        // still applies.
        return (notice.Platforms is not { } platforms || platforms.Contains(platform, StringComparer.Ordinal)) &&
               (notice.MaxAppVersion is not { } max || installed <= max);
    }

    /// <summary>
    /// Whether the notice differs from the one last dismissed for its channel.
    /// </summary>
    public static bool IsNew(AppNotice notice, string? dismissedId)
    {
        ArgumentNullException.ThrowIfNull(notice);
        // Ordinal comparison, so an id that differs only in letter case counts as new.
        return !string.Equals(notice.NoticeId, dismissedId, StringComparison.Ordinal);
    }

    /// <summary>
    /// One locale at title/body granularity: Persian requires both a Persian title and a
    /// Persian body — anything less falls back to English whole, so a half-translated notice
    /// never mixes languages.
    /// </summary>
    public static NoticeContent Localize(AppNotice notice, string uiLanguage)
    {
        ArgumentNullException.ThrowIfNull(notice);
        // Only the exact tag "fa", in any case, selects Persian. A regional tag such as "fa-IR"
        // gets English.
        var persian = string.Equals(uiLanguage, "fa", StringComparison.OrdinalIgnoreCase)
                      && notice.Title.Fa is not null && notice.Body.Fa is not null;
        var title = Line(notice.Title, persian);
        var body = Line(notice.Body, persian);
        // The action label has its own fallback: without a Persian label it shows in English
        // beside a Persian title and body.
        var action = notice.Action is { } a ? Line(a.Label, persian) : (NoticeLine?)null;
        return new NoticeContent(title, body, action);
    }

    private static NoticeLine Line(LocalizedText text, bool persian) =>
        persian && text.Fa is { } fa ? new NoticeLine(fa, true) : new NoticeLine(text.En, false);

    /// <summary>
    /// The address an action opens, or null when it must not be offered at all: only an
    /// https path under the active origin, without user info, query or fragment, and only
    /// when the resolved address keeps the origin's host and port and the exact path.
    /// </summary>
    public static Uri? ActionAddress(NoticeAction action, string? activeOrigin)
    {
        // The origin must be a bare https origin with path "/", so the notice path is never
        // appended under another path.
        if (action is null || !StructuralValidator.IsNoticePath(action.Path) ||
            !Uri.TryCreate(activeOrigin, UriKind.Absolute, out var origin) ||
            origin.Scheme != Uri.UriSchemeHttps || origin.UserInfo.Length != 0 ||
            origin.AbsolutePath != "/" || origin.Query.Length != 0 || origin.Fragment.Length != 0)
        {
            return null;
        }

        // Resolving can normalize dot segments or escapes. The exact path comparison below rejects
        // any address whose path changed.
        var address = new Uri(origin, action.Path);
        if (address.Scheme != Uri.UriSchemeHttps || address.UserInfo.Length != 0 ||
            address.Query.Length != 0 || address.Fragment.Length != 0 ||
            address.Host != origin.Host ||
            address.Port != origin.Port ||
            !string.Equals(address.AbsolutePath, action.Path, StringComparison.Ordinal))
        {
            return null;
        }

        return address;
    }
}

/// <summary>
/// Guards the notice lookup: one lookup at a time, none after a lookup has settled, and none
/// repeated for an unchanged trust state.
/// </summary>
public sealed class NoticeLookupGate
{
    private (int Root, int? Epoch, int? Version)? _lastTrust;
    private bool _running;
    private bool _settled;

    /// <summary>
    /// Starts a lookup for the trust state given here, or refuses it while one is running,
    /// once a lookup has settled, or when the trust state is the one last started.
    /// </summary>
    public bool TryStart(UpdateTrust trust)
    {
        ArgumentNullException.ThrowIfNull(trust);
        // Without an active configuration, epoch and version are both null and still form a
        // distinct key.
        var key = (trust.Chain.NewestRoot.RootVersion, trust.ActiveConfig?.ConfigEpoch,
            trust.ActiveConfig?.ConfigVersion);
        if (_running || _settled || _lastTrust == key)
        {
            return false;
        }
        // The key is recorded at start, so a lookup that fails without settling is retried only
        // after the trust state changes.
        _lastTrust = key;
        _running = true;
        return true;
    }

    /// <summary>Ends the running lookup, recording whether it settled.</summary>
    public void Finish(bool settled)
    {
        _running = false;
        // Settling is sticky. A later unsettled finish cannot clear it.
        _settled |= settled;
    }
}
