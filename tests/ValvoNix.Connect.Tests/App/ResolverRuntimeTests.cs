using ValvoNix.Connect.App.Services;
using ValvoNix.Connect.Contracts.Errors;
using ValvoNix.Connect.Contracts.Trust;
using ValvoNix.Connect.Core.Resolution;
using ValvoNix.Connect.Core.State;
using ValvoNix.Connect.Stubs;
using ValvoNix.Connect.Tests.Support;

namespace ValvoNix.Connect.Tests.App;

public sealed class ResolverRuntimeTests : IAsyncLifetime
{
    /// <summary>
    /// Each test gets its own trust folder, deleted on dispose, so stored trust never carries over
    /// between tests.
    /// </summary>
    private readonly string _trust = Directory.CreateTempSubdirectory("valvonix-trust-").FullName;
    private StubServer _server = null!;

    public async Task InitializeAsync() => _server = await StubServer.StartAsync();

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        Directory.Delete(_trust, recursive: true);
    }

    /// <summary>
    /// Trust state is kept per channel under the temporary folder. These tests use Production.
    /// </summary>
    private string TrustDirectory => TrustStateLocation.GetDirectory(_trust, ValvoNix.Connect.Contracts.Config.ConfigChannel.Production);

    /// <summary>Root v2 (two new keys, threshold two) authorizing <paramref name="signer"/>, signed by the first
    /// <paramref name="currentKeysSigning"/> current root keys and the new ones.</summary>
    private static byte[] RotatedRoot(DateTimeOffset now, StubKey signer, int currentKeysSigning = 2)
    {
        using var next = StubKey.Create("root-d");
        using var after = StubKey.Create("root-e");
        // Validity starts an hour back so the new root and its authorization already hold at now.
        RootPolicy successor = Documents.Root(2, now.AddHours(-1), [next, after], 2, Documents.Authorize(signer, now.AddHours(-1), 2));
        // The new keys always sign. The first test case shows that one current key alone is not
        // enough to adopt version 2.
        return Signer.Root(successor, [.. StubServer.RootKeys.Take(currentKeysSigning), next, after]);
    }

    [Fact]
    public async Task StartResolvesTheHealthyEndpointAndASecondStartReadsTheStoredTrust()
    {
        await using (var first = new ResolverRig(_server, TrustDirectory))
        {
            first.Runtime.Start();
            await first.WaitAsync(decision => ResolverRig.IsReadyAt(decision, "eu"));
            Assert.Equal("eu", first.Runtime.ActiveConfig!.Endpoints[0].Id);
        }
        // With both sources silent, the second start can only become ready from the trust stored
        // by the first.
        _server.SilentHosts[StubServer.SourceA.Host] = true;
        _server.SilentHosts[StubServer.SourceB.Host] = true;
        await using var second = new ResolverRig(_server, TrustDirectory);

        second.Runtime.Start();

        await second.WaitAsync(decision => ResolverRig.IsReadyAt(decision, "eu"));
        // The stored trust is enough by itself, so no config refresh is attempted.
        Assert.DoesNotContain(second.Transitions, transition => transition.Decision.Status == ResolverStatus.RefreshConfig);
    }

    [Fact]
    public async Task AnEndpointConfiguredReadOnlyIsSelectedReadOnlyThoughItsHealthAnswersNormal()
    {
        // Whole seconds, so the times written into signed documents carry no fraction.
        DateTimeOffset now = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        var config = StubServer.Config(2, now);
        _server.PublishConfig(Signer.Config(config with
        {
            Endpoints = [config.Endpoints[0] with { MaxMode = ValvoNix.Connect.Contracts.ServiceMode.ReadOnly }, config.Endpoints[1]],
        }, StubServer.SignerKey));
        // Only eu can be selected, and its MaxMode caps it at read-only whatever its health says.
        _server.Health["asia"] = StubHealth.Unavailable;
        await using var rig = new ResolverRig(_server, TrustDirectory);

        rig.Runtime.Start();

        ResolverDecision ready = await rig.WaitAsync(decision => decision.Status is ResolverStatus.ReadyFull or ResolverStatus.ReadyReadOnly);
        Assert.Equal((ResolverStatus.ReadyReadOnly, "eu"), (ready.Status, ready.Destination!.Endpoint.Id));
    }

    [Theory]
    [InlineData(2, 2)]
    [InlineData(1, 1)]
    public async Task ANewerRootIsAdoptedAtARootCheckOnlyWithTheThreshold(int currentKeysSigning, int adoptedVersion)
    {
        using var signer = StubKey.Create("signer-two");
        DateTimeOffset now = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        _server.Publish("/production/roots/2.jws", RotatedRoot(now, signer, currentKeysSigning));
        // Source B already serves the config of the new root; source A still the one of the current root.
        _server.Publish(StubServer.SourceB.AbsolutePath,
            Signer.Config(StubServer.Config(2, now) with { RootVersion = 2, ConfigEpoch = 2 }, signer), StubServer.SourceB);
        await using var rig = new ResolverRig(_server, TrustDirectory);

        rig.Runtime.Start();

        await rig.WaitAsync(decision => ResolverRig.IsReadyAt(decision, "eu"));
        // A root check must have run for the rotated root on source A to be considered at all.
        Assert.NotEmpty(rig.RootChecks);
        // When version 2 is adopted, source B's epoch-2 config is used. When it is not, source A's
        // config from the current root stays active.
        Assert.Equal(adoptedVersion, rig.Runtime.UpdateTrust!.Chain.NewestRoot.RootVersion);
        Assert.Equal(adoptedVersion, rig.Runtime.ActiveConfig!.ConfigEpoch);
    }

    [Fact]
    public async Task AFailingEndpointOrPageFailsOverAndRetryOrANetworkChangeProbesAgain()
    {
        await using var rig = new ResolverRig(_server, TrustDirectory);
        rig.Runtime.Start();
        ResolverDecision ready = await rig.WaitAsync(decision => ResolverRig.IsReadyAt(decision, "eu"));

        _server.Health["eu"] = StubHealth.Unavailable;
        // eu now fails health as well, so the suspect report moves the selection to asia.
        rig.Runtime.ReportPageFailure(ready.Destination!.Endpoint, FailureDecision.Suspect);
        await rig.WaitAsync(decision => ResolverRig.IsReadyAt(decision, "asia"));

        // Later waits are given this count, so decisions already recorded cannot satisfy them.
        int seen = rig.Transitions.Count;
        // Quarantining asia leaves no usable endpoint, so the resolver must fall back to offline
        // recovery.
        rig.Runtime.ReportPageFailure(rig.Runtime.Session!.Current.Destination!.Endpoint, FailureDecision.Quarantine);
        await rig.WaitAsync(decision => decision.Status == ResolverStatus.OfflineRecovery, seen);

        // eu answered 503 and keeps its server-requested hold across a network change; the quarantine does not.
        seen = rig.Transitions.Count;
        rig.Runtime.NetworkChanged(false);
        rig.Runtime.NetworkChanged(true);
        await rig.WaitAsync(decision => decision.Status == ResolverStatus.RevalidateAndProbe, seen);
        await rig.WaitAsync(decision => ResolverRig.IsReadyAt(decision, "asia"), seen);
    }

    [Fact]
    public async Task RetryCutsTheBackOffShort()
    {
        _server.Health["eu"] = StubHealth.NotJson;
        _server.Health["asia"] = StubHealth.NotJson;
        await using var rig = new ResolverRig(_server, TrustDirectory);
        rig.Runtime.Start();
        await rig.WaitAsync(decision => decision.Status == ResolverStatus.OfflineRecovery);
        _server.Health["eu"] = StubHealth.Healthy;
        // Retry must not wait out the back-off: readiness has to come sooner than the minimum
        // retry delay.
        var retried = System.Diagnostics.Stopwatch.StartNew();

        rig.Runtime.Retry();

        await rig.WaitAsync(decision => ResolverRig.IsReadyAt(decision, "eu"));
        Assert.True(retried.Elapsed < ConfigRefreshSchedule.MinimumRetry);
    }

    [Fact]
    public async Task WithNoSourceAnsweringARecoveryFileIsImportedAndAnEndpointSelected()
    {
        // No source answers, so root 2 and config version 5 can only arrive through the recovery
        // bundle.
        _server.SilentHosts[StubServer.SourceA.Host] = true;
        _server.SilentHosts[StubServer.SourceB.Host] = true;
        DateTimeOffset now = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        // The bundle's config is signed by the signer key that the rotated root authorizes for
        // version 2.
        byte[] bundle = Signer.RecoveryBundle([RotatedRoot(now, StubServer.SignerKey)],
            Signer.Config(StubServer.Config(5, now) with { RootVersion = 2, ConfigEpoch = 2 }, StubServer.SignerKey));
        await using var rig = new ResolverRig(_server, TrustDirectory);
        rig.Runtime.Start();
        await rig.WaitAsync(decision => decision.Status == ResolverStatus.OfflineRecovery);

        RecoveryImportResult result = await rig.Runtime.ImportRecoveryAsync(bundle, default);

        Assert.Equal(RecoveryImportStatus.Imported, result.Status);
        await rig.WaitAsync(decision => ResolverRig.IsReadyAt(decision, "eu"));
        Assert.Equal(5, rig.Runtime.ActiveConfig!.ConfigVersion);
    }

    [Fact]
    public async Task ACorruptTrustStateBlocksUntilItIsResetToTheFactoryData()
    {
        DateTimeOffset lastRootCheck;
        await using (var first = new ResolverRig(_server, TrustDirectory))
        {
            first.Runtime.Start();
            await first.WaitAsync(decision => ResolverRig.IsReadyAt(decision, "eu"));
            // The second rig is given this as its last root check time.
            lastRootCheck = first.RootChecks[^1];
        }
        // The sources move on to a rotated root and its config; the app's trust state is then corrupted.
        DateTimeOffset now = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        _server.Publish("/production/roots/2.jws", RotatedRoot(now, StubServer.SignerKey));
        _server.PublishConfig(Signer.Config(StubServer.Config(2, now) with { RootVersion = 2, ConfigEpoch = 2 }, StubServer.SignerKey));
        // Unreadable trust state must block with RootChainInvalid rather than fall back to the
        // factory data on its own.
        await File.WriteAllTextAsync(Path.Join(TrustDirectory, "trust-state.bin"), "not a trust state");
        await using var rig = new ResolverRig(_server, TrustDirectory, lastRootCheck);

        rig.Runtime.Start();
        await rig.WaitAsync(decision => decision is { Status: ResolverStatus.SecurityBlocked, BlockReason: FailureReason.RootChainInvalid });
        int seen = rig.Transitions.Count;

        // The reset returns true only while the resolver is blocked on corrupt trust.
        Assert.True(await rig.Runtime.ResetCorruptTrustAsync(default));
        Assert.False(await rig.Runtime.ResetCorruptTrustAsync(default)); // no longer blocked: nothing to reset
        await rig.WaitAsync(decision => ResolverRig.IsReadyAt(decision, "eu"), seen);
        // After the reset the resolver starts from the factory root, then adopts the rotated root
        // that the sources now serve.
        Assert.Equal(2, rig.Runtime.UpdateTrust!.Chain.NewestRoot.RootVersion);
    }

    [Fact]
    public async Task StopAsyncStopsTheLoopAndShutdownAsyncEndsIt()
    {
        // No await using: ShutdownAsync is the disposal under test.
        var rig = new ResolverRig(_server, TrustDirectory);
        rig.Runtime.Start();
        await rig.WaitAsync(decision => ResolverRig.IsReadyAt(decision, "eu"));

        await rig.Runtime.StopAsync().WaitAsync(TimeSpan.FromSeconds(10));
        int seen = rig.Transitions.Count;
        // After StopAsync the loop no longer runs, so a retry must add no transition within the
        // wait.
        rig.Runtime.Retry();
        await Task.Delay(300);
        Assert.Equal(seen, rig.Transitions.Count);

        // A stopped runtime can be started again. Only ShutdownAsync is final, as the
        // ObjectDisposedException below shows.
        rig.Runtime.Start();
        await rig.WaitAsync(decision => ResolverRig.IsReadyAt(decision, "eu"), seen);
        await rig.Runtime.ShutdownAsync().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Throws<ObjectDisposedException>(rig.Runtime.Start);
    }
}
