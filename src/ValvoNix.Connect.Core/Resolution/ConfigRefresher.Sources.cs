using ValvoNix.Connect.Contracts.Errors;
using ValvoNix.Connect.Core.Trust;
using ValvoNix.Connect.Core.Validation;

namespace ValvoNix.Connect.Core.Resolution;

public sealed partial class ConfigRefresher
{
    /// <summary>
    /// Reads one source: its successor roots first when the request checks roots, then its config artifact,
    /// verified under the chain this source leads to. A transfer failure leaves the source without a candidate.
    /// </summary>
    private async Task<SourceOutcome> FetchFromAsync(
        ConfigRefreshRequest request,
        Uri source,
        CancellationToken cancellationToken)
    {
        IConfigTransport transport = _transportFactory(source);
        // Pending roots, adopted but not yet persisted, take precedence, so each source is read
        // against the furthest chain known.
        RootChain chain = request.Current.PendingRoots ?? request.Current.Chain;
        FailureReason? rootFailure = null;
        if (request.CheckRoots)
        {
            RootChainExtensionResult extension = await new RootChainExtender(
                    transport, _timeProvider, request.Context.AppId)
                .ExtendAsync(chain, request.Context.Channel, request.Current.State.LastTrustedTime, cancellationToken)
                .ConfigureAwait(false);
            chain = extension.Chain;
            rootFailure = extension.Failure;
            // A transfer failure during root extension abandons the config fetch. The chain
            // extended so far is still returned, so roots already obtained count in Choose.
            if (extension.TransferFailed)
            {
                return new SourceOutcome(null, FailureReason.TransferFailed, chain);
            }
        }

        ArtifactFetchResult fetched;
        // Caller cancellation propagates. An OperationCanceledException without it, such as a
        // transport timeout, becomes a transfer failure like IO or HTTP errors.
        try
        {
            fetched = await transport.FetchAsync(source.AbsolutePath, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (
            exception is IOException or HttpRequestException ||
            exception is OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return new SourceOutcome(null, FailureReason.TransferFailed, chain);
        }
        if (fetched.Status != ArtifactFetchStatus.Found)
        {
            // A root failure from this source is reported in preference to the generic transfer
            // failure.
            return new SourceOutcome(null, rootFailure ?? FailureReason.TransferFailed, chain);
        }

        // The installed app version is ignored here; the minimum version is decided later from the
        // winning artifact only.
        VerificationResult<VerifiedConfig> verified = VerifyForOrdering(fetched.Artifact.Span, chain, request.Context);
        return verified.IsAccepted
            ? new SourceOutcome(new ConfigCandidate(verified.Value, chain, fetched.Artifact), rootFailure, chain)
            : new SourceOutcome(null, verified.Failure, chain);
    }
}
