namespace ValvoNix.Connect.App.Services
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptions(
        PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase,
        UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
        AllowDuplicateProperties = false,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
        MaxDepth = 16)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::ValvoNix.Connect.App.Services.PendingSupportReport))]
    internal sealed partial class PendingSupportJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
