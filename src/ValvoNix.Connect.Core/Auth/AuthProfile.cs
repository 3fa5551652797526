namespace ValvoNix.Connect.Core.Auth;

/// <summary>
/// One named authorization-server configuration.
/// </summary>
/// <remarks>
/// Client ID는 비밀이 아니다: validate 전용 configuration도 같은 Client ID로
/// loopback 로그인을 수행한다. 우리가 소유하는 redirect는 exact equality가 아니라
/// appId prefix match로 판정한다. Secret을
/// 둘 곳이 없는 설계(client_secret 키 부재)가 3.3.5의 "public source에 비밀 미보관"을
/// 구조로 만족한다.
/// </remarks>
public sealed record AuthProfile
{
    public AuthProfile(string Id, Uri Issuer, string ClientId, Uri RedirectUri,
        IReadOnlyList<string> Scopes)
    {
        this.Id = Id;
        this.Issuer = Issuer;
        this.ClientId = ClientId;
        this.RedirectUri = RedirectUri;
        this.Scopes = Scopes;
    }

    /// <summary>catalog id(영문자로 시작, 최대 32).</summary>
    public string Id { get; init; }

    /// <summary>OAuth issuer.</summary>
    public Uri Issuer { get; init; }

    /// <summary>OAuth Client ID(비밀 아님 — 문서 주석 참조).</summary>
    public string ClientId { get; init; }

    /// <summary>Loopback redirect URI.</summary>
    public Uri RedirectUri { get; init; }

    /// <summary>요청 scope — SSO에 필요한 openid를 포함한 작은 집합(1..16, 중복 없음).</summary>
    public IReadOnlyList<string> Scopes { get; init; }

    /// <summary>모든 값을 순서대로 꺼낸다.</summary>
    public void Deconstruct(out string Id, out Uri Issuer, out string ClientId, out Uri RedirectUri,
        out IReadOnlyList<string> Scopes)
    {
        Id = this.Id;
        Issuer = this.Issuer;
        ClientId = this.ClientId;
        RedirectUri = this.RedirectUri;
        Scopes = this.Scopes;
    }
}
