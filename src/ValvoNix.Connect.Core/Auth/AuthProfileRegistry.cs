using System.Collections.Frozen;
using System.Linq;
using System.Text.RegularExpressions;
using ValvoNix.Connect.Contracts.Config;
using ValvoNix.Connect.Contracts.Errors;
using ValvoNix.Connect.Core.Trust;
using ValvoNix.Connect.Core.Validation;

namespace ValvoNix.Connect.Core.Auth;

/// <summary>
/// Cached, validated, immutable view over <c>auth_profiles.json</c>
/// — Field Contract 3.3.10 (wire: <c>data/json-schemas/auth_profiles.schema.json</c>).
/// </summary>
/// <remarks>
/// 검증 경계는 <b>fail-closed</b>다. 형식·의미 실패는 닫힌 코드 <c>E_CONF_SIGNATURE</c>,
/// channel/profile 불일치는 partition mismatch로 거부한다.
/// <list type="bullet">
/// <item>JSON parse → schema → channel/profile → profile별 semantic.</item>
/// <item>네트워크 없음 — 원격 OIDC discovery/JWKS는 채택하지 않는다.</item>
/// </list>
/// 이 registry는 호출자의 배열을 복사하고 frozen set으로 바꾼 순수 상태다.
/// </remarks>
public sealed class AuthProfileRegistry
{
    /// <summary>지원하는 schema 버전 — 알 수 없으면 거부.</summary>
    private const int SupportedSchemaVersion = 1;

    /// <summary>profile 최대 개수.</summary>
    private const int MaxProfiles = 8;

    /// <summary>profile당 scope 최대 개수.</summary>
    private const int MaxScopes = 16;

    /// <summary>OIDC 최소 scope.</summary>
    private const string OpenIdScope = "openid";

    /// <summary>Pinned HTTPS issuer the host may legitimately talk to — 3.3.10.</summary>
    private static readonly Regex Issuer = StructuralValidator.Pattern(
        @"^https://[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?(?:\.[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?)*\.[a-z](?:[a-z0-9-]{0,61}[a-z0-9])?(?::[1-9][0-9]{0,4})?(?:/[A-Za-z0-9._~-]+)*\z");

    /// <summary>
    /// OAuth client identifier — printable ASCII 1..128. Not a secret (문서 주석).
    /// </summary>
    private static readonly Regex ClientId = StructuralValidator.Pattern(@"^[\x21-\x7E]{1,128}\z");

    /// <summary>
    /// Requested OAuth scope — printable ASCII (no space; scopes are
    /// space-delimited), 1..64.
    /// </summary>
    private static readonly Regex Scope = StructuralValidator.Pattern(@"^[\x21\x23-\x5B\x5D-\x7E]{1,64}\z");

    /// <summary>
    /// 우리가 소유한 redirect의 appId 뒤 부분 — <c>:</c> 다음 하나 이상의 path segment.
    /// </summary>
    private static readonly Regex RedirectPath =
        StructuralValidator.Pattern(@"^:(?:/[A-Za-z0-9._~-]+)+\z");

    private readonly FrozenDictionary<string, AuthProfile> _profiles;

    private AuthProfileRegistry(Dictionary<string, AuthProfile> profiles)
    {
        _profiles = profiles.ToFrozenDictionary(StringComparer.Ordinal);
        // Ids comes from the same frozen keys, so every id it lists succeeds in TryGet.
        Ids = _profiles.Keys.ToFrozenSet(StringComparer.Ordinal);
    }

    /// <summary>Configured profile ids — 길이·형식까지 검증된 것만.</summary>
    public IReadOnlySet<string> Ids { get; private init; }

    /// <summary>profile id로 조회한다 — 미구성이면 <c>false</c> + null(fail closed).</summary>
    public bool TryGet(string id, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out AuthProfile? profile)
        => _profiles.TryGetValue(id, out profile);

