using System.Security.Cryptography;
using System.Text;
using ValvoNix.Connect.App.Services;
using ValvoNix.Connect.Contracts.Config;
using ValvoNix.Connect.Contracts.Errors;
using ValvoNix.Connect.Contracts.Updates;
using ValvoNix.Connect.Core.Notices;
using ValvoNix.Connect.Core.Updates;
using ValvoNix.Connect.Stubs;
using ValvoNix.Connect.Tests.Support;

namespace ValvoNix.Connect.Tests.App;

public sealed class UpdateAndNoticeTests : StandInTest
{
    private readonly string _folder = Directory.CreateTempSubdirectory("valvonix-update-").FullName;
    /// <summary>
    /// Whole seconds, so the times in the signed manifests and notices carry no fraction.
    /// </summary>
    private readonly DateTimeOffset _now = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    private ResolverRig _rig = null!;

    public override async Task InitializeAsync()
    {
        await base.InitializeAsync();
        _rig = new ResolverRig(Server, Path.Join(_folder, "trust"));
        _rig.Runtime.Start();
        await _rig.WaitAsync(decision => ResolverRig.IsReadyAt(decision, "eu"));
    }

    public override async Task DisposeAsync()
    {
        await _rig.DisposeAsync();
        await base.DisposeAsync();
        Directory.Delete(_folder, recursive: true);
    }

    private UpdateManifestClient Manifests => new(source => new HttpConfigTransport(Clients.Config, source), TimeProvider.System);

    /// <summary>
    /// This is the runtime's update trust with only the installed version replaced.
    /// </summary>
    private UpdateTrust Trust(string installed = "1.0.0") => _rig.Runtime.UpdateTrust! with
    {
        Context = _rig.Runtime.UpdateTrust!.Context with { InstalledAppVersion = AppVersion.Parse(installed) },
    };

    [Fact]
    public async Task ANewerPackageAndTheConfigsMinimumsOfferAnUpdate()
    {
        EndpointConfig config = _rig.Runtime.ActiveConfig!;

        UpdatePackage? package = await Manifests.FindPackageAsync(_rig.Runtime.UpdateSources, Trust(), UpdatePlatforms.Android, default);

        Assert.Equal(new AppVersion(2, 0, 0), package!.Version);
        Assert.Equal(NewerVersionKind.Available, AppUpdate.FindNewerVersion(new AppVersion(1, 0, 0), UpdatePlatforms.Android, package, config).Kind);
        // With 2.0.0 installed, the 2.0.0 package is not newer, so nothing is offered.
        Assert.Null(await Manifests.FindPackageAsync(_rig.Runtime.UpdateSources, Trust("2.0.0"), UpdatePlatforms.Android, default));
        EndpointConfig recommending = config with { MinRecommendedAppVersion = new AppVersion(1, 2, 0) };
        // Below the recommended minimum the update is only recommended. An UnsupportedAppVersion
        // failure makes it required, and at the minimum nothing is due.
        Assert.Equal(AppUpdateKind.Recommended, AppUpdate.Evaluate(new AppVersion(1, 0, 0), recommending, null));
        Assert.Equal(AppUpdateKind.Required, AppUpdate.Evaluate(new AppVersion(1, 0, 0), recommending, FailureReason.UnsupportedAppVersion));
        Assert.Equal(AppUpdateKind.None, AppUpdate.Evaluate(new AppVersion(1, 2, 0), recommending, null));
    }

    [Theory]
    [InlineData("unauthorized key")]
    [InlineData("expired")]
    [InlineData("another channel")]
    public async Task AManifestNotSignedForThisChannelAndTimeIsNotUsed(string rule)
    {
        // This key is not among those the root authorizes.
        using var stranger = StubKey.Create("signer-one");
        UpdateManifest manifest = StubServer.Manifest(_now);
        byte[] artifact = rule switch
        {
            "unauthorized key" => Signer.Manifest(manifest, stranger),
            "expired" => Signer.Manifest(manifest with { IssuedAt = _now.AddDays(-8), ExpiresAt = _now.AddMinutes(-1) }, StubServer.SignerKey),
            _ => Signer.Manifest(manifest with { Channel = ConfigChannel.Staging }, StubServer.SignerKey),
        };
        // Every case replaces the Production manifest, so the rejection comes only from the key,
        // the expiry or the channel.
        Server.Publish(AppUpdate.ManifestPath(ConfigChannel.Production), artifact);

        Assert.Null(await Manifests.FindPackageAsync(_rig.Runtime.UpdateSources, Trust(), UpdatePlatforms.Android, default));
    }

