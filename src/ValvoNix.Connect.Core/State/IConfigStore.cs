using System.Threading;
using System.Threading.Tasks;
using ValvoNix.Connect.Core.Resolution;

namespace ValvoNix.Connect.Core.State;

/// <summary>
/// Each returned ValueTask must be awaited only once, never stored and awaited again.
/// </summary>
public interface IConfigStore {
    ValueTask<VerificationResult<LoadedTrustState>> LoadAsync(CancellationToken cancellationToken);

    ValueTask<VerificationResult<RecoveryTrustState>> LoadForRecoveryAsync(CancellationToken cancellationToken);

    ValueTask<bool> CommitAsync(TrustState state, CancellationToken cancellationToken);

    ValueTask ResetAsync(CancellationToken cancellationToken);
}
