/*
 * Verifies a signed app notice against the newest root of a chain and the caller's app and
 * channel. It returns either a detached copy of the notice or the first failure found. The checks
 * run in a fixed order: open the artifact, authorize the signer key, structural checks, context
 * match, semantic checks, then the expiry and issue-time clock checks.
 */
using ValvoNix.Connect.Contracts.Errors;
using ValvoNix.Connect.Contracts.Notices;
using ValvoNix.Connect.Contracts.Serialization;
using ValvoNix.Connect.Core.Trust;

namespace ValvoNix.Connect.Core.Validation;

public static class AppNoticeVerifier
{
    public const string Type = "app-notice+jws";

    public static VerificationResult<AppNotice> Verify(
        ReadOnlySpan<byte> artifact,
        RootChain chain,
        ConfigVerificationContext context,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(chain);
        ArgumentNullException.ThrowIfNull(context);
        ArgumentException.ThrowIfNullOrEmpty(context.AppId);

        // Only the newest root is consulted, and it is passed to both opening and signer
        // authorization.
        var activeRoot = chain.NewestRoot;
        var opened = SignedArtifact.Open(
            artifact,
            activeRoot,
            context.AppId,
            Type,
            ContractsJsonContext.Default.AppNotice);
        if (!opened.IsAccepted)
        {
            return Reject(opened.Failure.Value);
        }

        var (notice, jws) = opened.Value;
        // Authorization uses the values carried inside the notice, so the context comparison below
        // is what ties them to the caller.
        var authorization = RootPolicyVerifier.AuthorizeSigner(
            activeRoot,
            jws.KeyId,
            notice.AppId,
            notice.Channel,
            notice.ConfigEpoch,
            notice.IssuedAt,
            notice.ExpiresAt);
        if (!authorization.IsAccepted)
        {
            return Reject(authorization.Failure.Value);
        }

        var structural = StructuralValidator.Validate(notice);
        if (!structural.IsAccepted)
        {
            return Reject(structural.Failure.Value);
        }

        if (notice.AppId != context.AppId || notice.Channel != context.Channel)
        {
            return Reject(FailureReason.ContextMismatch);
        }

        var semantic = SemanticValidator.Validate(notice);
        if (!semantic.IsAccepted)
        {
            return Reject(semantic.Failure.Value);
        }

        // Expiry is exclusive: when now equals ExpiresAt the notice is already rejected.
        if (now >= notice.ExpiresAt)
        {
            return Reject(FailureReason.ClockUsable);
        }

        if (ClockPolicy.IsBehind(now, notice.IssuedAt))
        {
            return Reject(FailureReason.ClockFresh);
        }

        // The with-copy plus a spread into a new collection keeps the returned notice from sharing
        // its Platforms list with the parsed one, and null stays null.
        var detached = notice with
        {
            Platforms = notice.Platforms is null ? null : [.. notice.Platforms]
        };
        return VerificationResult<AppNotice>.Accept(detached);
    }

    private static VerificationResult<AppNotice> Reject(FailureReason failure) =>
        VerificationResult<AppNotice>.Reject(failure);
}
