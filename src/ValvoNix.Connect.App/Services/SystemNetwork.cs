using Microsoft.Maui.Networking;

namespace ValvoNix.Connect.App.Services;

/// <summary>
/// NetworkAccess.None and Local are the only states that answer false.
/// </summary>
internal static class SystemNetwork
{
    // An unknown access state counts as reachable; only a known lack of internet access answers false.
    public static bool HasInternet(NetworkAccess access) =>
        access is NetworkAccess.Unknown or NetworkAccess.ConstrainedInternet or NetworkAccess.Internet;

    // Reads the current platform connectivity state through MAUI's Connectivity service.
    public static bool HasInternet() => HasInternet(Connectivity.Current.NetworkAccess);
}
