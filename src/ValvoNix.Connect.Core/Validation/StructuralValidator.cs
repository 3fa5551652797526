/*
 * Checks the shape of decoded endpoint configs, root policies, health responses, update manifests
 * and notices, returning MalformedContract at the first broken rule and otherwise accepting the
 * same instance it was given. Each Validate overload throws on a null argument, tests top-level
 * versions, identifiers, counts and ranges, then walks every nested list entry, where a null entry
 * also rejects. String checks go through Matches, which rejects null or over-long values before
 * running one of the shared patterns. The patterns end in \z, so a trailing newline never matches.
 * The internal helpers let other code in the assembly reuse some of these rules with the same
 * length caps.
 */
using System.Text.RegularExpressions;
using ValvoNix.Connect.Contracts;
using ValvoNix.Connect.Contracts.Config;
using ValvoNix.Connect.Contracts.Errors;
using ValvoNix.Connect.Contracts.Health;
using ValvoNix.Connect.Contracts.Notices;
using ValvoNix.Connect.Contracts.Trust;
using ValvoNix.Connect.Contracts.Updates;
using ValvoNix.Connect.Core.Updates;

namespace ValvoNix.Connect.Core.Validation;

public static class StructuralValidator
{
    /// <summary>
    /// Lowercase letters and digits in runs joined by single hyphens, so "eu-west-1" passes while
    /// "-a", "a--b" and "A" fail; KeyId uses the same rule.
    /// </summary>
    private static readonly Regex Identifier = Pattern("^[a-z0-9]+(?:-[a-z0-9]+)*\\z");
    private static readonly Regex KeyId = Pattern("^[a-z0-9]+(?:-[a-z0-9]+)*\\z");
    private static readonly Regex AppId =
        Pattern("^[a-z][a-z0-9]*(?:\\.[a-z][a-z0-9]*)+\\z");
    /// <summary>
    /// An https origin only: lowercase host labels of 1 to 63 characters with no hyphen at either
    /// end, at least two labels, and an optional port from 1 to 99999 with no leading zero; no
    /// path, query or trailing slash.
    /// </summary>
    private static readonly Regex Origin = Pattern(
        "^https://[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?" +
        "(?:\\.[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?)+(?::[1-9][0-9]{0,4})?\\z");
    private static readonly Regex HealthPath = Pattern("^(?:/[A-Za-z0-9._~-]+)+\\z");
    /// <summary>
    /// An endpoint that declares OriginSlots must have an origin starting with this exact text,
    /// compared ordinally.
    /// </summary>
    internal const string SlotPrefix = "https://s000-";

