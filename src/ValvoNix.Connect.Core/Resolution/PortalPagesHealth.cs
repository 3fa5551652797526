using ValvoNix.Connect.Contracts.Config;

namespace ValvoNix.Connect.Core.Resolution;

/// <summary>
/// Recognises the portal entry pages, whose advertised <c>HealthPath</c> is a
/// human-facing route rather than a JSON endpoint.
/// </summary>
public static class PortalPagesHealth
{
    public const string SignInPath = "/fa/auth/sign-in";
    public const string LoginPath = "/api/p/crm/login";
    public const string CompanyPortalHost = "client.portal.example";
    private const string CompanyPortalOrigin = "https://client.portal.example";

    /// <summary>
    /// Either condition is enough. Ordinal comparison means a trailing slash or a case difference
    /// does not match.
    /// </summary>
    public static bool Applies(EndpointDescriptor endpoint)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        return string.Equals(endpoint.HealthPath, SignInPath, StringComparison.Ordinal)
            || string.Equals(endpoint.Origin, CompanyPortalOrigin, StringComparison.Ordinal);
    }
}
