using System.Net.Http;
using System.Runtime.CompilerServices;
using ValvoNix.Connect.Contracts.Config;
using ValvoNix.Connect.Contracts.Errors;
using ValvoNix.Connect.Contracts.Serialization;
using ValvoNix.Connect.Contracts.Trust;
using ValvoNix.Connect.Core.Resolution;
using ValvoNix.Connect.Core.Validation;
using System.Linq;

namespace ValvoNix.Connect.Core.Trust;

/// <summary>Extends an already trusted root chain with verified successor roots.</summary>
public sealed class RootChainExtender
{
    /// <summary>
    /// Caps successor roots appended per call. Hitting the cap returns ReachedTransitionLimit true,
    /// and the caller can call again to continue from the returned chain.
    /// </summary>
    private const int MaxTransitionsPerCycle = 8;
    private const int MaxRootArtifactBytes = 65536;
    private readonly IConfigTransport _transport;
    private readonly TimeProvider _timeProvider;
    private readonly string _appId;

    /// <param name="transport">Channel transport providing root successor artifacts.</param>
    /// <param name="timeProvider">Clock used for root-successor negative-clock checks.</param>
    /// <param name="appId">Consumer application identifier that every accepted root policy must match.</param>
    /// <exception cref="ArgumentNullException"><paramref name="transport"/> or <paramref name="timeProvider"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException"><paramref name="appId"/> is <see langword="null"/> or empty.</exception>
    public RootChainExtender(IConfigTransport transport, TimeProvider timeProvider, string appId)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(timeProvider);
        ArgumentException.ThrowIfNullOrEmpty(appId);
        _transport = transport;
        _timeProvider = timeProvider;
        _appId = appId;
    }

    /// <summary>Extends <paramref name="chain"/> with verified successor roots, up to the fixed per-cycle bound.</summary>
    /// <param name="chain">Already trusted root chain to extend.</param>
    /// <param name="channel">Configuration channel whose root directory is queried.</param>
    /// <param name="lastTrustedTime">Last trusted timestamp used solely for negative-clock comparisons on new roots.</param>
    /// <param name="cancellationToken">Token for cancelling the extension cycle.</param>
    /// <returns>A <see cref="RootChainExtensionResult"/> with the extended chain, success indicators, and any failure reason.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="chain"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="channel"/> is not a defined enum value.</exception>
    public async ValueTask<RootChainExtensionResult> ExtendAsync(
        RootChain chain,
        ConfigChannel channel,
        DateTimeOffset lastTrustedTime,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(chain);
        // Rejects an undefined channel before any fetch, so the documented
        // ArgumentOutOfRangeException comes before any transport work.
        _ = ChannelPath(channel);
        int added = 0;
        while (added < MaxTransitionsPerCycle)
        {
            // Checked on every pass because each appended root can raise chain.LastRootIssuedAt
            // and with it the clock floor.
            FailureReason? contextFailure = CheckContextAndClock(chain, lastTrustedTime);
            if (contextFailure.HasValue)
            {
                return new RootChainExtensionResult(chain, added, false, contextFailure);
            }

            // At int.MaxValue the next version would overflow to int.MinValue, so extension stops
            // here.
            if (cancellationToken.IsCancellationRequested || chain.NewestRoot.RootVersion == int.MaxValue)
            {
                return new RootChainExtensionResult(chain, added, false, FailureReason.TransferFailed);
            }

            int nextVersion = chain.NewestRoot.RootVersion + 1;
            string rootPath = RootPath(channel, nextVersion);
            ArtifactFetchResult? fetched;
            try
            {
                fetched = await _transport.FetchAsync(rootPath, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException and not AccessViolationException)
            {
                // TransferFailed is true only for I/O or HTTP errors, or for a cancellation the
                // caller's token did not request, such as a timeout. Caller cancellation and other
                // exceptions still report FailureReason.TransferFailed but leave the flag false.
                bool transferFailed = (exception is IOException or HttpRequestException) ||
                    (exception is OperationCanceledException && !cancellationToken.IsCancellationRequested);
                return new RootChainExtensionResult(chain, added, false, FailureReason.TransferFailed)
                {
                    TransferFailed = transferFailed,
                };
            }
            // The fetch awaits, so the clock may have changed; context and clock are checked again
            // with the time after it returns.
            contextFailure = CheckContextAndClock(chain, lastTrustedTime);
            if (contextFailure.HasValue)
            {
                return new RootChainExtensionResult(chain, added, false, contextFailure);
            }
            // A result that completes after the caller cancelled is discarded rather than
            // verified.
            if (cancellationToken.IsCancellationRequested)
            {
                return new RootChainExtensionResult(chain, added, false, FailureReason.TransferFailed);
            }
            if (fetched is null || fetched.Status == ArtifactFetchStatus.Failed)
            {
                return new RootChainExtensionResult(chain, added, false, FailureReason.TransferFailed)
                {
                    TransferFailed = true,
                };
            }

            // No published successor is a normal stop: no failure, and ReachedTransitionLimit is
            // false.
            if (fetched.Status == ArtifactFetchStatus.NotFound)
            {
                return new RootChainExtensionResult(chain, added, false, Failure: null);
            }
            // The size limit is checked before the artifact is copied to an array.
            if (fetched.Artifact.Length > MaxRootArtifactBytes)
            {
                return new RootChainExtensionResult(chain, added, false, FailureReason.JwsEnvelopeTooLarge);
            }
            byte[] artifact = fetched.Artifact.ToArray();

            VerificationResult<RootChain> extended = VerifyAndAppendSuccessor(chain, artifact, nextVersion);
            if (!extended.IsAccepted)
            {
                return new RootChainExtensionResult(chain, added, false, extended.Failure);
            }

            // The floor is the later of lastTrustedTime and the new root's issue time. If the
            // clock is behind it, the result keeps the chain from before this root.
            DateTimeOffset adoptedRootTime = Max(lastTrustedTime, extended.Value!.LastRootIssuedAt);
            if (IsClockSuspect(adoptedRootTime))
            {
                return new RootChainExtensionResult(chain, added, false, FailureReason.ClockSuspect);
            }
            if (cancellationToken.IsCancellationRequested)
            {
                return new RootChainExtensionResult(chain, added, false, FailureReason.TransferFailed);
            }

            // The chain is replaced only after every check, so each early return carries the last
            // fully verified chain and its count.
            chain = extended.Value;
            added++;
        }

        return new RootChainExtensionResult(chain, added, true, Failure: null);
    }

    /// <summary>
    /// The artifact must meet the current newest root's threshold before its payload is parsed,
    /// then meet the threshold of its own declared root keys. Both checks run over the same bytes.
    /// </summary>
    private VerificationResult<RootChain> VerifyAndAppendSuccessor(RootChain chain, byte[] artifact, int nextVersion)
    {
        VerificationResult<VerifiedGeneralJws> envelope = JwsGeneralVerifier.Verify(artifact, chain.NewestKeys, chain.NewestRoot.Threshold);
        if (!envelope.IsAccepted)
        {
            return VerificationResult<RootChain>.Reject(envelope.Failure!.Value);
        }
        VerificationResult<RootPolicy> parsed = PayloadParser.Parse(envelope.Value!.Payload.Span, ContractsJsonContext.Default.RootPolicy);
        if (!parsed.IsAccepted)
        {
            return VerificationResult<RootChain>.Reject(parsed.Failure!.Value);
        }
        VerificationResult<RootPolicy> structural = StructuralValidator.Validate(parsed.Value!);
        if (!structural.IsAccepted)
        {
            return VerificationResult<RootChain>.Reject(structural.Failure!.Value);
        }
        VerificationResult<RootPolicy> appBound = RootPolicyVerifier.Validate(parsed.Value!, _appId);
        if (!appBound.IsAccepted)
        {
            return VerificationResult<RootChain>.Reject(appBound.Failure!.Value);
        }
        // The version must be exactly the newest plus one, so a skipped or replayed version is
        // rejected.
        if (appBound.Value!.RootVersion != nextVersion)
        {
            return VerificationResult<RootChain>.Reject(FailureReason.TransferFailed);
        }

        // A new signer may reuse a key or kid from any earlier root only if the current newest
        // root still lists it. Keys and kids are checked independently, so a retired key under a
        // new kid is rejected.
        HashSet<PublicJwk> activeSignerKeys = chain.NewestRoot.Signers.Select(signer => signer.PublicKey).ToHashSet();
        HashSet<string> activeSignerIds = chain.NewestRoot.Signers.Select(signer => signer.Kid).ToHashSet(StringComparer.Ordinal);
        SignerAuthorization[] priorSigners = chain.FactoryRoot.Signers
            .Concat(chain.Transitions.SelectMany(transition => transition.Policy.Signers))
            .ToArray();
        foreach (SignerAuthorization signer in appBound.Value!.Signers)
        {
            if (priorSigners.Any(
                previous => (!activeSignerKeys.Contains(signer.PublicKey) && previous.PublicKey == signer.PublicKey) ||
                    (!activeSignerIds.Contains(signer.Kid) && previous.Kid == signer.Kid)))
            {
                return VerificationResult<RootChain>.Reject(FailureReason.TransferFailed);
            }
        }

        TrustedKeySet nextKeys = RootPolicyVerifier.CreateRootKeySet(appBound.Value!);
        VerificationResult<VerifiedGeneralJws> nextRootEnvelope = JwsGeneralVerifier.Verify(artifact, nextKeys, appBound.Value!.Threshold);
        if (!nextRootEnvelope.IsAccepted)
        {
            return VerificationResult<RootChain>.Reject(nextRootEnvelope.Failure!.Value);
        }

        // The payload passed is the one verified against the previous root's keys.
        return VerificationResult<RootChain>.Accept(chain.Append(appBound.Value!, nextKeys, artifact, envelope.Value!.Payload.Span));
    }

    private FailureReason? CheckContextAndClock(RootChain chain, DateTimeOffset lastTrustedTime)
    {
        // The factory root's app id must equal the configured one, compared ordinally.
        if (!string.Equals(chain.FactoryRoot.AppId, _appId, StringComparison.Ordinal))
        {
            return FailureReason.AppIdMismatch;
        }
        return IsClockSuspect(Max(lastTrustedTime, chain.LastRootIssuedAt)) ? FailureReason.ClockSuspect : null;
    }

    bool IsClockSuspect(DateTimeOffset floor) => ClockPolicy.IsBehind(_timeProvider.GetUtcNow(), floor);

    /// <summary>Returns whether the newest root in <paramref name="chain"/> has not expired by the provided time provider.</summary>
    /// <param name="chain">Chain whose newest root expiry is checked.</param>
    /// <returns><see langword="true"/> when now is before <see cref="RootChain.NewestRoot"/> expiry.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="chain"/> is <see langword="null"/>.</exception>
    public bool IsNewestRootUnexpired(RootChain chain)
    {
        ArgumentNullException.ThrowIfNull(chain);
        // Strict comparison: at exactly ExpiresAt the root already counts as expired.
        return _timeProvider.GetUtcNow() < chain.NewestRoot.ExpiresAt;
    }

    /// <summary>Checks root chain context, monotonic time, and expiry of the newest root.</summary>
    /// <param name="chain">Root chain to check.</param>
    /// <param name="lastTrustedTime">Last trusted timestamp combined with the newest root RootIssuedAt for clock checks.</param>
    /// <returns><see cref="FailureReason.RootExpired"/> when expired, <see cref="FailureReason.AppIdMismatch"/> on context mismatch, <see cref="FailureReason.ClockSuspect"/> on clock failure, otherwise <see langword="null"/>.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="chain"/> is <see langword="null"/>.</exception>
    public FailureReason? CheckNewestRootUsable(RootChain chain, DateTimeOffset lastTrustedTime)
    {
        ArgumentNullException.ThrowIfNull(chain);
        FailureReason? contextFailure = CheckContextAndClock(chain, lastTrustedTime);
        // Context and clock failures take precedence over expiry.
        return contextFailure ?? (IsNewestRootUnexpired(chain) ? null : FailureReason.RootExpired);
    }

    internal static string ChannelPath(ConfigChannel channel) => channel switch
    {
        ConfigChannel.Staging => "staging",
        ConfigChannel.Production => "production",
        _ => throw new ArgumentOutOfRangeException(nameof(channel)),
    };

    /// <summary>
    /// Invariant culture keeps the version as plain digits, e.g. Production and 5 give
    /// "/production/roots/5.jws".
    /// </summary>
    internal static string RootPath(ConfigChannel channel, int version) =>
        $"/{ChannelPath(channel)}/roots/{version.ToString(System.Globalization.CultureInfo.InvariantCulture)}.jws";

    static DateTimeOffset Max(DateTimeOffset first, DateTimeOffset second) => first > second ? first : second;
}

/// <summary>Outcome of bounded root-chain extension.</summary>
/// <param name="Chain">Root chain after bounded extension attempt.</param>
/// <param name="TransitionsAdded">Number of successor roots verified and appended.</param>
/// <param name="ReachedTransitionLimit">Whether extension stopped after the fixed transition cap.</param>
/// <param name="Failure">Extension failure reason, or <see langword="null"/> when absent.</param>
public sealed record RootChainExtensionResult(
    RootChain Chain,
    int TransitionsAdded,
    bool ReachedTransitionLimit,
    FailureReason? Failure)
{
    /// <summary>Indicates whether extension failed because transport was unavailable or interrupted.</summary>
    public bool TransferFailed { get; init; }
}
