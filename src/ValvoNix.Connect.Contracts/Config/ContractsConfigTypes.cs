using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ValvoNix.Connect.Contracts.Config;

/// <summary>
/// Configuration rollout channel.
/// </summary>
[JsonConverter(typeof(global::ValvoNix.Connect.Contracts.Serialization.StrictJsonStringEnumConverter<ConfigChannel>))]
public enum ConfigChannel
{
    /// <summary>Staging channel.</summary>
    [JsonStringEnumMemberName("staging")]
    Staging,

    /// <summary>Production channel.</summary>
    [JsonStringEnumMemberName("production")]
    Production,
}

/// <summary>
/// Configuration profile that selects the correct root.
/// </summary>
[JsonConverter(typeof(global::ValvoNix.Connect.Contracts.Serialization.StrictJsonStringEnumConverter<ConfigProfile>))]
public enum ConfigProfile
{
    /// <summary>Public consumer root.</summary>
    [JsonStringEnumMemberName("consumer")]
    Consumer,

    /// <summary>Managed profile root.</summary>
    [JsonStringEnumMemberName("managed")]
    Managed,

    /// <summary>Public profile, reached only through public sources.</summary>
    [JsonStringEnumMemberName("public")]
    Public,

    /// <summary>Production profile; development endpoints and sources are refused.</summary>
    [JsonStringEnumMemberName("production")]
    Production,
}

/// <summary>
/// Endpoint topology class.
/// </summary>
[JsonConverter(typeof(global::ValvoNix.Connect.Contracts.Serialization.StrictJsonStringEnumConverter<EndpointClass>))]
public enum EndpointClass
{
    /// <summary>Global public endpoint.</summary>
    [JsonStringEnumMemberName("global")]
    Global,

    /// <summary>Iran public endpoint.</summary>
    [JsonStringEnumMemberName("iran")]
    Iran,

    /// <summary>Preview/sandbox intranet endpoint.</summary>
    [JsonStringEnumMemberName("intranet")]
    Intranet,

    /// <summary>Development endpoint, refused in production.</summary>
    [JsonStringEnumMemberName("development")]
    Development,

    /// <summary>Managed-network endpoint.</summary>
    [JsonStringEnumMemberName("managed")]
    Managed,

    /// <summary>Main configuration host, never DNS-filtered.</summary>
    [JsonStringEnumMemberName("configuration-main")]
    ConfigurationMain,
}

/// <summary>
/// Allowed endpoint target reachability.
/// </summary>
[JsonConverter(typeof(global::ValvoNix.Connect.Contracts.Serialization.StrictJsonStringEnumConverter<NetworkScope>))]
public enum NetworkScope
{
    /// <summary>Public Internet origin.</summary>
    [JsonStringEnumMemberName("public")]
    Public,

    /// <summary>Intranet or VPN-only origin.</summary>
    [JsonStringEnumMemberName("managed")]
    Managed,

    /// <summary>Development-only source, refused in production.</summary>
    [JsonStringEnumMemberName("development")]
    Development,

    /// <summary>Private-network source, refused in the public profile.</summary>
    [JsonStringEnumMemberName("private")]
    Private,
}

/// <summary>
/// Runtime endpoint-resolution policy.
/// </summary>
public sealed record ResolverPolicy
{
    /// <summary>
    /// Normal foreground refresh age in seconds.
    /// </summary>
    public required int RefreshIntervalSeconds { get; init; }

    /// <summary>
    /// Maximum foreground delay for config fetch inside one resolution.
    /// </summary>
    public required int ConfigFetchBudgetSeconds { get; init; }

    /// <summary>
    /// Caller-supplied probe timeout in seconds.
    /// </summary>
    public required int ProbeTimeoutSeconds { get; init; }

    /// <summary>
    /// Maximum elapsed time for one probe round in seconds.
    /// </summary>
    public required int ProbeRoundBudgetSeconds { get; init; }

    /// <summary>
    /// Consecutive failures required before downranking an endpoint.
    /// </summary>
    public required int FailureThreshold { get; init; }

    /// <summary>
    /// Consecutive probe successes required before failing back.
    /// </summary>
    public required int FailbackSuccessCount { get; init; }

