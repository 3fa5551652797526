/*
 * Finds an update package through the update manifests read from the configuration sources, then
 * installs it for the current platform. On Windows it opens app-installer feeds built from the
 * package, the deployment's feed bases, the channel and the process architecture. On Android it
 * tries download candidates into a fixed cache file and launches the installer for it.
 * AppPackageDownloader does both platforms' downloads. It streams one response into a ".part" file
 * under a size cap and, when an expected package is given, a length and SHA-256 check, and moves
 * the file into place only on success.
 */
using ValvoNix.Connect.Contracts.Config;
using ValvoNix.Connect.Contracts.Updates;
using ValvoNix.Connect.Core.Resolution;
using ValvoNix.Connect.Core.Updates;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using ValvoNix.Connect.App.Runtime;

namespace ValvoNix.Connect.App.Services;

/// <summary>
/// Received counts bytes written so far, and Total is the size taken from Content-Length or,
/// failing that, from the expected package.
/// </summary>
public readonly record struct UpdateDownloadProgress(long Received, long Total);

/// <summary>
/// Downloads one URL into a file, returning false for rejected or failed downloads and throwing
/// only when the caller's token is cancelled.
/// </summary>
internal sealed class AppPackageDownloader(NativeHttpClients clients, TimeProvider timeProvider)
{
    /// <summary>
    /// Covers the whole download, both the wait for headers and the body read, and runs on the
    /// injected TimeProvider's clock.
    /// </summary>
    private static readonly TimeSpan SourceTimeout = TimeSpan.FromMinutes(3);
    private readonly NativeHttpClients _clients = clients ?? throw new ArgumentNullException(nameof(clients));
    private readonly TimeProvider _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));

    internal async Task<bool> TryDownloadAsync(
        Uri package,
        string path,
        IProgress<UpdateDownloadProgress>? progress,
        CancellationToken cancellationToken,
        ExpectedPackage? expected = null)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentException.ThrowIfNullOrEmpty(path);
        cancellationToken.ThrowIfCancellationRequested();
        using var deadline = new CancellationTokenSource(SourceTimeout, _timeProvider);
        // The linked token fires on either caller cancellation or the deadline; the catch filter
        // below tells them apart by checking the caller's token alone.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, deadline.Token);
        // The body goes to a sibling ".part" file, so the target path is only ever replaced by a
        // complete, verified file.
        var temporary = path + ".part";
        try
        {
            using var response = await _clients.Downloads.GetAsync(
                package, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            var declared = response.Content.Headers.ContentLength;
            // The cap is the expected size when one is given, but never more than MaxPackageBytes,
            // so an expected size above MaxPackageBytes cannot raise it.
            var limit = Math.Min(expected?.Bytes ?? AppUpdate.MaxPackageBytes, AppUpdate.MaxPackageBytes);
            // Only a plain 200 is accepted. A missing Content-Length passes this check, because
            // lifted comparisons with null are false, and the size is then enforced while
            // streaming.
            if (response.StatusCode != System.Net.HttpStatusCode.OK ||
                declared > limit || expected is not null && declared is not null && declared != expected.Bytes)
                return false;
            using var hash = expected is null ? null : IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // With neither a Content-Length nor an expected size there is no total, and no
            // progress is reported.
            var advertised = declared ?? expected?.Bytes;
            long total = 0;
            await using (var input = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false))
            await using (var output = File.Create(temporary))
            {
                var buffer = new byte[81_920];
                int count;
                while ((count = await input.ReadAsync(buffer, timeout.Token).ConfigureAwait(false)) > 0)
                {
                    total += count;
                    // The cap is checked against bytes actually read, not the declared length, and
                    // returning here closes the output before the finally block deletes it.
                    if (total > limit) return false;
                    hash?.AppendData(buffer, 0, count);
                    await output.WriteAsync(buffer.AsMemory(0, count), timeout.Token).ConfigureAwait(false);
                    if (advertised is { } size) progress?.Report(new UpdateDownloadProgress(total, size));
                }
            }
            // A lowercase hex digest is compared ordinally, so expected.Sha256 has to be lowercase
            // hex to match.
            if (expected is not null && (total != expected.Bytes || !string.Equals(
                Convert.ToHexStringLower(hash!.GetHashAndReset()), expected.Sha256, StringComparison.Ordinal)))
                return false;
            // This is the last cancellation check before the move, so a call cancelled after the
            // body was read leaves the old file at path untouched.
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(temporary, path, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or System.Net.WebException ||
            ex is OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // A network or IO failure that races with caller cancellation still surfaces as
            // cancellation, not as false.
            cancellationToken.ThrowIfCancellationRequested();
            return false;
        }
        finally { File.Delete(temporary); }
    }
}

/// <summary>
/// One downloader is shared by the Android path and the Windows feed installer, so both use the
/// same clients, timeout and checks.
/// </summary>
public sealed class AppUpdater
{
    private const string PackageContentType = "application/vnd.android.package-archive";
    private readonly AppPackageDownloader _downloader;
    private readonly WindowsUpdateFeedInstaller _windowsFeedInstaller;
    private readonly UpdateManifestClient _manifests;

