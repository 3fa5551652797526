using System.Text.Json.Serialization;

namespace ValvoNix.Connect.Contracts.Errors;

[JsonConverter(typeof(ValvoNix.Connect.Contracts.Serialization.StrictJsonStringEnumConverter<FailureReason>))]
public enum FailureReason
{
 [JsonStringEnumMemberName("ARTIFACT_TOO_LARGE")] ArtifactTooLarge,
 [JsonStringEnumMemberName("MALFORMED_ARTIFACT")] MalformedArtifact,
 [JsonStringEnumMemberName("UNSUPPORTED_HEADER")] UnsupportedHeader,
 [JsonStringEnumMemberName("UNKNOWN_KEY")] UnknownKey,
 [JsonStringEnumMemberName("INVALID_SIGNATURE")] InvalidSignature,
 [JsonStringEnumMemberName("KEY_NOT_AUTHORIZED")] KeyNotAuthorized,
 [JsonStringEnumMemberName("ROOT_CHAIN_INVALID")] RootChainInvalid,
 [JsonStringEnumMemberName("MALFORMED_PAYLOAD")] MalformedPayload,
 [JsonStringEnumMemberName("SCHEMA_VIOLATION")] SchemaViolation,
 [JsonStringEnumMemberName("SEMANTIC_VIOLATION")] SemanticViolation,
 [JsonStringEnumMemberName("CONTEXT_MISMATCH")] ContextMismatch,
 [JsonStringEnumMemberName("VERSION_ROLLBACK")] VersionRollback,
 [JsonStringEnumMemberName("CONFIG_EQUIVOCATION")] ConfigEquivocation,
 [JsonStringEnumMemberName("NOT_YET_VALID")] NotYetValid,
 [JsonStringEnumMemberName("EXPIRED")] Expired,
 [JsonStringEnumMemberName("CLOCK_SUSPECT")] ClockSuspect,
 [JsonStringEnumMemberName("APP_VERSION_UNSUPPORTED")] AppVersionUnsupported,
 [JsonStringEnumMemberName("TRUST_STATE_CORRUPT")] TrustStateCorrupt,
 [JsonStringEnumMemberName("WRITE_AUTHORITY_UNAVAILABLE")] WriteAuthorityUnavailable,
}
