/*
 * Downloads an update feed to a local file, checks it, and hands the file to a launcher. The
 * feed's MainPackage must carry the expected package name and the installed publisher, must not
 * request ForceUpdateFromAnyVersion, and must have a parsable version that is newer than the
 * installed one and not below minimumOffered. Cancellation, I/O and access errors are returned as
 * Failed rather than thrown.
 */
using System.Xml;
using System.Xml.Linq;
using ValvoNix.Connect.Core.Updates;

namespace ValvoNix.Connect.App.Services;

internal sealed class WindowsUpdateFeedInstaller(AppPackageDownloader downloader)
{
    private const string PackageName = "com.valvonix.connect";

    internal async Task<AppUpdateResult> OpenAsync(Uri feed, string path, Version installedVersion,
        string? installedPublisher, Func<string, Task<bool>> launchFile,
        IProgress<UpdateDownloadProgress>? progress, CancellationToken cancellationToken,
        Version? minimumOffered = null)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            if (!await downloader.TryDownloadAsync(feed, path, progress, cancellationToken).ConfigureAwait(false))
                return AppUpdateResult.Failed;
            try
            {
                // This root-only parse intentionally supports only ValvoNix's feed.
                var root = XDocument.Load(path).Root;
                var main = root?.Elements().FirstOrDefault(element =>
                    element.Name.LocalName == "MainPackage");
                // A null installed publisher fails the check, so a feed is never launched when the
                // installation's publisher is unknown; the publisher comparison is ordinal and
                // case-sensitive.
                if (main?.Attribute("Name")?.Value != PackageName || installedPublisher is null
                    || !string.Equals(main.Attribute("Publisher")?.Value, installedPublisher,
                            StringComparison.Ordinal)
                    || (root!.Elements().Where(element => element.Name.LocalName == "UpdateSettings")
                            .Elements().Any(element =>
                                element.Name.LocalName == "ForceUpdateFromAnyVersion")
                        || !Version.TryParse(main.Attribute("Version")?.Value, out var version)))
                {
                    return AppUpdateResult.Failed;
                }
                // Equal versions count as not newer and give NoNewerPackage rather than Failed;
                // when minimumOffered is null the lifted comparison on the next line is false, so
                // no minimum applies.
                if (version <= installedVersion) return AppUpdateResult.NoNewerPackage;
                // The offered version must not fall below the given minimum.
                if (version < minimumOffered) return AppUpdateResult.Failed;
                // Cancellation is checked once more just before launching, since the launch
                // delegate takes no token.
                cancellationToken.ThrowIfCancellationRequested();
                return await launchFile(path).ConfigureAwait(true)
                    ? AppUpdateResult.Started : AppUpdateResult.Failed;
            }
            catch (Exception ex) when (ex is XmlException or IOException
                or InvalidOperationException or System.Runtime.InteropServices.COMException)
            {
                // Malformed XML and file or COM errors from loading or launching are reported as
                // Failed, the same as a rejected feed.
                return AppUpdateResult.Failed;
            }
        }
        catch (OperationCanceledException) { return AppUpdateResult.Failed; }
        catch (IOException) { return AppUpdateResult.Failed; }
        catch (UnauthorizedAccessException) { return AppUpdateResult.Failed; }
    }
}
