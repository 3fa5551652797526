/*
 * Records for an update manifest for one app and channel, with a validity window, a config epoch
 * and downloadable packages per platform and version.
 */
using System.Text.Json.Serialization;
using ValvoNix.Connect.Contracts.Config;

namespace ValvoNix.Connect.Contracts.Updates;

public sealed record UpdatePackage
{
    public required string Platform { get; init; }
    public required AppVersion Version { get; init; }
    /// <summary>
    /// Bytes and Sha256 may be null; the serializer then leaves them out of the JSON rather than
    /// writing null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? Bytes { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Sha256 { get; init; }
    /// <summary>
    /// Several URLs may point at the same package.
    /// </summary>
    public required IReadOnlyList<Uri> Urls { get; init; }
}

public sealed record UpdateManifest
{
    public required int SchemaVersion { get; init; }
    public required string AppId { get; init; }
    public required ConfigChannel Channel { get; init; }
    public required int ConfigEpoch { get; init; }
    public required DateTimeOffset IssuedAt { get; init; }
    public required DateTimeOffset ExpiresAt { get; init; }
    public required IReadOnlyList<UpdatePackage> Packages { get; init; }
}
