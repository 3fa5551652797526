namespace ValvoNix.Connect.Core.Navigation;

/// <summary>One terminal frame failure, stripped to what the reducer counts on.</summary>
public sealed record ContentDiagnostic(ContentFrame Frame, ContentHost Host, ContentFailure Failure, int? StatusCode = null)
{
    public override string ToString() => StatusCode is { } status
        ? $"{Frame} {Host} {Failure} {status}"
        : $"{Frame} {Host} {Failure}";
}

/// <summary>One diagnostic with the time it first arrived, which is what a burst edge needs to mean anything.</summary>
public sealed record ContentEvent(DateTimeOffset At, ContentDiagnostic Diagnostic, int Repeats = 0);

/// <summary>
/// The content-load diagnostics boundary. Every source is folded here into one scale, so the
/// reducer downstream never decides where an atom came from.
/// </summary>
/// <remarks>
/// Engine error names are accepted as plain strings rather than as platform enums.
/// </remarks>
public static class ContentDiagnostics
{
    /// <summary>
    /// The selected origin and the company domain are different facts; folding one into the other
    /// would make "your origin moved" and "you left the brokerage" the same sentence.
    /// </summary>
    /// <exception cref="ArgumentException"><paramref name="selectedOrigin"/> is null or empty.</exception>
    public static ContentHost ClassifyHost(
        string url,
        string selectedOrigin,
        IReadOnlyDictionary<string, string>? terminalOrigins = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(selectedOrigin);
        return NavigationPolicy.Evaluate(
            url,
            new(selectedOrigin, IsUserGesture: false, PendingAuthorization: null,
                TerminalOrigins: terminalOrigins)) switch
        {
            { Verdict: NavigationVerdict.Allow } => ContentHost.SelectedOrigin,
            { Verdict: NavigationVerdict.Reroute or NavigationVerdict.RedirectRequest } => ContentHost.CompanyDomain,
            { Verdict: NavigationVerdict.AllowOffOrigin } => ContentHost.ThirdParty,
            _ => ContentHost.Unknown,
        };
    }

    /// <summary>
    /// Maps Chromium's stable net error names. Any other <c>net::ERR_</c> code is
    /// <see cref="ContentFailure.Transport"/>; anything else is <see cref="ContentFailure.Unknown"/>.
    /// </summary>
    public static ContentFailure ClassifyChromiumError(string chromiumError) => chromiumError switch
    {
        "net::ERR_NAME_NOT_RESOLVED" or "net::ERR_NAME_RESOLUTION_FAILED" => ContentFailure.HostLookup,
        "net::ERR_CONNECTION_FAILED" or "net::ERR_CONNECTION_REFUSED" or "net::ERR_ADDRESS_UNREACHABLE"
            or "net::ERR_INTERNET_DISCONNECTED" or "net::ERR_PROXY_CONNECTION_FAILED" => ContentFailure.Connect,
        "net::ERR_CONNECTION_CLOSED" or "net::ERR_CONNECTION_RESET" or "net::ERR_EMPTY_RESPONSE" => ContentFailure.Reset,
        "net::ERR_CONNECTION_TIMED_OUT" or "net::ERR_TIMED_OUT" => ContentFailure.Timeout,
        "net::ERR_CERT_DATE_INVALID" or "net::ERR_CERT_AUTHORITY_INVALID" or "net::ERR_SSL_PROTOCOL_ERROR"
            or "net::ERR_CERT_COMMON_NAME_INVALID" or "net::ERR_SSL_VERSION_OR_CIPHER_MISMATCH" => ContentFailure.TlsFailure,
        "net::ERR_BLOCKED_BY_CLIENT" or "net::ERR_UNKNOWN_URL_SCHEME"
            or "net::ERR_BLOCKED_BY_RESPONSE" or "net::ERR_BLOCKED_BY_CSP" => ContentFailure.Blocked,
        null or "" => ContentFailure.Unknown,
        _ => chromiumError.StartsWith("net::ERR_", StringComparison.Ordinal)
            ? ContentFailure.Transport
            : ContentFailure.Unknown,
    };
}
