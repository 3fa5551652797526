using System.Text.Json.Serialization;
using ValvoNix.Connect.Contracts.Config;

namespace ValvoNix.Connect.Core.Auth;

/// <summary>
/// Wire document for schema <c>auth_profiles.schema.json</c>
/// — Field Contract 3.3.10 (<c>schemaVersion</c>, <c>channel</c>, <c>profile</c>,
/// <c>authProfiles</c>는 schema가 required로 강제하는 키).
/// </summary>
internal sealed record AuthProfilesDocument
{
    /// <summary>schema 버전 정수 — 현재 1만 지원한다.</summary>
    [JsonRequired]
    public required int SchemaVersion { get; init; }

    /// <summary>설정이 선언한 channel — 로드 컨텍스트와 대조한다.</summary>
    [JsonRequired]
    public required ConfigChannel Channel { get; init; }

    /// <summary>설정이 선언한 profile.</summary>
    [JsonRequired]
    public required ConfigProfile Profile { get; init; }

    /// <summary>이름 있는 authorization server 목록(1..8).</summary>
    [JsonRequired]
    public required IReadOnlyList<AuthProfileEntry> AuthProfiles { get; init; }
}

/// <summary>
/// One <c>authProfiles[]</c> item — Field Contract 3.3.10 (schema
/// <c>#/$defs/authProfile</c>, 모든 키 required + additionalProperties false).
/// </summary>
internal sealed record AuthProfileEntry
{
    /// <summary>catalog id(영문자로 시작, 최대 32자).</summary>
    [JsonRequired]
    public required string Id { get; init; }

    /// <summary>https pinned issuer.</summary>
    [JsonRequired]
    public required string Issuer { get; init; }

    /// <summary>OAuth Client ID(printable ASCII 1..128 — 비밀 아님, 3.3.10).</summary>
    [JsonRequired]
    public required string ClientId { get; init; }

    /// <summary>appId로 시작하는 redirect URI.</summary>
    [JsonRequired]
    public required string RedirectUri { get; init; }

    /// <summary>요청할 scope 목록(최소 <c>openid</c>, 1..16).</summary>
    [JsonRequired]
    public required IReadOnlyList<string> Scopes { get; init; }
}
