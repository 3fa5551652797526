using System.Security.Cryptography;
using System.Text;

namespace ValvoNix.Connect.Core.Navigation;

/// <summary>
/// Decides what happens when the in-app portal tries to navigate somewhere. The default for
/// anything not explicitly identified is to stay put: an unknown destination inside a trading
/// portal is far more likely to be a mistake or an attack than something the user wanted, and a
/// broken back button beats a user handing a session over to somewhere they did not send it.
///
/// The decision is a pure function of the URL and a <see cref="NavigationContext" /> with no
/// platform dependencies, so every platform's WebView navigation delegate shares one implementation.
/// </summary>
public static class NavigationPolicy
{
    /// <summary>
    /// Order matters: a pending sign-in callback is matched before any scheme rule, so a callback
    /// on a custom scheme is recognised instead of falling through to Blocked.
    /// </summary>
    public static NavigationDecision Evaluate(string url, NavigationContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.UserInfo.Length > 0)
        {
            return Blocked;
        }

        // A native login the platform began is recognised only at its own callback address, and only
        // for the origin it was begun on; anything else falls through to the checks below.
        //
        // The state is compared constant-time: it is the only thing tying this particular callback
        // to this particular sign-in attempt, and a token compare that bails out early would turn
        // network jitter into something resembling an extraction oracle for it.
        if (context.PendingAuthorization is { } pending && IsCallbackAddress(uri, pending.Callback))
        {
            return IsExpectedCallback(uri, pending, context.SelectedOrigin)
                ? new NavigationDecision(NavigationVerdict.AuthCallback)
                : Blocked;
        }

        // Only https reaches the origin checks. Every other scheme goes to the store and tel rules
        // below, and otherwise ends at Blocked.
        if (uri.Scheme == Uri.UriSchemeHttps)
        {
            // Only an https selected origin is compared against; anything else is refused.
            if (!Uri.TryCreate(context.SelectedOrigin, UriKind.Absolute, out var selectedOrigin)
                || selectedOrigin.Scheme != Uri.UriSchemeHttps)
            {
                return Blocked;
            }

            if (IsSameOrigin(uri, selectedOrigin))
            {
                return new NavigationDecision(NavigationVerdict.Allow);
            }

            // wa.me and t.me open a messenger the user is already signed into somewhere else, and the
            // downloads page's store links go to the device's own store client. Plain https only,
            // and button-only: an automatic outbound redirect is a tracking pixel or worse.
            var local = uri.IdnHost is "wa.me" or "t.me" || IsDownloadsPageLink(uri);

            if (context.IsUserGesture && uri.Port is 443 && local)
            {
                return new NavigationDecision(NavigationVerdict.OpenExternal);
            }

            // Every other origin is offered to the company-link routing; where it names a route back
            // through the portal the navigation is rebased there, otherwise it is allowed off-origin.
            var rebased = CompanyLinks.ThroughOrigin(uri, context.SelectedOrigin, context.DirectPortal, context.TerminalOrigins);
            // Null means the routing has no route back through the portal for this URL, so the
            // navigation leaves the origin unchanged.
            if (rebased is null)
            {
                return new NavigationDecision(NavigationVerdict.AllowOffOrigin);
            }

            // When the caller handles redirects at the request level, the rebased target is handed
            // to it as a request redirect rather than a reroute.
            return new NavigationDecision(
                context.UseRequestRedirects ? NavigationVerdict.RedirectRequest : NavigationVerdict.Reroute,
                rebased);
        }

        // On surfaces that allow it, a market link naming the cTrader store listing is handed to the
        // OS as its Play Store page.
        if (context.AllowCTraderStoreHandoff)
        {
            var storeTarget = CTraderStoreTarget(uri);
            if (storeTarget is not null)
            {
                return new NavigationDecision(NavigationVerdict.OpenExternal, storeTarget);
            }
        }

        // Clicking a phone number is a way of opening the device's own dialler, so it is the click that
        // does it: the element's own href is handed over untouched. Only a gesture gets through and only
        // with a callee — a script has no business dialling, and tel: with nothing after it is not a
        // route anywhere.
        if (uri.Scheme == "tel" && context.IsUserGesture && uri.AbsolutePath.Length > 0)
        {
            return new NavigationDecision(NavigationVerdict.OpenExternal);
        }

