/*
 * Builds one app's signing material and a temporary folder with one subfolder per source host.
 * Publish writes signed files into those subfolders, and a FileTransport serves them back by
 * relative path. Stores keep their state in a "trust" subfolder, so separate store instances share
 * it. RefreshAsync loads the store's state and runs a ConfigRefresher over the bootstrap's two
 * sources. Dispose releases all keys and deletes the folder.
 */
using ValvoNix.Connect.Contracts.Config;
using ValvoNix.Connect.Contracts.Trust;
using ValvoNix.Connect.Core;
using ValvoNix.Connect.Core.Resolution;
using ValvoNix.Connect.Core.State;
using ValvoNix.Connect.Core.Validation;
using ValvoNix.Connect.Stubs;

namespace ValvoNix.Connect.Tests.Support;

/// <summary>
/// One app's trust as the signer makes it: three root keys (threshold two), a production signer, the factory
/// bootstrap, and a folder per source that the signed files are written to and read back from.
/// </summary>
internal sealed class TrustWorld : IDisposable
{
    public static readonly Uri SourceA = StubServer.SourceA;
    public static readonly Uri SourceB = StubServer.SourceB;

    /// <summary>
    /// Going through Unix seconds drops the sub-second part, so Now and every time derived from it
    /// are whole seconds.
    /// </summary>
    public readonly DateTimeOffset Now = DateTimeOffset.FromUnixTimeSeconds(TimeProvider.System.GetUtcNow().ToUnixTimeSeconds());
    public readonly StubKey[] RootKeys = [StubKey.Create("root-a"), StubKey.Create("root-b"), StubKey.Create("root-c")];
    public readonly StubKey SignerKey = StubKey.Create("signer-one");
    public readonly StubKey StagingKey = StubKey.Create("signer-staging");
    public readonly string Folder = Directory.CreateTempSubdirectory("valvonix-").FullName;
    public readonly ConfigVerificationContext Context =
        new(Documents.AppId, ConfigChannel.Production, ConfigProfile.Production, new AppVersion(1, 0, 0));

    public TrustWorld()
    {
        // Root version 1 became valid 10 days ago and holds three keys with a threshold of two. It
        // authorises the production signer and, for the staging channel only, the staging key.
        FactoryRoot = Documents.Root(1, Now.AddDays(-10), RootKeys, 2,
            Documents.Authorize(SignerKey, Now.AddDays(-60)),
            Documents.Authorize(StagingKey, Now.AddDays(-10), channel: ConfigChannel.Staging));
        // Value! relies on this world's own bootstrap parsing successfully.
        Bootstrap = FactoryBootstrap.Parse(BootstrapJson).Value!;
    }

    public RootPolicy FactoryRoot { get; }
    public FactoryBootstrap Bootstrap { get; }
    /// <summary>
    /// Rebuilt and re-signed on every read; it lists both sources as public.
    /// </summary>
    public byte[] BootstrapJson => Signer.FactoryBootstrap(Documents.AppId, ConfigChannel.Production, ConfigProfile.Production,
        [(SourceA, NetworkScope.Public), (SourceB, NetworkScope.Public)], FactoryRoot);

    public EndpointConfig Config(int version, int rootVersion = 1) =>
        StubServer.Config(version, Now.AddHours(-1)) with { RootVersion = rootVersion };

    /// <summary>Writes <paramref name="artifact"/> at <paramref name="path"/> under every source, or one.</summary>
    public void Publish(string path, byte[] artifact, Uri? only = null)
    {
        // When only is null, the file is written under both sources.
        foreach (Uri source in only is null ? [SourceA, SourceB] : new[] { only })
        {
            // Path.Join keeps the leading slash of path instead of treating it as a root, so the
            // file stays under Folder/host.
            string file = Path.Join(Folder, source.Host, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllBytes(file, artifact);
        }
    }

    /// <summary>
    /// The config goes under both source folders, at the path part of SourceA's URI.
    /// </summary>
    public void PublishConfig(byte[] artifact) => Publish(SourceA.AbsolutePath, artifact);

    /// <summary>
    /// Each transport reads only from the folder of its own source host.
    /// </summary>
    public IConfigTransport Transport(Uri source) => new FileTransport(Path.Join(Folder, source.Host));

    /// <summary>
    /// Each call returns a new store over the same folder, so what one instance saves, the next one
    /// loads.
    /// </summary>
    public FileTrustStateStore Store() =>
        new(Path.Join(Folder, "trust"), Bootstrap.Trust, Context, TimeProvider.System);

    public async Task<ConfigRefreshResult> RefreshAsync(IConfigStore store, bool checkRoots = false)
    {
        LoadedTrustState current = (await store.LoadAsync(default)).Value!;
        // The Transport method group lets the refresher make one file transport per source.
        var refresher = new ConfigRefresher(Transport, store, new ConfigTimeEvaluator(TimeProvider.System), TimeProvider.System);
        return await refresher.RefreshAsync(
            new ConfigRefreshRequest(current, Bootstrap.Sources, Context, TimeSpan.FromSeconds(10), checkRoots), default);
    }

    public void Dispose()
    {
        // Disposes all five keys: the three root keys, the signer and the staging key.
        foreach (StubKey key in RootKeys.Append(SignerKey).Append(StagingKey)) key.Dispose();
        Directory.Delete(Folder, recursive: true);
    }

    private sealed class FileTransport(string root) : IConfigTransport
    {
        public ValueTask<ArtifactFetchResult> FetchAsync(string relativePath, CancellationToken cancellationToken)
        {
            // A missing file is reported as NotFound instead of throwing, like a server without
            // that artifact.
            string file = Path.Join(root, relativePath);
            return ValueTask.FromResult(File.Exists(file)
                ? ArtifactFetchResult.Found(File.ReadAllBytes(file))
                : ArtifactFetchResult.NotFound());
        }
    }
}
