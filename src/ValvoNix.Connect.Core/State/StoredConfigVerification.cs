/*
 * Verifies a stored config against the current root chain. If it fails only because it has
 * expired, is not yet valid or shows a rollback counter regression, the same check is retried
 * against shorter prefixes of the chain. A full pass reports the config as both historical and
 * active. A prefix pass reports it as historical only and keeps the original failure.
 */
using ValvoNix.Connect.Contracts.Errors;
using ValvoNix.Connect.Core.Trust;
using ValvoNix.Connect.Core.Validation;

namespace ValvoNix.Connect.Core.State;

internal sealed record StoredConfigVerification(VerifiedConfig? Historical, VerifiedConfig? Active, FailureReason? Failure);

internal static class StoredConfigVerifier
{
    internal static VerificationResult<StoredConfigVerification> Verify(
        ReadOnlySpan<byte> artifact, RootChain chain, ConfigVerificationContext context)
    {
        var accepted = ConfigVerifier.Verify(artifact, chain, context);
        if (accepted.IsAccepted)
        {
            return VerificationResult<StoredConfigVerification>.Accept(new StoredConfigVerification(accepted.Value, accepted.Value, null));
        }

        if (accepted.Failure is FailureReason.ConfigExpired or FailureReason.ConfigNotYetValid or FailureReason.RollbackCounterRegression)
        {
            // Prefixes are tried from longest to shortest, down to length zero, so the longest
            // prefix that accepts the artifact is used.
            for (var prefixLength = chain.Transitions.Count - 1; prefixLength >= 0; prefixLength--)
            {
                var historical = ConfigVerifier.Verify(artifact, chain.Prefix(prefixLength), context);
                if (historical.IsAccepted)
                {
                    return VerificationResult<StoredConfigVerification>.Accept(new StoredConfigVerification(historical.Value, null, accepted.Failure));
                }
            }
        }

        return VerificationResult<StoredConfigVerification>.Reject(accepted.Failure!.Value);
    }
}
