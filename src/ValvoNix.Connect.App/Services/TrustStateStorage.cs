using Foundation; using ValvoNix.Connect.Contracts.Config; using ValvoNix.Connect.Core.State;
namespace ValvoNix.Connect.App.Services;
static class TrustStateStorage {
    internal static string GetDirectoryPath(ConfigChannel channel) => TrustStateLocation.GetDirectory(GetStorageRoot(), channel);
    internal static string GetStorageRoot() {
        // The directory exists before the exclusion is set on it. CreateDirectory leaves an
        // existing directory as it is.
        var root = Path.Join(AppDataLocation.Root, "trust-state-storage"); Directory.CreateDirectory(root);
        // Trust state is installation metadata, not user data. Android and Apple restore both app and shared
        // media to a new install; update recovery must observe an empty trust store instead of inheriting old pins.
        using NSUrl u = NSUrl.FromFilename(root);
        // The root is never returned unless the backup exclusion succeeded.
        if (!u.SetResource(NSUrl.IsExcludedFromBackupKey, NSNumber.FromBoolean(true), out NSError error))
            throw new IOException("Unable to exclude trust state from Apple backup: " + error?.LocalizedDescription);
        return root;
    }
}