    [Theory]
    [InlineData(0, null, true)]
    [InlineData(0, "0000000000000000000000000000000000000000000000000000000000000000", false)]
    [InlineData(-1, null, false)]
    public async Task ThePackageIsKeptOnlyWhenItsSizeAndDigestMatch(int sizeOffset, string? digest, bool kept)
    {
        var downloader = new AppPackageDownloader(Clients, TimeProvider.System);
        string path = Path.Join(_folder, "valvonix-connect.apk");
        var expected = new ExpectedPackage(StubServer.Package.Length + sizeOffset,
            digest ?? Convert.ToHexStringLower(SHA256.HashData(StubServer.Package)));

        Assert.Equal(kept, await downloader.TryDownloadAsync(StubServer.PackageUrl, path, null, default, expected));
        Assert.Equal(kept, File.Exists(path));
        // The partial download file must be gone whether the package was kept or not.
        Assert.False(File.Exists(path + ".part"));
    }

    [Theory]
    [InlineData("com.valvonix.connect", "CN=ValvoNix", AppUpdateResult.Started)]
    [InlineData("com.other.app", "CN=ValvoNix", AppUpdateResult.Failed)]
    [InlineData("com.valvonix.connect", "CN=Someone Else", AppUpdateResult.Failed)]
    public async Task AWindowsFeedOpensOnlyForThisPackageAndPublisher(string name, string publisher, AppUpdateResult expected)
    {
        var feed = new Uri("https://downloads.valvonix.example/connect/feed.appinstaller");
        // The feed names the package and publisher. Only com.valvonix.connect from CN=ValvoNix may
        // reach the launcher.
        Server.Serve(feed, Encoding.UTF8.GetBytes(
            $"""<AppInstaller xmlns="http://schemas.microsoft.com/appx/appinstaller/2018" Version="2.0.0.0" Uri="{feed}"><MainPackage Name="{name}" Publisher="{publisher}" Version="2.0.0.0" Uri="https://downloads.valvonix.example/connect/app.msix" /></AppInstaller>"""));
        string? launched = null;

        AppUpdateResult result = await new WindowsUpdateFeedInstaller(new AppPackageDownloader(Clients, TimeProvider.System))
            .OpenAsync(feed, Path.Join(_folder, "feed.appinstaller"), new Version(1, 0, 0, 0), "CN=ValvoNix",
                path => Task.FromResult((launched = path) is not null), null, default);

        Assert.Equal(expected, result);
        Assert.Equal(expected == AppUpdateResult.Started, launched is not null);
    }

    [Fact]
    public async Task TheNoticeIsFoundLocalizedAndItsActionKeptOnTheEndpoint()
    {
        NoticeLookup lookup = await Manifests.FindNoticeAsync(_rig.Runtime.UpdateSources, Trust(), AppNotices.MacOs, default);

        var notice = lookup.Notice!;
        Assert.Equal(new NoticeLine("نگهداری برنامه‌ریزی‌شده", true), AppNotices.Localize(notice, "fa").Title);
        Assert.Equal(new NoticeLine("The portal is read-only on Friday.", false), AppNotices.Localize(notice, "en").Body);
        Assert.Equal(new Uri("https://eu.valvonix.example/fa/news"),
            AppNotices.ActionAddress(notice.Action!, _rig.Runtime.Session!.Current.Destination!.Endpoint.Origin));
        // A path starting with two slashes would point to another host, so no address is built
        // from it.
        Assert.Null(AppNotices.ActionAddress(notice.Action! with { Path = "//evil.example/fa" }, "https://eu.valvonix.example"));
        // A notice whose id matches the last one seen is not new.
        Assert.False(AppNotices.IsNew(notice, notice.NoticeId));

        Server.Publish(AppNotices.Path(ConfigChannel.Production), Signer.Notice(
            StubServer.Notice(_now) with { IssuedAt = _now.AddDays(-8), ExpiresAt = _now.AddMinutes(-1) }, StubServer.SignerKey));
        NoticeLookup expired = await Manifests.FindNoticeAsync(_rig.Runtime.UpdateSources, Trust(), AppNotices.MacOs, default);
        // The source answered, but an expired notice is not returned.
        Assert.Equal((null, true), (expired.Notice, expired.Answered));
    }
}
