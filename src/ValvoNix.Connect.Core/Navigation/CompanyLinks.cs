namespace ValvoNix.Connect.Core.Navigation;

/// <summary>
/// Rewrites links to the company's own domains so they open through the selected origin. A
/// terminal host rewrites to its configured counterpart. Portal aliases stay attached to the
/// selected origin. Other company hosts keep the visited host behind /_via/, unless the portal
/// is reached directly.
/// </summary>
public static class CompanyLinks
{
    private static readonly string[] Domains = ["valvonixbrokers.com", "valvonixbrokers.net"];

    private static readonly string[] TerminalHosts =
    [
        "console.valvonixbrokers.com",
        "trade.valvonixbrokers.vip",
        "trade.valvonixbrokers.live",
        "trade.valvonixbrokers.org",
        "trade.valvonixbrokers.online"
    ];
    private static readonly string[] PortalAliases =
        ["client.valvonixbrokers.com", "my.valvonixbrokers.net", "client.valvonixbrokers.net"];

    /// <summary>
    /// The address a link becomes when the portal serves it from the selected origin, or
    /// <c>null</c> when it stays as the site emitted it. Relative, non-https, non-default-port
    /// and userinfo-bearing links keep their origin.
    /// </summary>
    public static Uri? ThroughOrigin(
        Uri link,
        string origin,
        bool directPortal = false,
        IReadOnlyDictionary<string, string>? terminalOrigins = null)
    {
        ArgumentNullException.ThrowIfNull(link);
        if (link is not { IsAbsoluteUri: true, Scheme: "https", UserInfo.Length: 0 }
            or { IsDefaultPort: false })
        {
            return null;
        }

        var host = link.IdnHost;
        // Terminal hosts are checked before the domain rule because most sit outside Domains.
        // Without a mapping for the selected origin's host, they fall through: the .com console
        // then gets /_via/, and the rest stay as emitted.
        if (Array.Exists(TerminalHosts, terminalHost => host == terminalHost)
            && Uri.TryCreate(origin, UriKind.Absolute, out var selected)
            && terminalOrigins is not null
            && terminalOrigins.TryGetValue(selected.IdnHost, out var selectedTerminalHost))
        {
            return Uri.TryCreate(
                "https://" + selectedTerminalHost + link.PathAndQuery + link.Fragment,
                UriKind.Absolute,
                out var selectedLink)
                ? selectedLink
                : null;
        }

        // The leading dot restricts matches to the apex or real subdomains, so a host like
        // xvalvonixbrokers.com does not match.
        if (!Array.Exists(
            Domains,
            domain => host == domain || host.EndsWith("." + domain, StringComparison.Ordinal)))
        {
            return null;
        }

        // Aliases are handled before the directPortal test, so they rewrite even when the portal
        // is reached directly.
        if (Array.Exists(PortalAliases, alias => host == alias))
        {
            return Uri.TryCreate(
                origin.TrimEnd('/') + link.PathAndQuery + link.Fragment,
                UriKind.Absolute,
                out var portalLink)
                ? portalLink
                : null;
        }

        if (directPortal
            || Uri.TryCreate(origin, UriKind.Absolute, out var selectedOrigin)
                && selectedOrigin is
                {
                    Scheme: "https",
                    IdnHost: "client.valvonixbrokers.net",
                    UserInfo.Length: 0
                } and { IsDefaultPort: true })
        {
            return null;
        }

        return Uri.TryCreate($"{origin.TrimEnd('/')}/_via/{host}{link.PathAndQuery}{link.Fragment}", UriKind.Absolute, out var via)
            ? via
            : null;
    }
}
