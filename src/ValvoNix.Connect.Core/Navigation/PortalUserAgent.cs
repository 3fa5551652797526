using System;
using ValvoNix.Connect.Contracts.Config;
using ValvoNix.Connect.Core.Telemetry;

namespace ValvoNix.Connect.Core.Navigation;

/// <summary>
/// Puts the client's own identity onto the portal WebView's user agent — the tail appended after
/// the platform's WebView string: the product, the release of it, the platform it runs on and the
/// channel it was built for.
/// </summary>
///
/// <remarks>
/// Everything here is pure, so the WebView adapters stay thin the way the rest of the navigation
/// policy does. Every string is built from fixed tokens and a version already held after
/// normalization — no user-controlled value — so nothing injectable reaches a request.
/// </remarks>
public static class PortalUserAgent
{
    /// <summary>The product token. A token names a product, so it carries no space that would end
    /// it early.</summary>
    const string Product = "valvoNixConnect/";

    /// <summary>The suffix to append, or null when any part is unknown.</summary>
    ///
    /// <remarks>
    /// Null rather than the fields rendered empty: a user agent with no version is no more
    /// attributable than one with the product alone, and appending nothing then is indistinguishable
    /// from not being a Connect client at all — which is the clearer statement of what happened.
    ///
    /// The leading space is load-bearing: every platform's engine already ends its string with
    /// tokens, and this must be a new one rather than glued onto the last.
    /// </remarks>
    public static string? Suffix(string? devicePlatform, string? appVersion, ConfigChannel? channel)
    {
        var platform = UsageStatsReport.PlatformName(devicePlatform);
        var version = UsageStatsReport.NormalizeVersion(appVersion);
        // Any channel other than Staging or Production, null included, maps to null and so
        // withholds the whole suffix.
        var builtFor = channel switch
        {
            ConfigChannel.Staging => "staging",
            ConfigChannel.Production => "production",
            _ => null,
        };
        // All three parts are required. For example, version 2.1.0, a platform name P and
        // Production give " valvoNixConnect/2.1.0 (P; production)".
        return platform is not null && version is not null && builtFor is not null
            ? $" {Product}{version} ({platform}; {builtFor})"
            : null;
    }

    /// <summary>
    /// Appends <paramref name="suffix"/> to a user agent the platform reported, keeping whatever
    /// identification is already there.
    /// </summary>
    /// <remarks>
    /// Appended rather than set, so the engine's own string is kept, and never twice.
    /// </remarks>
    public static string? Append(string? userAgent, string? suffix)
    {
        if (suffix is null)
        {
            return userAgent;
        }

        if (string.IsNullOrEmpty(userAgent))
        {
            // With no engine string there is nothing to separate from, so the leading space is
            // dropped.
            return suffix.TrimStart();
        }

        // The ordinal match at the end keeps repeated calls from doubling the suffix. A copy
        // anywhere but the very end is appended again.
        return userAgent.EndsWith(suffix, StringComparison.Ordinal) ? userAgent : userAgent + suffix;
    }
}
