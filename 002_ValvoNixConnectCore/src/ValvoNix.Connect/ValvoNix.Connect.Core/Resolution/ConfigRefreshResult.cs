namespace ValvoNix.Connect.Core.Resolution;

public enum ConfigRefreshStatus {
    Accepted,
    TrustUpdated,
    Unchanged,
    Unavailable,
    Rejected
}
