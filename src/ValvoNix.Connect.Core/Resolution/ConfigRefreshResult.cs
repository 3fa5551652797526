/*
 * Pairs the status of a configuration refresh with the loaded trust state and a failure reason,
 * which may be null.
 */
using ValvoNix.Connect.Contracts.Errors;
using ValvoNix.Connect.Core.State;

namespace ValvoNix.Connect.Core.Resolution;

public sealed record ConfigRefreshResult(
    ConfigRefreshStatus Status,
    LoadedTrustState State,
    FailureReason? Failure);

public enum ConfigRefreshStatus {
    Accepted,
    TrustUpdated,
    Unchanged,
    Unavailable,
    Rejected
}
