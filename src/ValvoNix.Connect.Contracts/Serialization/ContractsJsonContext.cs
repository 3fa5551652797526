using System.Text.Json;
using System.Text.Json.Serialization;
using ValvoNix.Connect.Contracts.Config;
using ValvoNix.Connect.Contracts.Health;
using ValvoNix.Connect.Contracts.Notices;
using ValvoNix.Connect.Contracts.Support;
using ValvoNix.Connect.Contracts.Trust;
using ValvoNix.Connect.Contracts.Updates;

namespace ValvoNix.Connect.Contracts.Serialization;

[JsonSourceGenerationOptions(
    PropertyNamingPolicy       = JsonKnownNamingPolicy.CamelCase,
    UnmappedMemberHandling     = JsonUnmappedMemberHandling.Disallow,
    AllowDuplicateProperties   = false,
    RespectRequiredConstructorParameters = true,
    RespectNullableAnnotations = true,
    MaxDepth                   = 16,
    Converters                 = [typeof(UtcTimestampJsonConverter)]
)]
[JsonSerializable(typeof(EndpointConfig),         TypeInfoPropertyName = nameof(EndpointConfig))]
[JsonSerializable(typeof(RecoveryBundle),          TypeInfoPropertyName = nameof(RecoveryBundle))]
[JsonSerializable(typeof(RootPolicy),              TypeInfoPropertyName = nameof(RootPolicy))]
[JsonSerializable(typeof(AppHealthResponse),       TypeInfoPropertyName = nameof(AppHealthResponse))]
[JsonSerializable(typeof(AppNotice),               TypeInfoPropertyName = nameof(AppNotice))]
[JsonSerializable(typeof(UpdateManifest),          TypeInfoPropertyName = nameof(UpdateManifest))]
[JsonSerializable(typeof(SupportReportRequest),    TypeInfoPropertyName = nameof(SupportReportRequest))]
[JsonSerializable(typeof(SupportReportReceipt),    TypeInfoPropertyName = nameof(SupportReportReceipt))]
public sealed partial class ContractsJsonContext : JsonSerializerContext;
