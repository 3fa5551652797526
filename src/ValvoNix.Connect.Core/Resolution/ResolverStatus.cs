namespace ValvoNix.Connect.Core.Resolution;

/// <summary>
/// Start is 0, so an unset ResolverStatus reads as Start.
/// </summary>
public enum ResolverStatus {
    Start,
    LoadTrustAndCache,
    RefreshConfig,
    ValidateAndAccept,
    ProbeCandidates,
    ReadyFull,
    ReadyReadOnly,
    AuthUnavailable,
    Suspect,
    Failover,
    SecurityBlocked,
    OfflineRecovery,
    RevalidateAndProbe
}
