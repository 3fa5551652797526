namespace ValvoNix.Connect.Core.Navigation;

public enum RecoveryNotice {
    RendererUnavailable,
    Unavailable,
    Offline,
    BlockedExpired,
    BlockedClock,
    BlockedCorrupt,
    BlockedVersion,
    Blocked
}

/// <summary>
/// Preparing is 0, so default(StartupStage) is Preparing.
/// </summary>
public enum StartupStage { Preparing, Refreshing, Probing }