    /// <summary>
    /// The Origin host and port rule, then an optional path and a final segment with at least one
    /// character before ".jws"; queries and fragments never match.
    /// </summary>
    private static readonly Regex BootstrapUrl = Pattern(
        "^https://[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?" +
        "(?:\\.[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?)+(?::[1-9][0-9]{0,4})?" +
        "(?:/[A-Za-z0-9._~-]+)*/[A-Za-z0-9._~-]+\\.jws\\z");
    /// <summary>
    /// The same host and port rule, but at least one path segment is required, so a bare origin
    /// fails.
    /// </summary>
    private static readonly Regex PackageUrl = Pattern(
        "^https://[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?" +
        "(?:\\.[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?)+(?::[1-9][0-9]{0,4})?" +
        "(?:/[A-Za-z0-9._~-]+)+\\z");
    /// <summary>
    /// Starts with /en or /fa and allows up to seven more segments that cannot begin with a dot,
    /// which excludes "." and "..", plus one optional trailing slash.
    /// </summary>
    private static readonly Regex NoticePath = Pattern(
        "^/(?:en|fa)(?:/[A-Za-z0-9_~-][A-Za-z0-9._~-]*){0,7}/?\\z");
    /// <summary>
    /// Exactly 64 lowercase hex digits; an uppercase digest fails.
    /// </summary>
    private static readonly Regex Sha256Hex = Pattern("^[0-9a-f]{64}\\z");
    /// <summary>
    /// 43 unpadded base64url characters, the length of a 32-byte coordinate (256 bits need 43
    /// six-bit characters, 258 bits); the last character is limited to those whose two low bits are
    /// zero, so those two surplus bits are zero.
    /// </summary>
    private static readonly Regex Coordinate = Pattern("^[A-Za-z0-9_-]{42}[AEIMQUYcgkosw048]\\z");
    public static VerificationResult<EndpointConfig> Validate(EndpointConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        // Top-level gate: schema 1, a dotted lowercase AppId such as "com.app" of at most 100
        // characters, positive root, epoch and version numbers, 1 to 10 endpoints, 2 to 10
        // bootstrap sources and resolver timings inside ValidPolicy's ranges.
        if (config.SchemaVersion != 1 || !Matches(AppId, config.AppId, 100) ||
            config.RootVersion < 1 || config.ConfigEpoch < 1 || config.ConfigVersion < 1 ||
            config.Endpoints is null ||
            config.Endpoints.Count is < 1 or > 10 ||
            config.BootstrapSources is null ||
            config.BootstrapSources.Count is < 2 or > 10 ||
            config.ResolverPolicy is null || !ValidPolicy(config.ResolverPolicy)) return Reject<EndpointConfig>();
        foreach (EndpointDescriptor endpoint in config.Endpoints)
        {
            // OriginSlots is optional, but when present it must be 2 to 1000 and the origin must
            // begin with SlotPrefix. Since && binds tighter than ||, the last clause rejects a
            // Development-class endpoint only when the profile is Production.
            if (endpoint is null || !Matches(Identifier, endpoint.Id, 32) ||
                !Matches(Origin, endpoint.Origin, 270) ||
                !Matches(HealthPath, endpoint.HealthPath, 128) ||
                endpoint.OriginSlots is { } slots &&
                (slots is < 2 or > 1000 ||
                    !endpoint.Origin.StartsWith(SlotPrefix, StringComparison.Ordinal)) ||
                endpoint.Priority is < 0 or > 100 ||
                endpoint.MaxMode == ServiceMode.Maintenance ||
                !Matches(Identifier, endpoint.EnvironmentId, 32) ||
                !Matches(Identifier, endpoint.DataRealmId, 32) ||
                !Matches(Identifier, endpoint.AuthProfileId, 32) ||
                config.Profile == ConfigProfile.Production &&
                    endpoint.Class == EndpointClass.Development)
                return Reject<EndpointConfig>();
        }
        foreach (BootstrapSource source in config.BootstrapSources)
        {
            // URLs are matched on OriginalString, the text as supplied, rather than Uri's
            // canonical form; a Production config may not list a Development-scope source.
            if (source is null || !Matches(Identifier, source.Id, 32) ||
                !Matches(Identifier, source.ProviderGroup, 32) || source.Url is null ||
                !Matches(BootstrapUrl, source.Url.OriginalString, 512) ||
                config.Profile == ConfigProfile.Production &&
                    source.NetworkScope == NetworkScope.Development) return Reject<EndpointConfig>();
        }
        return VerificationResult<EndpointConfig>.Accept(config);
    }

    public static VerificationResult<RootPolicy> Validate(RootPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(policy);
        if (policy.SchemaVersion != 1 || !Matches(AppId, policy.AppId, 100) ||
            policy.RootVersion < 1 || policy.Threshold is < 1 or > 8 ||
            policy.RootKeys is null || policy.RootKeys.Count is < 1 or > 8 ||
            policy.Signers is null || policy.Signers.Count is < 1 or > 16) return Reject<RootPolicy>();
        foreach (RootKey key in policy.RootKeys)
        {
            // Root keys and signers share the KeyId format and must be EC P-256 keys; signers also
            // need a positive ConfigEpoch.
            if (key is null || !Matches(KeyId, key.Kid, 64) || !ValidJwk(key.PublicKey))
                return Reject<RootPolicy>();
        }
        foreach (SignerAuthorization signer in policy.Signers)
        {
            if (signer is null || !Matches(KeyId, signer.Kid, 64) ||
                !ValidJwk(signer.PublicKey) || signer.ConfigEpoch < 1)
                return Reject<RootPolicy>();
        }
        return VerificationResult<RootPolicy>.Accept(policy);
    }

