namespace ValvoNix.Connect.Core.Telemetry;

using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

[JsonSerializable(typeof(UsageStatsReport))]
[JsonSerializable(typeof(ReachabilityReport))]
[JsonSerializable(typeof(ReachabilityLedger.LedgerState))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, UseStringEnumConverter = true)]
public sealed partial class UsageStatsJsonContext : JsonSerializerContext
{
}