    public AppUpdater(NativeHttpClients clients, Func<Uri, IConfigTransport> transports, TimeProvider timeProvider)
    {
        _downloader = new AppPackageDownloader(clients, timeProvider);
        _windowsFeedInstaller = new WindowsUpdateFeedInstaller(_downloader);
        _manifests = new UpdateManifestClient(transports, timeProvider);
    }

    public static bool IsSupported => OperatingSystem.IsAndroid() || OperatingSystem.IsWindows();

    /// <summary>
    /// The Windows key depends on the process architecture; any other OS gets null, and CheckAsync
    /// then skips the lookup.
    /// </summary>
    public static string? ManifestPlatform => OperatingSystem.IsWindows()
        ? AppUpdate.WindowsPlatform(RuntimeInformation.ProcessArchitecture)
        : OperatingSystem.IsAndroid() ? UpdatePlatforms.Android : null;

    public async Task<AppUpdateResult> DownloadAndInstallAsync(
        IEnumerable<Uri> configSources,
        ConfigChannel? channel,
        UpdateTrust trust,
        IProgress<UpdateDownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        if (!IsSupported) return AppUpdateResult.Failed;
        // Materialized once because the sources are used both for the manifest lookup and for
        // building the download candidates.
        var sources = configSources.ToList();
        if (OperatingSystem.IsWindows())
        {
            // Windows updates need a channel to build the feed list; without one the call fails at
            // once.
            return channel is { } windowsChannel
                ? await OpenWindowsFeedsAsync(sources, windowsChannel, trust, progress, cancellationToken)
                : AppUpdateResult.Failed;
        }
        if (!CanRequestInstall()) return AppUpdateResult.PermissionNeeded;
        // The lookup result, which may be null, is combined with the raw sources by
        // AndroidCandidates, and each candidate carries its own expected size and hash.
        var package = await FindPackageAsync(sources, trust, UpdatePlatforms.Android, cancellationToken);
        var directory = Path.Join(FileSystem.CacheDirectory, "updates");
        Directory.CreateDirectory(directory);
        // Every candidate downloads to this same path, so each attempt overwrites the previous
        // one.
        var path = Path.Join(directory, "valvonix-connect.apk");
        return await UpdateInstallation.InstallFirstNewerPackageAsync(
            AppUpdate.AndroidCandidates(package, sources),
            candidate => _downloader.TryDownloadAsync(candidate.Url, path, progress, cancellationToken, candidate.Expected),
            () => IsNewerPackage(path),
            () => Launcher.Default.OpenAsync(new OpenFileRequest(
                string.Empty, new ReadOnlyFile(path, PackageContentType))));
    }

    /// <summary>
    /// Resolves to null with no network access on platforms that have no manifest key.
    /// </summary>
    public Task<UpdatePackage?> CheckAsync(
        IEnumerable<Uri> configSources,
        UpdateTrust trust,
        CancellationToken cancellationToken)
    {
        return ManifestPlatform is not { } platform
            ? Task.FromResult<UpdatePackage?>(null)
            : FindPackageAsync(configSources.ToList(), trust, platform, cancellationToken);
    }

    internal Task<NoticeLookup> FindNoticeAsync(
        IEnumerable<Uri> configSources,
        UpdateTrust trust,
        string platform,
        CancellationToken cancellationToken)
        => _manifests.FindNoticeAsync(configSources, trust, platform, cancellationToken);

    private async Task<AppUpdateResult> OpenWindowsFeedsAsync(
        List<Uri> sources,
        ConfigChannel channel,
        UpdateTrust trust,
        IProgress<UpdateDownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        var architecture = RuntimeInformation.ProcessArchitecture;
        var package = await FindPackageAsync(sources, trust, AppUpdate.WindowsPlatform(architecture), cancellationToken);
        // The minimum offered version is derived from the resolved package and passed to every
        // feed attempt.
        var minimum = AppUpdate.WindowsMinimumOffered(package);
        return await UpdateInstallation.OpenFirstNewerFeedAsync(
            AppUpdate.WindowsFeeds(
                package,
                FactoryBootstrapResource.CurrentDeployment?.WindowsFeedBases ?? [],
                channel,
                architecture),
            feed => _windowsFeedInstaller.OpenAsync(
                feed,
                Path.Join(FileSystem.CacheDirectory, "updates", "valvonix-connect.appinstaller"),
                AppInfo.Current.Version,
                InstalledPublisher(),
                path => Launcher.Default.OpenAsync(new OpenFileRequest(
                    string.Empty, new ReadOnlyFile(path, "application/appinstaller"))),
                progress,
                cancellationToken,
                minimum));
    }

    private async Task<UpdatePackage?> FindPackageAsync(
        List<Uri> sources,
        UpdateTrust trust,
        string platform,
        CancellationToken cancellationToken)
        => await _manifests.FindPackageAsync(sources, trust, platform, cancellationToken);

    private static string? InstalledPublisher() => null;

    private static bool CanRequestInstall()
    {
        return false;
    }

    private static bool IsNewerPackage(string file) => false;
}