    public static VerificationResult<AppHealthResponse> Validate(AppHealthResponse health)
    {
        ArgumentNullException.ThrowIfNull(health);
        // Ready must be exactly the opposite of Maintenance mode: Maintenance with Ready true
        // fails, and any other mode with Ready false fails. Only Normal mode also requires
        // AuthReady and WriteAuthorityHealthy.
        if (health.SchemaVersion != 1 || !Matches(AppId, health.AppId, 100) ||
            !Matches(Identifier, health.EnvironmentId, 32) ||
            !Matches(Identifier, health.DataRealmId, 32) ||
            !Matches(Identifier, health.DeploymentId, 32) ||
            health.ApiContractVersion is < 1 or > 1000 ||
            health.Mode == ServiceMode.Maintenance && health.Ready ||
            health.Mode != ServiceMode.Maintenance && !health.Ready ||
            health.Mode == ServiceMode.Normal &&
                (!health.AuthReady || !health.WriteAuthorityHealthy))
            return Reject<AppHealthResponse>();
        return VerificationResult<AppHealthResponse>.Accept(health);
    }

    public static VerificationResult<UpdateManifest> Validate(UpdateManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        if (manifest.SchemaVersion != 1 || !Matches(AppId, manifest.AppId, 100) ||
            manifest.ConfigEpoch < 1 || manifest.Packages is null ||
            manifest.Packages.Count is < 1 or > 8) return Reject<UpdateManifest>();
        foreach (UpdatePackage package in manifest.Packages)
        {
            // Sha256 may be null, but when given must be lowercase hex. URLs are compared by exact
            // OriginalString, so two identical entries fail the Distinct count while entries
            // differing only in path case count as separate.
            if (package is null || !Matches(Identifier, package.Platform, 32) ||
                package.Bytes is < 1 or > AppUpdate.MaxPackageBytes ||
                package.Sha256 is not null && !Matches(Sha256Hex, package.Sha256, 64) ||
                package.Urls is null || package.Urls.Count is < 1 or > 8 ||
                package.Urls.Any(url => url is null || !Matches(PackageUrl, url.OriginalString, 512)) ||
                package.Urls.Select(url => url.OriginalString).Distinct(StringComparer.Ordinal).Count() != package.Urls.Count)
                return Reject<UpdateManifest>();
        }
        return VerificationResult<UpdateManifest>.Accept(manifest);
    }

    public static VerificationResult<AppNotice> Validate(AppNotice notice)
    {
        ArgumentNullException.ThrowIfNull(notice);
        // Text limits are 80 for titles, 600 for bodies and 30 for action labels, counted by
        // ValidText; Action may be absent, but a present one needs a valid label and NoticePath.
        bool invalid = notice.SchemaVersion != 1 || !Matches(AppId, notice.AppId, 100) ||
            notice.ConfigEpoch < 1 || !Matches(Identifier, notice.NoticeId, 64) ||
            !ValidText(notice.Title, 80) || !ValidText(notice.Body, 600) ||
            notice.Action is { } action && (!ValidText(action.Label, 30) ||
                !Matches(NoticePath, action.Path, 128));
        // Platforms are checked only when everything else passed; a null list is accepted, while a
        // present one must hold 1 to 4 distinct identifiers.
        bool invalidPlatforms = invalid;
        if (!invalidPlatforms && notice.Platforms is { } platforms)
        {
            invalidPlatforms = platforms.Count is < 1 or > 4 ||
                platforms.Any(platform => !Matches(Identifier, platform, 32)) ||
                platforms.Distinct(StringComparer.Ordinal).Count() != platforms.Count;
        }
        return invalidPlatforms ? Reject<AppNotice>() : VerificationResult<AppNotice>.Accept(notice);
    }