        return Blocked;
    }

    /// <summary>Whether the terminal's own downloads page names this store link.</summary>
    ///
    /// <remarks>Only the stores themselves, by host alone; Google Play is matched by its details
    /// path as well.</remarks>
    static bool IsDownloadsPageLink(Uri uri) => uri.IdnHost switch
    {
        "getctrader.com" or "download.terminal.free" or "apps.apple.com" => true,
        "play.google.com" => uri.AbsolutePath == "/store/apps/details",
        _ => false,
    };

    /// <summary>Normalizes a native limit-price handoff to its only supported Android Store target.</summary>
    ///
    /// <remarks>It deliberately rewrites only the complete, single-id cTrader form and leaves every
    /// other market URL blocked.</remarks>
    static Uri? CTraderStoreTarget(Uri uri)
    {
        if (uri is not
            {
                Scheme: "market",
                IdnHost: "details",
                Port: -1,
                AbsolutePath: "" or "/",
                Fragment.Length: 0,
            })
        {
            return null;
        }

        string? id = null;
        // Empty query pieces are dropped, and pieces without '=' are ignored. Keys are unescaped
        // before comparison, so %69d counts as id.
        foreach (var assignment in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var equals = assignment.IndexOf('=', StringComparison.Ordinal);
            if (equals >= 0 && Uri.UnescapeDataString(assignment[..equals]) is "id")
            {
                // A second id makes the whole link unmatched rather than picking one of them.
                if (id is not null)
                {
                    return null;
                }

                id = Uri.UnescapeDataString(assignment[(equals + 1)..]);
            }
        }

        // The returned target is a fixed URL, so extra query parameters on the incoming link never
        // reach the store.
        return id == "com.valvonix.ct"
            ? new Uri("https://play.google.com/store/apps/details?id=com.valvonix.ct")
            : null;
    }

    /// <summary>
    /// IdnHost is the ASCII host form, so a Unicode host and its punycode spelling compare equal.
    /// </summary>
    static bool IsSameOrigin(Uri uri, Uri origin) =>
        string.Equals(uri.IdnHost, origin.IdnHost, StringComparison.Ordinal)
        && uri.Port == origin.Port;

    /// <summary>
    /// Query and fragment are left out here; the state parameter is checked separately in
    /// IsExpectedCallback.
    /// </summary>
    static bool IsCallbackAddress(Uri uri, Uri callback) =>
        string.Equals(uri.Scheme, callback.Scheme, StringComparison.Ordinal)
        && string.Equals(uri.IdnHost, callback.IdnHost, StringComparison.Ordinal)
        && uri.Port == callback.Port
        && string.Equals(uri.AbsolutePath, callback.AbsolutePath, StringComparison.Ordinal);

    static bool IsExpectedCallback(Uri uri, PendingAuthorization pending, string selectedOrigin)
    {
        // A sign-in begun for another origin never completes, even with a matching state. An empty
        // stored state never matches anything.
        if (!string.Equals(pending.Origin, selectedOrigin, StringComparison.Ordinal)
            || pending.State.Length == 0)
        {
            return false;
        }

        string? state = null;
        foreach (var assignment in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var equals = assignment.IndexOf('=', StringComparison.Ordinal);
            // Unlike the store-link parser, the key here is compared raw, not unescaped. A piece
            // with an empty key (equals == 0) is skipped.
            if (equals <= 0 || !assignment.AsSpan(0, equals).SequenceEqual("state"))
            {
                continue;
            }

            // A repeated state parameter rejects the callback rather than choosing between the
            // values.
            if (state is not null)
            {
                return false;
            }

            state = Uri.UnescapeDataString(assignment[(equals + 1)..]);
        }

        // A missing state fails. FixedTimeEquals returns early on a length mismatch, so only
        // equal-length contents are compared in constant time.
        return state is not null
            && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(state), Encoding.UTF8.GetBytes(pending.State));
    }

    /// <summary>
    /// One shared instance; records compare by value, so callers can match on Verdict regardless of
    /// which instance they hold.
    /// </summary>
    static readonly NavigationDecision Blocked = new(NavigationVerdict.Block);
}

public enum NavigationVerdict {
    Allow,
    AllowOffOrigin,
    Reroute,
    RedirectRequest,
    OpenExternal,
    Block,
    AuthCallback
}

public sealed record NavigationDecision(NavigationVerdict Verdict, Uri? Target = null);

public sealed record PendingAuthorization(Uri Callback, string State, string Origin);
