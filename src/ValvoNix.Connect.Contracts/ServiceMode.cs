using System.Text.Json.Serialization;

namespace ValvoNix.Connect.Contracts;

/// <summary>
/// Service capability mode used by endpoints and clients.
/// </summary>
[JsonConverter(typeof(global::ValvoNix.Connect.Contracts.Serialization.StrictJsonStringEnumConverter<ServiceMode>))]
public enum ServiceMode
{
    /// <summary>All client write paths may be exercised.</summary>
    [JsonStringEnumMemberName("full")]
    Full,

    /// <summary>Mutating paths return read_only without state changes.</summary>
    [JsonStringEnumMemberName("read-only")]
    ReadOnly,

    /// <summary>Candidate is healthy but cannot serve commerce traffic.</summary>
    [JsonStringEnumMemberName("unavailable")]
    Unavailable,

    /// <summary>Healthy endpoint serving normally.</summary>
    [JsonStringEnumMemberName("normal")]
    Normal,

    /// <summary>Endpoint in maintenance: reachable, not ready.</summary>
    [JsonStringEnumMemberName("maintenance")]
    Maintenance,

    /// <summary>Endpoint degraded; never selected.</summary>
    [JsonStringEnumMemberName("degraded")]
    Degraded,

    /// <summary>Direct exposure serving the API only.</summary>
    [JsonStringEnumMemberName("api")]
    Api,

    /// <summary>Direct exposure serving the API and the portal pages.</summary>
    [JsonStringEnumMemberName("both")]
    Both,

    /// <summary>Direct exposure serving the portal pages only.</summary>
    [JsonStringEnumMemberName("portal-pages")]
    PortalPages,
}
