namespace ValvoNix.Connect.Core.Updates;

/// <summary>
/// Runs update attempts in order over candidate packages, App Installer feeds and store pages.
/// </summary>
public static class UpdateInstallation
{
    /// <summary>
    /// Downloads candidates in order and launches the first downloaded package that is newer than the installed one.
    /// </summary>
    public static async Task<AppUpdateResult> InstallFirstNewerPackageAsync(
        IEnumerable<PackageCandidate> candidates,
        Func<PackageCandidate, Task<bool>> download,
        Func<bool> isNewer,
        Func<Task> launch)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        ArgumentNullException.ThrowIfNull(download);
        ArgumentNullException.ThrowIfNull(isNewer);
        ArgumentNullException.ThrowIfNull(launch);

        var downloaded = false;
        foreach (var candidate in candidates)
        {
            // A failed download only skips this candidate.
            if (!await download(candidate).ConfigureAwait(true))
            continue;
            downloaded = true;
            // isNewer receives no candidate, so it must judge what the latest successful download
            // left behind.
            if (!isNewer())
            continue;
            try
            {
                await launch().ConfigureAwait(true);
                return AppUpdateResult.Started;
            }
#pragma warning disable CA1031
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                return AppUpdateResult.Failed;
            }
#pragma warning restore CA1031
        }
        // An empty list or no successful download gives Failed. Downloads that were never newer
        // give NoNewerPackage.
        return downloaded ? AppUpdateResult.NoNewerPackage : AppUpdateResult.Failed;
    }

    /// <summary>Opens feeds in order until one starts an update.</summary>
    public static async Task<AppUpdateResult> OpenFirstNewerFeedAsync(IEnumerable<Uri> feeds, Func<Uri, Task<AppUpdateResult>> open)
    {
        ArgumentNullException.ThrowIfNull(feeds);
        ArgumentNullException.ThrowIfNull(open);
        var notNewer = false;
        foreach (var feed in feeds)
        {
            // Exceptions from open propagate here, unlike in the store-page loop.
            var result = await open(feed).ConfigureAwait(true);
            if (result is AppUpdateResult.Started)
            return result;
            // NoNewerPackage from any feed wins over Failed once no feed starts.
            notNewer |= result is AppUpdateResult.NoNewerPackage;
        }
        return notNewer ? AppUpdateResult.NoNewerPackage : AppUpdateResult.Failed;
    }

    /// <summary>
    /// Opens the first store page the handler accepts; a failing page falls through to the next one.
    /// </summary>
    public static async Task<AppUpdateResult> OpenFirstStorePageAsync(
        IEnumerable<Uri> pages,
        Func<Uri, Task<bool>> open)
    {
        ArgumentNullException.ThrowIfNull(pages);
        ArgumentNullException.ThrowIfNull(open);
        foreach (var page in pages)
        {
            try
            {
                // A false result or an exception moves on to the next page. An empty list gives
                // Failed.
                if (await open(page).ConfigureAwait(true))
                return AppUpdateResult.Started;
            }
#pragma warning disable CA1031 // try next listed store alias
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
            }
#pragma warning restore CA1031
        }
        return AppUpdateResult.Failed;
    }
}
