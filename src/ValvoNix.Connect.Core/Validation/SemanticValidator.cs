/*
 * Applies cross-field rules to endpoint configs, update manifests and app notices. Every rejection
 * uses FailureReason.Schema, and accepted input is returned as passed. Configs get checks on time
 * and version order, unique canonical origins in one data realm, and bootstrap sources from at
 * least two provider groups. Notices get a shorter lifetime cap and checks on every string shown
 * to the user.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Globalization;
using ValvoNix.Connect.Core.Trust;
using ValvoNix.Connect.Contracts.Config;
using ValvoNix.Connect.Contracts.Errors;
using ValvoNix.Connect.Contracts.Notices;
using ValvoNix.Connect.Contracts.Serialization;
using ValvoNix.Connect.Contracts.Updates;

namespace ValvoNix.Connect.Core.Validation;

public sealed class SemanticValidator
{
    internal static readonly TimeSpan MaxArtifactLifetime = TimeSpan.FromDays(90);
    internal static readonly TimeSpan MaxNoticeLifetime = TimeSpan.FromDays(30);

    public static VerificationResult<EndpointConfig> Validate(EndpointConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);

        // Times must satisfy IssuedAt <= NotBefore < ExpiresAt, with the whole span at most 90
        // days. For example, issued on day 0 with expiry on day 91 is 91 days and fails. The
        // recommended version may not sit below the supported floor, and the probe round budget
        // must cover at least one probe timeout.
        if (config.NotBefore < config.IssuedAt || config.ExpiresAt <= config.NotBefore ||
            (config.ExpiresAt - config.IssuedAt) > MaxArtifactLifetime || config.MinRecommendedAppVersion < config.MinSupportedAppVersion ||
            config.ResolverPolicy.ProbeRoundBudgetSeconds < config.ResolverPolicy.ProbeTimeoutSeconds) {
            return Reject();
        }

        var ids = new HashSet<string>(StringComparer.Ordinal);
        var origins = new HashSet<string>(StringComparer.Ordinal);
        var dataRealm = config.Endpoints[0].DataRealmId;
        var hasEnabledEndpoint = false;
        foreach (var endpoint in config.Endpoints) {
            // Ids and origins must be unique under ordinal comparison, every endpoint must share
            // the first endpoint's data realm, and health paths may not contain "." or ".."
            // segments.
            if (!ids.Add(endpoint.Id) || !origins.Add(endpoint.Origin) || endpoint.DataRealmId != dataRealm ||
                !IsCanonicalOrigin(endpoint.Origin) ||
                endpoint.HealthPath.Split('/').Any(static segment => segment is "." or "..")) {
                return Reject();
            }
            hasEnabledEndpoint |= endpoint.Enabled;
        }
        // At least one enabled endpoint means ConfigVerifier's allowed-origin set is never empty.
        if (!hasEnabledEndpoint) {
            return Reject();
        }
        var sourceIds = new HashSet<string>(StringComparer.Ordinal);
        var sourceUrls = new HashSet<string>(StringComparer.Ordinal);
        var providerGroups = new HashSet<string>(StringComparer.Ordinal);
        foreach (var source in config.BootstrapSources) {
            // URLs are de-duplicated by the string as written, not by a normalized form.
            if (!sourceIds.Add(source.Id) || !sourceUrls.Add(source.Url.OriginalString)) {
                return Reject();
            }
            providerGroups.Add(source.ProviderGroup);
        }
        if (providerGroups.Count < 2) {
            return Reject();
        }
        return VerificationResult<EndpointConfig>.Accept(config);
    }

    private static bool IsCanonicalOrigin(string origin)
    {
        Uri uri;
        if (!Uri.TryCreate(origin, UriKind.Absolute, out uri!) ||
            uri.Scheme != Uri.UriSchemeHttps ||
            uri.UserInfo.Length != 0 ||
            uri.AbsolutePath != "/" ||
            uri.Query.Length != 0 ||
            uri.Fragment.Length != 0 ||
            System.Net.IPAddress.TryParse(uri.Host, out _)) {
            return false;
        }

        try {
            // GetAscii converts an internationalized host to its ASCII form and throws
            // ArgumentException for names it cannot map.
            var ascii = new IdnMapping().GetAscii(uri.Host);
            return origin == $"https://{ascii}{(uri.IsDefaultPort ? "" : $":{uri.Port}")}";
        }
        catch (ArgumentException) {
            return false;
        }
    }

    public static VerificationResult<UpdateManifest> Validate(UpdateManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        var invalid = VerificationResult<UpdateManifest>.Reject(FailureReason.Schema);
        if (manifest.ExpiresAt <= manifest.IssuedAt || manifest.ExpiresAt - manifest.IssuedAt > MaxArtifactLifetime) {
            return invalid;
        }
        var platforms = new HashSet<string>(StringComparer.Ordinal);
        foreach (var package in manifest.Packages) {
            // Each platform may appear once, and size and hash must be both present or both
            // absent.
            if (!platforms.Add(package.Platform) || package.Bytes is not null != package.Sha256 is not null) {
                return invalid;
            }
            var metadata = package.Sha256 is not null;
            // Android packages must carry size and hash, while Windows x64, Windows x86 and
            // AndroidBazaar packages must carry neither.
            if (package.Platform == UpdatePlatforms.Android && !metadata || package.Platform is UpdatePlatforms.WindowsX64 or UpdatePlatforms.WindowsX86 or UpdatePlatforms.AndroidBazaar && metadata) {
                return invalid;
            }
        }
        return VerificationResult<UpdateManifest>.Accept(manifest);
    }

    public static VerificationResult<AppNotice> Validate(AppNotice notice)
    {
        ArgumentNullException.ThrowIfNull(notice);
        // Only the body may contain line feeds; the optional action label is checked only when
        // present.
        if (notice.ExpiresAt <= notice.IssuedAt || notice.ExpiresAt - notice.IssuedAt > MaxNoticeLifetime ||
            !IsDisplayText(notice.Title, allowLineFeed: false) || !IsDisplayText(notice.Body, allowLineFeed: true) ||
            notice.Action is { } action && !IsDisplayText(action.Label, allowLineFeed: false)) {
            return VerificationResult<AppNotice>.Reject(FailureReason.Schema);
        }
        return VerificationResult<AppNotice>.Accept(notice);
    }

    private static bool IsDisplayText(LocalizedText text, bool allowLineFeed)
        => IsDisplayText(text.En, allowLineFeed) && (text.Fa is null || IsDisplayText(text.Fa, allowLineFeed));

    /// <summary>
    /// Walks the string rune by rune. An unpaired surrogate fails, and a non-BMP rune moves the
    /// index past its second UTF-16 unit. Control, format, separator, private-use and unassigned
    /// runes fail unless they are an allowed line feed or one of the listed code points. Nonspacing
    /// marks, whitespace and the listed fill code points are skipped. The text passes only if some
    /// other rune was seen, so empty or all-blank text fails.
    /// </summary>
    private static bool IsDisplayText(string text, bool allowLineFeed)
    {
        var sawVisible = false;
        for (var index = 0; index < text.Length; index++) {
            if (!Rune.TryGetRuneAt(text, index, out var rune)) {
                return false;
            }
            if (!rune.IsBmp) {
                index++;
            }
            if (Rune.GetUnicodeCategory(rune) is UnicodeCategory.NonSpacingMark) {
                continue;
            }
            if (Rune.GetUnicodeCategory(rune) is UnicodeCategory.Control or UnicodeCategory.Format or
                UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator or UnicodeCategory.Surrogate or
                UnicodeCategory.PrivateUse or UnicodeCategory.OtherNotAssigned) {
                if (allowLineFeed && rune.Value == '\n') {
                    continue;
                }
                if (rune.Value is 0x200c or >= 0x200e and <= 0x200f) {
                    continue;
                }
                return false;
            }
            if (Rune.IsWhiteSpace(rune) || rune.Value is 0x3164 or 0x2800 or 0xFFA0 or 0x115F or 0x1160)
                continue;
            sawVisible = true;
        }
        return sawVisible;
    }

    private static VerificationResult<EndpointConfig> Reject()
        => VerificationResult<EndpointConfig>.Reject(FailureReason.Schema);
}