    /// <summary>
    /// Stickiness duration in seconds.
    /// </summary>
    public required int StickinessSeconds { get; init; }

    /// <summary>
    /// Circuit-open duration in seconds.
    /// </summary>
    public required int CircuitOpenSeconds { get; init; }

    /// <summary>
    /// Maximum probe backoff in seconds.
    /// </summary>
    public required int MaxBackoffSeconds { get; init; }

    /// <summary>
    /// Maximum age in seconds for an expired last-known-good snapshot.
    /// </summary>
    public required int MaxStaleSeconds { get; init; }
}

/// <summary>
/// One machine endpoint published in a configuration payload.
/// </summary>
public sealed record EndpointDescriptor
{
    /// <summary>
    /// Endpoint operator identifier.
    /// </summary>
    public required string Id { get; init; }

    /// <summary>
    /// Endpoint topology class.
    /// </summary>
    public required EndpointClass Class { get; init; }

    /// <summary>
    /// Canonical HTTPS origin without path, query, fragment, or trailing slash.
    /// </summary>
    public required string Origin { get; init; }

    /// <summary>
    /// Canonical health path starting with "/".
    /// </summary>
    public required string HealthPath { get; init; }

    /// <summary>
    /// Operator tie-breaker. Lower values sort first.
    /// </summary>
    public required int Priority { get; init; }

    /// <summary>
    /// Whether this endpoint is selectable.
    /// </summary>
    public required bool Enabled { get; init; }

    /// <summary>
    /// Declared environment identifier.
    /// </summary>
    public required string EnvironmentId { get; init; }

    /// <summary>
    /// Declared data-realm identifier.
    /// </summary>
    public required string DataRealmId { get; init; }

    /// <summary>
    /// Declared authentication-profile identifier.
    /// </summary>
    public required string AuthProfileId { get; init; }

    /// <summary>
    /// Maximum mode this endpoint may self-report.
    /// </summary>
    public required ServiceMode MaxMode { get; init; }

    /// <summary>
    /// Optional operator anti-affinity slot.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? OriginSlots { get; init; }
}

/// <summary>
/// Signed configuration payload distributed through bootstrap sources.
/// </summary>
public sealed record EndpointConfig
{
    /// <summary>
    /// Endpoint-configuration payload schema version.
    /// </summary>
    public required int SchemaVersion { get; init; }

    /// <summary>
    /// Experiment/application identifier.
    /// </summary>
    public required string AppId { get; init; }

    /// <summary>
    /// Public consumer or managed profile.
    /// </summary>
    public required ConfigProfile Profile { get; init; }

    /// <summary>
    /// Rollout channel.
    /// </summary>
    public required ConfigChannel Channel { get; init; }

    /// <summary>
    /// Trust-root version.
    /// </summary>
    public required int RootVersion { get; init; }

    /// <summary>
    /// Monotonic emergency epoch.
    /// </summary>
    public required int ConfigEpoch { get; init; }

    /// <summary>
    /// Monotonic payload version.
    /// </summary>
    public required int ConfigVersion { get; init; }

    /// <summary>
    /// RFC3339 issuance timestamp.
    /// </summary>
    public required System.DateTimeOffset IssuedAt { get; init; }

    /// <summary>
    /// RFC3339 UTC start of validity.
    /// </summary>
    public required System.DateTimeOffset NotBefore { get; init; }

    /// <summary>
    /// RFC3339 UTC end of validity.
    /// </summary>
    public required System.DateTimeOffset ExpiresAt { get; init; }

    /// <summary>
    /// Minimum supported client version.
    /// </summary>
    public required AppVersion MinSupportedAppVersion { get; init; }

    /// <summary>
    /// Minimum recommended client version.
    /// </summary>
    public required AppVersion MinRecommendedAppVersion { get; init; }

    /// <summary>
    /// Non-empty endpoint descriptor list.
    /// </summary>
    public required IReadOnlyList<EndpointDescriptor> Endpoints { get; init; }

    /// <summary>
    /// Non-empty bootstrap-source list.
    /// </summary>
    public required IReadOnlyList<BootstrapSource> BootstrapSources { get; init; }

    /// <summary>
    /// Runtime resolver policy.
    /// </summary>
    public required ResolverPolicy ResolverPolicy { get; init; }
}