    /// <summary>
    /// <c>auth_profiles.json</c> 원바이트를 받아, schema → channel/profile → semantic 순으로
    /// 검증한다.
    /// </summary>
    /// <param name="json">검증 대상 원바이트(변형하지 않는다).</param>
    /// <param name="appId">호출 앱 id — redirect 소유권 판정의 base.</param>
    /// <param name="channel">로드 컨텍스트의 configured channel(비교 기준).</param>
    /// <param name="profile">로드 컨텍스트의 configured profile(비교 기준).</param>
    /// <returns>OK면 불변 registry, 실패면 거부 사유.</returns>
    public static VerificationResult<AuthProfileRegistry> Parse(
        ReadOnlySpan<byte> json,
        string appId,
        ConfigChannel channel,
        ConfigProfile profile)
    {
        // An empty appId is refused by throwing, not by rejection, because an empty prefix would
        // let StartsWith accept any redirect URI.
        ArgumentException.ThrowIfNullOrEmpty(appId);
        var document = PayloadParser.Parse(json, AuthProfileJsonContext.Default.AuthProfilesDocument);
        if (!document.IsAccepted)
        {
            // The parser's own failure reason is passed on unchanged.
            return Reject(document.Failure!.Value);
        }

        var value = document.Value!;
        // The version must equal 1 exactly. A null or empty profile list, or one over 8 entries
        // (e.g. 9), is rejected with the same closed code.
        if (value.SchemaVersion != SupportedSchemaVersion
            || value.AuthProfiles is not { } entries
            || entries.Count is <1 or >MaxProfiles)
        {
            return Reject(FailureReason.ConfigSignature);
        }

        // Checked only after the version and count checks, so a malformed file reports
        // ConfigSignature rather than PartitionMismatch.
        if (value.Channel != channel || value.Profile != profile)
        {
            return Reject(FailureReason.PartitionMismatch);
        }

        // Ordinal like the registry keys, so TryAdd treats only an exactly equal id as a duplicate
        // and rejects it; "Main" and "main" can both appear.
        var built = new Dictionary<string, AuthProfile>(StringComparer.Ordinal);
        // Any single bad entry rejects the whole file, so no partial registry is built. With appId
        // "com.example.app", the redirect "com.example.app:/oauth/cb" passes, but
        // "com.example.app.x:/cb" fails because the text after the prefix must begin with ':'. Uri
        // parsing runs only after the pattern checks pass.
        foreach (var entry in entries)
        {
            // schema가 못 지키는 부분을 닫는다: id 유일성은 아래가 강제한다.
            if (entry is null
                || !StructuralValidator.IsIdentifier(entry.Id)
                || !StructuralValidator.Matches(Issuer, entry.Issuer, 512)
                || !StructuralValidator.Matches(ClientId, entry.ClientId, 128)
                || !IsRedirect(entry.RedirectUri, appId)
                || !AreScopes(entry.Scopes)
                || !(Uri.TryCreate(entry.Issuer, UriKind.Absolute, out var issuer)
                     && Uri.TryCreate(entry.RedirectUri, UriKind.Absolute, out var redirect))
                || !built.TryAdd(entry.Id, new AuthProfile(
                    entry.Id, issuer, entry.ClientId, redirect, [.. entry.Scopes])))
            {
                return Reject(FailureReason.ConfigSignature);
            }
        }

        // Reached only when every entry was added, so the registry always holds 1..8 profiles.
        return VerificationResult<AuthProfileRegistry>.Accept(new AuthProfileRegistry(built));
    }

    /// <summary>
    /// redirect는 appId로 시작하고, 그 뒤가 <c>:</c>와 하나 이상의 <c>/</c> path segment로
    /// 끝나야 한다(최대 256자).
    /// </summary>
    private static bool IsRedirect(string redirectUri, string appId)
        => redirectUri.Length <= 256
            && redirectUri.StartsWith(appId, StringComparison.Ordinal)
            && RedirectPath.IsMatch(redirectUri.AsSpan(appId.Length));

    /// <summary>scope 집합 — 최소 <c>openid</c>, 중복·허용 밖 값 없음.</summary>
    private static bool AreScopes(IReadOnlyList<string> scopes)
        => scopes.Count is >=1 and <=MaxScopes
            && scopes.Contains(OpenIdScope, StringComparer.Ordinal)
            && scopes.All(scope => StructuralValidator.Matches(Scope, scope, 64))
            && scopes.Distinct(StringComparer.Ordinal).Count() == scopes.Count;

    private static VerificationResult<AuthProfileRegistry> Reject(FailureReason reason)
        => VerificationResult<AuthProfileRegistry>.Reject(reason);
}
