/*
 * Tests the trust chain end to end against signed files in a temporary folder. It checks that the
 * factory bootstrap parses and that its root chain is tied to the app id. It checks that a signed
 * config is accepted, saved to disk and read back by a fresh store. Each broken rule is mapped to
 * its FailureReason, and a refused config must leave the store unchanged. Root rotation needs the
 * threshold of current root keys, and a recovery bundle can be imported only once before it
 * reports being current.
 */
using ValvoNix.Connect.Contracts.Config;
using ValvoNix.Connect.Contracts.Errors;
using ValvoNix.Connect.Contracts.Trust;
using ValvoNix.Connect.Core.Resolution;
using ValvoNix.Connect.Core.State;
using ValvoNix.Connect.Core.Trust;
using ValvoNix.Connect.Stubs;
using ValvoNix.Connect.Tests.Support;

namespace ValvoNix.Connect.Tests.Core;

public sealed class TrustTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for every test, so each test gets fresh keys and its own
    /// folder, and Dispose removes them afterwards.
    /// </summary>
    private readonly TrustWorld _world = new();

    public void Dispose() => _world.Dispose();

    [Fact]
    public void FactoryBootstrapIsAcceptedAndItsRootChainMade()
    {
        var bootstrap = FactoryBootstrap.Parse(_world.BootstrapJson);

        Assert.True(bootstrap.IsAccepted);
        Assert.Equal([TrustWorld.SourceA, TrustWorld.SourceB], bootstrap.Value.Sources);
        // The chain starts at the bootstrap's root, so its newest version is FactoryRoot's version
        // 1.
        var chain = RootChain.CreateFactory(bootstrap.Value.Trust.Root, Documents.AppId);
        Assert.Equal(1, chain.Value!.NewestRoot.RootVersion);
        // The same root requested under another app id is refused with AppIdMismatch.
        Assert.Equal(FailureReason.AppIdMismatch, RootChain.CreateFactory(bootstrap.Value.Trust.Root, "com.other.app").Failure);
    }

    [Fact]
    public async Task ASignedConfigIsAcceptedStoredAndLoadedBack()
    {
        _world.PublishConfig(Signer.Config(_world.Config(3), _world.SignerKey));

        // RefreshAsync loads the store's current state, fetches the published artifact, verifies
        // it and saves it when accepted.
        ConfigRefreshResult result = await _world.RefreshAsync(_world.Store());

        Assert.Equal(ConfigRefreshStatus.Accepted, result.Status);
        // A second store over the same folder reads the config back, which shows it was written to
        // disk.
        var loaded = await _world.Store().LoadAsync(default);
        Assert.Equal(3, loaded.Value!.Config!.Config.ConfigVersion);
        Assert.Equal(["https://eu.valvonix.example", "https://asia.valvonix.example"],
            loaded.Value.Config.Config.Endpoints.Select(endpoint => endpoint.Origin));
    }

    /// <summary>
    /// Each row pairs a rule name with the reason it must produce, and the rule name picks the
    /// artifact in the switch below.
    /// </summary>
    public static TheoryData<string, FailureReason> RefusedConfigs => new()
    {
        { "unknown key", FailureReason.ConfigUnknownKey },
        { "forged signature", FailureReason.ConfigSignature },
        { "signer of another channel", FailureReason.SignerNotInPolicy },
        { "expired", FailureReason.ConfigExpired },
        { "not yet valid", FailureReason.ConfigNotYetValid },
        { "another channel", FailureReason.Platform },
        { "version rollback", FailureReason.StaleVersion },
    };

    [Theory]
    [MemberData(nameof(RefusedConfigs))]
    public async Task AConfigBreakingARuleIsRefusedAndNotStored(string rule, FailureReason expected)
    {
        // The store is created first so that, in the rollback case, it already holds version 3
        // when version 2 arrives.
        var store = _world.Store();
        EndpointConfig config = _world.Config(2);
        // This key is created separately under the production signer's name, so it produces a
        // signature that fails to verify (ConfigSignature); the second key carries a name the root
        // does not authorise (ConfigUnknownKey).
        using var stranger = StubKey.Create("signer-one");
        using var unknown = StubKey.Create("signer-two");
        // Accepting version 3 first makes the otherwise valid version 2 below a step backwards,
        // refused as StaleVersion.
        if (rule == "version rollback")
        {
            _world.PublishConfig(Signer.Config(_world.Config(3), _world.SignerKey));
            Assert.Equal(ConfigRefreshStatus.Accepted, (await _world.RefreshAsync(store)).Status);
        }
        // Each case changes one thing in an otherwise valid version 2. The staging key is
        // authorised only for the staging channel, so it fails a production config with
        // SignerNotInPolicy. A staging config signed by that key fails with Platform. The expired
        // window ended 10 days ago.
        byte[] artifact = rule switch
        {
            "unknown key" => Signer.Config(config, unknown),
            "forged signature" => Signer.Config(config, stranger),
            "signer of another channel" => Signer.Config(config, _world.StagingKey),
            "expired" => Signer.Config(config with { IssuedAt = _world.Now.AddDays(-40), NotBefore = _world.Now.AddDays(-40),
                ExpiresAt = _world.Now.AddDays(-10) }, _world.SignerKey),
            "not yet valid" => Signer.Config(config with { NotBefore = _world.Now.AddDays(1) }, _world.SignerKey),
            "another channel" => Signer.Config(config with { Channel = ConfigChannel.Staging }, _world.StagingKey),
            _ => Signer.Config(config, _world.SignerKey),
        };
        _world.PublishConfig(artifact);

        ConfigRefreshResult result = await _world.RefreshAsync(store);

        // After a refusal the saved version stays null when nothing was accepted before, and stays
        // 3 in the rollback case.
        Assert.NotEqual(ConfigRefreshStatus.Accepted, result.Status);
        Assert.Equal(expected, result.Failure);
        Assert.Equal(rule == "version rollback" ? 3 : null, (await _world.Store().LoadAsync(default)).Value?.Config?.Config.ConfigVersion);
    }

    [Theory]
    [InlineData(2, true)]
    [InlineData(1, false)]
    public async Task ARootRotationNeedsTheThresholdOfCurrentRootKeys(int currentKeysSigning, bool adopted)
    {
        StubKey[] next = [StubKey.Create("root-d"), StubKey.Create("root-e")];
        RootPolicy successor = Documents.Root(2, _world.Now.AddDays(-1), next, 2, Documents.Authorize(_world.SignerKey, _world.Now.AddDays(-1), 2));
        // Both new keys always sign, so only the number of current root keys decides whether the
        // rotation is adopted.
        _world.Publish("/production/roots/2.jws", Signer.Root(successor, [.. _world.RootKeys.Take(currentKeysSigning), .. next]));
        RootChain factory = RootChain.CreateFactory(_world.FactoryRoot, Documents.AppId).Value!;

        RootChainExtensionResult result = await new RootChainExtender(_world.Transport(TrustWorld.SourceA), TimeProvider.System, Documents.AppId)
            .ExtendAsync(factory, ConfigChannel.Production, _world.Now.AddDays(-10), default);

        // When the rotation is refused, the chain stays at the factory root and reports
        // RootThresholdNotMet; when it is adopted, the chain extends the factory root by exactly
        // one transition.
        Assert.Equal(adopted ? 2 : 1, result.Chain.NewestRoot.RootVersion);
        Assert.Equal(adopted ? null : FailureReason.RootThresholdNotMet, result.Failure);
        Assert.Equal(adopted, result.Chain.Extends(factory) && result.Chain.Transitions.Count == 1);
    }

    [Fact]
    public async Task ARotatedRootAndItsConfigAreAdoptedAtARootCheck()
    {
        using var rootD = StubKey.Create("root-d");
        using var rootE = StubKey.Create("root-e");
        RootPolicy successor = Documents.Root(2, _world.Now.AddDays(-1), [rootD, rootE], 2,
            Documents.Authorize(_world.SignerKey, _world.Now.AddDays(-1), 2));
        _world.Publish("/production/roots/2.jws", Signer.Root(successor, [.. _world.RootKeys, rootD, rootE]));
        // The config names root version 2 and epoch 2, so it can only be accepted once the rotated
        // root is adopted, which checkRoots allows in the same refresh.
        _world.PublishConfig(Signer.Config(_world.Config(1, rootVersion: 2) with { ConfigEpoch = 2 }, _world.SignerKey));

        ConfigRefreshResult result = await _world.RefreshAsync(_world.Store(), checkRoots: true);

        Assert.Equal(ConfigRefreshStatus.Accepted, result.Status);
        var loaded = (await _world.Store().LoadAsync(default)).Value!;
        Assert.Equal(2, loaded.Chain.NewestRoot.RootVersion);
        Assert.Equal(2, loaded.Config!.Config.ConfigEpoch);
    }

    [Fact]
    public async Task ARecoveryBundleIsImported()
    {
        var store = _world.Store();
        using var rootD = StubKey.Create("root-d");
        using var rootE = StubKey.Create("root-e");
        RootPolicy successor = Documents.Root(2, _world.Now.AddDays(-1), [rootD, rootE], 2,
            Documents.Authorize(_world.SignerKey, _world.Now.AddDays(-1), 2));
        // The bundle carries the successor root, signed by both old and new keys, and a version-4
        // config tied to root 2, and it is imported without any transport.
        byte[] bundle = Signer.RecoveryBundle([Signer.Root(successor, [.. _world.RootKeys, rootD, rootE])],
            Signer.Config(_world.Config(4, rootVersion: 2) with { ConfigEpoch = 2 }, _world.SignerKey));
        var importer = new RecoveryImporter(store, new ConfigTimeEvaluator(TimeProvider.System));

        RecoveryImportResult result = await importer.ImportAsync(bundle, _world.Context, default);

        Assert.Equal(RecoveryImportStatus.Imported, result.Status);
        var loaded = (await _world.Store().LoadAsync(default)).Value!;
        Assert.Equal((2, 4), (loaded.Chain.NewestRoot.RootVersion, loaded.Config!.Config.ConfigVersion));
        // Importing the same bundle again changes nothing and reports AlreadyCurrent.
        Assert.Equal(RecoveryImportStatus.AlreadyCurrent, (await importer.ImportAsync(bundle, _world.Context, default)).Status);
    }
}
