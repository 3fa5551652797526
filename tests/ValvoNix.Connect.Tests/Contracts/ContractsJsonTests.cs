using System.Text.Json;
using System.Text.Json.Nodes;
using ValvoNix.Connect.Contracts.Config;
using ValvoNix.Connect.Contracts.Serialization;

namespace ValvoNix.Connect.Tests.Contracts;

public class ContractsJsonTests
{
    internal const string ConfigJson = """
        {
          "schemaVersion": 1, "appId": "com.valvonix.connect", "profile": "consumer", "channel": "production",
          "rootVersion": 1, "configEpoch": 1, "configVersion": 3,
          "issuedAt": "2026-12-01T00:00:00Z", "notBefore": "2026-12-01T00:00:00Z", "expiresAt": "2026-12-31T00:00:00.5Z",
          "minSupportedAppVersion": "1.0.0", "minRecommendedAppVersion": "1.2.0",
          "endpoints": [{ "id": "eu", "class": "global", "origin": "https://portal.valvonix.example", "healthPath": "/health",
            "priority": 1, "enabled": true, "environmentId": "prod", "dataRealmId": "eu", "authProfileId": "main",
            "maxMode": "full" }],
          "bootstrapSources": [{ "id": "a", "providerGroup": "one", "url": "https://config-a.valvonix.example/connect/config.jws",
            "networkScope": "public" }],
          "resolverPolicy": { "refreshIntervalSeconds": 3600, "configFetchBudgetSeconds": 10, "probeTimeoutSeconds": 5,
            "probeRoundBudgetSeconds": 15, "failureThreshold": 2, "failbackSuccessCount": 3, "stickinessSeconds": 600,
            "circuitOpenSeconds": 60, "maxBackoffSeconds": 300, "maxStaleSeconds": 86400 }
        }
        """;

    [Fact]
    public void EndpointConfigReadsAndWritesBackEqual()
    {
        EndpointConfig config = JsonSerializer.Deserialize(ConfigJson, ContractsJsonContext.Default.EndpointConfig)!;

        Assert.Equal(new AppVersion(1, 2, 0), config.MinRecommendedAppVersion);
        Assert.Equal(ConfigProfile.Consumer, config.Profile);
        Assert.Equal(TimeSpan.Zero, config.ExpiresAt.Offset);
        Assert.Equal(500, config.ExpiresAt.Millisecond);
        string written = JsonSerializer.Serialize(config, ContractsJsonContext.Default.EndpointConfig);
        EndpointConfig again = JsonSerializer.Deserialize(written, ContractsJsonContext.Default.EndpointConfig)!;
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse(ConfigJson), JsonNode.Parse(written)), written);
        Assert.Equal(config.Endpoints.Single(), again.Endpoints.Single());
    }

    [Theory]
    [InlineData("\"channel\": \"production\"", "\"channel\": 1")]
    [InlineData("\"channel\": \"production\"", "\"channel\": \"Production\"")]
    [InlineData("\"profile\": \"consumer\"", "\"profile\": \"consumer\", \"extra\": true")]
    [InlineData("\"issuedAt\": \"2026-12-01T00:00:00Z\"", "\"issuedAt\": \"2026-12-01T03:30:00+03:30\"")]
    [InlineData("\"issuedAt\": \"2026-12-01T00:00:00Z\"", "\"issuedAt\": \"2026-12-01T00:00:00\"")]
    [InlineData("\"configVersion\": 3,", "")]
    [InlineData("\"minSupportedAppVersion\": \"1.0.0\"", "\"minSupportedAppVersion\": \"1.0\"")]
    public void ARuleBrokenIsRefused(string from, string to)
    {
        string json = ConfigJson.Replace(from, to);
        Assert.NotEqual(ConfigJson, json);

        Assert.ThrowsAny<JsonException>(() => JsonSerializer.Deserialize(json, ContractsJsonContext.Default.EndpointConfig));
    }

    [Fact]
    public void VersionsOrderNumerically()
    {
        Assert.True(AppVersion.Parse("1.10.0") > AppVersion.Parse("1.9.9"));
        Assert.Equal("2.0.1", AppVersion.Parse("2.0.1").ToString());
        Assert.Throws<FormatException>(() => AppVersion.Parse("01.0.0"));
    }
}
