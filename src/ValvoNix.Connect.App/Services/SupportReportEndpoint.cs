namespace ValvoNix.Connect.App.Services;

/// <summary>The single authority for native HTTPS URLs that submit sealed support reports.</summary>
public static class SupportReportEndpoint
{
    /// <summary>The private runtime key carried only by its validated HTTPS `/v1/reports` endpoint.</summary>
    public const string MetadataKey = "ValvoNix.Connect.SupportReportEndpoint";

    /// <summary>Parses one bounded native HTTPS `/v1/reports` endpoint with no URL credentials, query, or fragment.</summary>
    public static Uri? Parse(string? value)
    {
        // Null or relative values fail TryCreate. The path only has to end in /v1/reports, so any
        // leading path is accepted, but a trailing slash is rejected.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps ||
            uri.UserInfo.Length != 0 ||
            uri.Query.Length != 0 ||
            uri.Fragment.Length != 0 ||
            !uri.AbsolutePath.EndsWith("/v1/reports", StringComparison.Ordinal))
        {
            return null;
        }
        return uri;
    }
}
