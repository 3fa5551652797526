using System.Text.Json.Serialization;
using ValvoNix.Connect.Contracts.Serialization;

namespace ValvoNix.Connect.Core.Deployment;

[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    AllowDuplicateProperties = false,
    RespectNullableAnnotations = true,
    RespectRequiredConstructorParameters = true,
    MaxDepth = 16,
    Converters = [typeof(UtcTimestampJsonConverter)])]
[JsonSerializable(typeof(DeploymentProfileDocument))]
internal sealed partial class DeploymentProfileJsonContext : JsonSerializerContext;
