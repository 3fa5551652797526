using ValvoNix.Connect.App.Runtime;
using ValvoNix.Connect.App.Services;
using ValvoNix.Connect.Contracts.Errors;
using ValvoNix.Connect.Core.Resolution;
using ValvoNix.Connect.Stubs;
using ValvoNix.Connect.Tests.Support;

namespace ValvoNix.Connect.Tests.App;

public sealed class HttpPiecesTests : StandInTest
{
    [Theory]
    [InlineData(StubHealth.Healthy, ProbeOutcome.Healthy, null)]
    [InlineData(StubHealth.Unavailable, ProbeOutcome.ServerError, null)]
    [InlineData(StubHealth.NotJson, ProbeOutcome.NotJson, null)]
    public async Task AnEndpointIsProbedOverHttps(StubHealth health, ProbeOutcome expected, FailureReason? failure)
    {
        Server.Health["eu"] = health;
        var prober = new EndpointProber(new HttpEndpointProbe(Clients.Probe), TimeProvider.System, Documents.AppId,
            HealthResponseEvaluator.HealthSchemaVersion, HealthResponseEvaluator.ApiContractVersion);

        EndpointProbeResult result = await prober.ProbeAsync(
            StubServer.Config(1, DateTimeOffset.UtcNow).Endpoints[0], TimeSpan.FromSeconds(5), default);

        Assert.Equal(expected, result.Outcome);
        Assert.Equal(failure, result.HealthFailure);
        Assert.Equal(health == StubHealth.Healthy, result.IsHealthy);
    }

    [Fact]
    public async Task ArtifactsAreFetchedRelativeToTheirSource()
    {
        var transport = new HttpConfigTransport(Clients.Config, StubServer.SourceA);
        Server.SilentHosts[StubServer.SourceB.Host] = true;
        var silent = new HttpConfigTransport(Clients.Config, StubServer.SourceB);
        using var deadline = new CancellationTokenSource();

        ArtifactFetchResult config = await transport.FetchAsync(StubServer.SourceA.AbsolutePath, default);
        ArtifactFetchResult root = await transport.FetchAsync("/production/roots/2.jws", default);
        var silentFetch = silent.FetchAsync(StubServer.SourceA.AbsolutePath, deadline.Token).AsTask();
        // The silent host holds the request open until it is aborted; cancelling the shared
        // client's pending requests ends it, and the transport must then report Failed instead of
        // throwing.
        Clients.Config.CancelPendingRequests();

        Assert.Equal(ArtifactFetchStatus.Found, config.Status);
        Assert.Equal((byte)'e', config.Artifact.Span[0]); // a compact JWS: its base64url header starts "eyJ"
        Assert.Equal(ArtifactFetchStatus.NotFound, root.Status);
        Assert.Equal(ArtifactFetchStatus.Failed, (await silentFetch).Status);
    }

    [Fact]
    public void TheEmbeddedFactoryDataLoadsAndIsAccepted()
    {
        var bootstrap = FactoryBootstrapResource.Load();

        Assert.True(bootstrap.IsAccepted, bootstrap.Failure?.ToString());
        Assert.Equal([StubServer.SourceA, StubServer.SourceB], bootstrap.Value.Sources);
        Assert.Equal(StubServer.FactoryRoot.RootKeys.Select(key => key.PublicKey),
            bootstrap.Value.Trust.Root.RootKeys.Select(key => key.PublicKey));
        Assert.Contains("portal", FactoryBootstrapResource.LoadAuthProfiles(bootstrap.Value).Value!.Ids);
        Assert.Equal([StubServer.StatsOrigin], FactoryBootstrapResource.LoadDeployment(bootstrap.Value).Value!.ReportOrigins);
        Assert.NotNull(FactoryBootstrapResource.LoadConfigAssets());
    }
}
