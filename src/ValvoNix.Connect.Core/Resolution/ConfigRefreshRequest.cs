/*
 * Carries configuration refresh data: a request naming the loaded trust state, sources,
 * verification context, time budget and root-check flag, and a result holding the best verified
 * candidate or a failure.
 */
using ValvoNix.Connect.Contracts.Errors;
using ValvoNix.Connect.Core.State;
using ValvoNix.Connect.Core.Trust;
using ValvoNix.Connect.Core.Validation;

namespace ValvoNix.Connect.Core.Resolution;

public sealed record ConfigCandidate(VerifiedConfig Verified, RootChain Chain, ReadOnlyMemory<byte> Artifact);

public sealed record ConfigFetchResult(
    ConfigCandidate? Best,
    FailureReason? Failure,
    RootChain? UpdatedChain = null)
{
    public bool HasRootConflict { get; init; }
}

public sealed record ConfigRefreshRequest(
    LoadedTrustState Current,
    IReadOnlyList<Uri> Sources,
    ConfigVerificationContext Context,
    TimeSpan Budget,
    bool CheckRoots);
