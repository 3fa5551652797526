using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using ValvoNix.Connect.Contracts.Config;
using ValvoNix.Connect.Contracts.Health;
using ValvoNix.Connect.Contracts.Notices;
using ValvoNix.Connect.Contracts.Trust;
using ValvoNix.Connect.Contracts.Updates;

namespace ValvoNix.Connect.Contracts.Serialization;

/// <summary>
/// System.Text.Json contract metadata for trust, config, health, update, and notice messages.
/// </summary>
[JsonSourceGenerationOptions(
    AllowDuplicateProperties = false,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    RespectNullableAnnotations = true,
    RespectRequiredConstructorParameters = true,
    MaxDepth = 16,
    Converters = [typeof(UtcTimestampJsonConverter)]
)]
[JsonSerializable(typeof(EndpointConfig))]
[JsonSerializable(typeof(RootPolicy))]
[JsonSerializable(typeof(AppHealthResponse))]
[JsonSerializable(typeof(RecoveryBundle))]
[JsonSerializable(typeof(UpdateManifest))]
[JsonSerializable(typeof(AppNotice))]
public sealed partial class ContractsJsonContext;
