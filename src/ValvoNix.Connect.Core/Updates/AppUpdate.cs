using System.Runtime.InteropServices;
using ValvoNix.Connect.Contracts.Config;
using ValvoNix.Connect.Contracts.Errors;
using ValvoNix.Connect.Contracts.Updates;
using ValvoNix.Connect.Core.Trust;

namespace ValvoNix.Connect.Core.Updates;

/// <summary>Checks whether trusted configuration or optional package metadata calls for an update.</summary>
public static class AppUpdate
{
    /// <summary>File name of the signed update manifest beside the configuration.</summary>
    public const string ManifestFileName = "update.jws";
    /// <summary>Largest accepted package size in bytes.</summary>
    public const long MaxPackageBytes = 64L * 1024 * 1024;

    /// <summary>Classifies whether an update is required, recommended or not needed.</summary>
    public static AppUpdateKind Evaluate(AppVersion installed, EndpointConfig? activeConfig, FailureReason? blockReason) =>
        blockReason is FailureReason.UnsupportedAppVersion ? AppUpdateKind.Required :
            activeConfig is not null && installed < activeConfig.MinRecommendedAppVersion ? AppUpdateKind.Recommended : AppUpdateKind.None;

    /// <summary>Builds one architecture's Windows App Installer feed relative to a feed base.</summary>
    public static Uri WindowsFeed(Uri feedBase, ConfigChannel channel, Architecture architecture) =>
        new(feedBase, WindowsFeedFileName(channel, architecture));

    /// <summary>Architecture-specific App Installer feed file name for a channel.</summary>
    public static string WindowsFeedFileName(ConfigChannel channel, Architecture architecture) =>
        $"valvonix-connect-{(channel is ConfigChannel.Production ? "production" : "staging")}-consumer{(architecture is Architecture.X86 ? "-x86" : string.Empty)}.appinstaller";

    /// <summary>Predicts Android package download URIs from HTTPS configuration sources.</summary>
    public static IEnumerable<Uri> PackageUris(IEnumerable<Uri> configSources)
    {
        ArgumentNullException.ThrowIfNull(configSources);
        return configSources
            .Where(IsConfigSource)
            .Select(source => new Uri(source, $"../download/valvonix-connect-{source.Segments[^2].TrimEnd('/')}.apk"))
            .Distinct();
    }

    const string ConfigFileName = "config.jws";

    static bool IsConfigSource(Uri source) => source.Scheme == Uri.UriSchemeHttps &&
        source.Segments is [.., { Length: > 1 }, ConfigFileName];

    /// <summary>Update manifest URIs beside each configuration source.</summary>
    public static IEnumerable<Uri> ManifestUris(IEnumerable<Uri> configSources) => SiblingUris(configSources, ManifestFileName);

    /// <summary>URIs of a named file beside each configuration source.</summary>
    public static IEnumerable<Uri> SiblingUris(IEnumerable<Uri> configSources, string fileName)
    {
        ArgumentNullException.ThrowIfNull(configSources);
        ArgumentException.ThrowIfNullOrEmpty(fileName);
        return configSources.Where(IsConfigSource).Select(source => new Uri(source, fileName)).Distinct();
    }

    /// <summary>Reports a newer package version, or a recommended update for Android below the configured minimum.</summary>
    public static NewerVersion FindNewerVersion(AppVersion installed, string platform,
        UpdatePackage? package, EndpointConfig? activeConfig)
    {
        if (package is not null && package.Platform == platform && package.Version > installed)
        return new(NewerVersionKind.Available, package.Version);
        return platform == UpdatePlatforms.Android && activeConfig is not null && installed < activeConfig.MinRecommendedAppVersion
            ? new(NewerVersionKind.Recommended, null)
            : NewerVersion.None;
    }

    /// <summary>Root-relative path of a channel's update manifest.</summary>
    public static string ManifestPath(ConfigChannel channel) =>
        $"/{RootChainExtender.ChannelPath(channel)}/{ManifestFileName}";

    /// <summary>Selects the platform's package when it is newer and consistent with the active configuration.</summary>
    public static UpdatePackage? SelectPackage(
        UpdateManifest manifest,
        string platform,
        AppVersion installed,
        EndpointConfig? activeConfig)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        var updateCandidate = manifest.Packages.FirstOrDefault(candidate => candidate.Platform == platform);
        return updateCandidate is not null && updateCandidate.Version > installed &&
            (activeConfig is null || ((platform == "android-bazaar" ||
                updateCandidate.Version >= activeConfig.MinRecommendedAppVersion) &&
                manifest.ConfigEpoch >= activeConfig.ConfigEpoch))
            ? updateCandidate
        : null;
    }

    /// <summary>Listed package URLs first, then URIs predicted from configuration sources.</summary>
    public static IEnumerable<PackageCandidate> AndroidCandidates(UpdatePackage? package, IEnumerable<Uri> configSources)
    {
        var expected = package?.Bytes is { } size && package.Sha256 is { } sha256 ? new ExpectedPackage(size, sha256) : null;
        return (package?.Urls ?? [])
            .Concat(PackageUris(configSources)).Distinct().Select(url => new PackageCandidate(url, expected));
    }

    /// <summary>Listed feed URLs first, then feeds predicted from the feed bases.</summary>
    public static IEnumerable<Uri> WindowsFeeds(
        UpdatePackage? package, IEnumerable<Uri> feedBases, ConfigChannel channel, Architecture architecture)
    {
        ArgumentNullException.ThrowIfNull(feedBases);
        return (package?.Urls ?? []).Concat(feedBases.Select(feedBase => WindowsFeed(feedBase, channel, architecture))).Distinct();
    }

    /// <summary>Four-part version built from the package's major.minor.patch, or null without a package.</summary>
    public static Version? WindowsMinimumOffered(UpdatePackage? package) =>
        package is not null ? new(package.Version.Major, package.Version.Minor, package.Version.Patch, 0) : null;

    /// <summary>Bazaar app and web listing pages for a package.</summary>
    public static IEnumerable<Uri> BazaarPages(string packageName)
    {
        var id = Uri.EscapeDataString(packageName);
        return [new($"bazaar://details?id={id}"), new($"https://cafebazaar.ir/app/{id}")];
    }

    /// <summary>Windows platform name for the package target architecture.</summary>
    public static string WindowsPlatform(Architecture architecture) =>
        architecture is Architecture.X86 ? "windows-x86" : "windows-x64";
}
