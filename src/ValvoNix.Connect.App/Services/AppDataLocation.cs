/*
 * Gives the app's data folder: the user's Application Support directory joined with the package
 * name, throwing IOException when no path comes back.
 */
using Foundation;

namespace ValvoNix.Connect.App.Services;

internal static class AppDataLocation
{
    internal static string Root =>
        Path.Join(
            NSFileManager.DefaultManager.GetUrls(NSSearchPathDirectory.ApplicationSupportDirectory, NSSearchPathDomain.User)[0].Path
                ?? throw new IOException("The Application Support folder is unavailable."),
            AppInfo.Current.PackageName);
}