    /// <summary>
    /// NonBacktracking keeps match time linear in input length, the five-second timeout still
    /// applies, and CultureInvariant keeps case handling independent of the current culture.
    /// </summary>
    internal static Regex Pattern(string pattern) =>
        new(pattern, RegexOptions.CultureInvariant | RegexOptions.NonBacktracking,
            TimeSpan.FromSeconds(5));

    internal static bool IsBootstrapUrl(Uri? url) =>
        url is not null && Matches(BootstrapUrl, url.OriginalString, 512);
    internal static bool IsNoticePath(string? value) => Matches(NoticePath, value, 128);
    internal static bool IsIdentifier(string? value) => Matches(Identifier, value, 32);

    /// <summary>
    /// Null or over-long input fails before the regex runs, so a pattern never sees more than
    /// maxLength characters.
    /// </summary>
    internal static bool Matches(Regex pattern, string? value, int maxLength) =>
        value is not null && value.Length <= maxLength && pattern.IsMatch(value);

    private static VerificationResult<T> Reject<T>() where T : class =>
        VerificationResult<T>.Reject(FailureReason.MalformedContract);

    /// <summary>
    /// En is required; Fa is optional but, when present, is held to the same limit.
    /// </summary>
    private static bool ValidText(LocalizedText? text, int maxLength) =>
        text is not null && ValidLength(text.En, maxLength) &&
            (text.Fa is null || ValidLength(text.Fa, maxLength));

    /// <summary>
    /// Counts characters with each surrogate pair as one: "a" followed by one emoji has Length 3,
    /// the loop finds one pair, and the count is 2. Null or empty text fails.
    /// </summary>
    private static bool ValidLength(string value, int maxLength)
    {
        if (string.IsNullOrEmpty(value)) return false;
        int pairs = 0;
        for (int index = 1; index < value.Length; index++)
            if (char.IsSurrogatePair(value[index - 1], value[index])) pairs++;
        return value.Length - pairs <= maxLength;
    }

    /// <summary>
    /// Passes only EC keys on P-256 whose X and Y both have the 43-character Coordinate form; the
    /// string comparisons are exact and case-sensitive.
    /// </summary>
    private static bool ValidJwk(PublicJwk key) =>
        key is not null && key.Kty == "EC" && key.Crv == "P-256" &&
        Matches(Coordinate, key.X, 43) && Matches(Coordinate, key.Y, 43);

    /// <summary>
    /// Every resolver timing must lie in its inclusive range; for example a 60-second refresh
    /// interval fails the 300 lower bound, and MaxStaleSeconds may reach 604,800 seconds, seven
    /// days.
    /// </summary>
    private static bool ValidPolicy(ResolverPolicy policy) =>
        policy.RefreshIntervalSeconds is >= 300 and <= 3600 &&
        policy.ConfigFetchBudgetSeconds is >= 2 and <= 30 &&
        policy.ProbeTimeoutSeconds is >= 1 and <= 10 &&
        policy.ProbeRoundBudgetSeconds is >= 2 and <= 30 &&
        policy.FailureThreshold is >= 1 and <= 5 &&
        policy.FailbackSuccessCount is >= 1 and <= 10 &&
        policy.StickinessSeconds is >= 0 and <= 3600 &&
        policy.CircuitOpenSeconds is >= 10 and <= 900 &&
        policy.MaxBackoffSeconds is >= 60 and <= 3600 &&
        policy.MaxStaleSeconds is >= 0 and <= 604_800;
}
