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
}
