namespace ValvoNix.Connect.Core.State
{
  [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(global::System.Text.Json.JsonSerializerDefaults.General, AllowDuplicateProperties = false, Converters = new global::System.Type[] { typeof(global::ValvoNix.Connect.Contracts.Serialization.UtcTimestampJsonConverter) }, MaxDepth = 16, PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, RespectNullableAnnotations = true, RespectRequiredConstructorParameters = true, UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
  [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::ValvoNix.Connect.Core.State.TrustState))]
  internal sealed partial class TrustStateJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
  {
  }
}
