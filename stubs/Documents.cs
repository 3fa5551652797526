// STAND-IN (part of the signing service stand-in, see Signer.cs): the documents the company publishes, built in
// their plainest valid form, for the stand-in server and the tests to sign.
using ValvoNix.Connect.Contracts;
using ValvoNix.Connect.Contracts.Config;
using ValvoNix.Connect.Contracts.Trust;

namespace ValvoNix.Connect.Stubs;

public static class Documents
{
    public const string AppId = "com.valvonix.connect";

    public static RootPolicy Root(int version, DateTimeOffset issuedAt, IEnumerable<StubKey> rootKeys, int threshold,
        params SignerAuthorization[] signers) => new()
    {
        SchemaVersion = 1, AppId = AppId, RootVersion = version,
        IssuedAt = issuedAt, ExpiresAt = issuedAt.AddDays(360), Threshold = threshold,
        RootKeys = [.. rootKeys.Select(key => key.RootKey)], Signers = signers,
    };

    public static SignerAuthorization Authorize(StubKey signer, DateTimeOffset notBefore, int configEpoch = 1,
        ConfigChannel channel = ConfigChannel.Production) => new()
    {
        Kid = signer.Kid, PublicKey = signer.PublicJwk, Channel = channel, ConfigEpoch = configEpoch,
        NotBefore = notBefore, ExpiresAt = notBefore.AddDays(180),
    };

    public static EndpointDescriptor Endpoint(string id, string origin, int priority) => new()
    {
        Id = id, Class = EndpointClass.Global, Origin = origin, HealthPath = "/health", Priority = priority,
        Enabled = true, EnvironmentId = "prod", DataRealmId = "main", AuthProfileId = "portal", MaxMode = ServiceMode.Normal,
    };

    public static BootstrapSource Source(string id, string providerGroup, Uri url) => new()
    {
        Id = id, ProviderGroup = providerGroup, Url = url, NetworkScope = NetworkScope.Public,
    };

    public static EndpointConfig Config(int version, DateTimeOffset issuedAt, IReadOnlyList<EndpointDescriptor> endpoints,
        IReadOnlyList<BootstrapSource> sources, int rootVersion = 1, int configEpoch = 1) => new()
    {
        SchemaVersion = 1, AppId = AppId, Profile = ConfigProfile.Production, Channel = ConfigChannel.Production,
        RootVersion = rootVersion, ConfigEpoch = configEpoch, ConfigVersion = version,
        IssuedAt = issuedAt, NotBefore = issuedAt, ExpiresAt = issuedAt.AddDays(30),
        MinSupportedAppVersion = new AppVersion(1, 0, 0), MinRecommendedAppVersion = new AppVersion(1, 0, 0),
        Endpoints = endpoints, BootstrapSources = sources,
        ResolverPolicy = new ResolverPolicy
        {
            RefreshIntervalSeconds = 3600, ConfigFetchBudgetSeconds = 10, ProbeTimeoutSeconds = 5,
            ProbeRoundBudgetSeconds = 15, FailureThreshold = 2, FailbackSuccessCount = 3, StickinessSeconds = 600,
            CircuitOpenSeconds = 60, MaxBackoffSeconds = 300, MaxStaleSeconds = 86400,
        },
    };
}
