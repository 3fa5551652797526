/*
 * Imports operator-supplied recovery material into durable trust state. Input starting with '{' is
 * read as a JSON bundle of one to eight root artifacts plus a config, and any other input is read
 * as a bare config artifact. Bundle roots not already held are verified by a RootChainExtender
 * that reads them through an in-memory transport. The resulting chain is then anchored against
 * minimumRoots, and the config is verified, time-checked and admitted before any commit. Every
 * failing step returns a Rejected result carrying its reason, and the store is written only after
 * all steps pass.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using ValvoNix.Connect.Contracts.Config;
using ValvoNix.Connect.Contracts.Errors;
using ValvoNix.Connect.Contracts.Serialization;
using ValvoNix.Connect.Contracts.Trust;
using ValvoNix.Connect.Core.Resolution;
using ValvoNix.Connect.Core.Trust;
using ValvoNix.Connect.Core.Validation;

namespace ValvoNix.Connect.Core.State;

public sealed class RecoveryImporter
{
    private const int MaxBundleRoots = 8;

    // A bare v1 config fits within 64 KiB; this larger cap is reserved for explicitly
    // supplied recovery bundles, which also carry up to eight roots.
    public const int MaxBundleBytes = 256 * 1024;

    private readonly IConfigStore _store;
    private readonly ConfigTimeEvaluator _timeEvaluator;

    public RecoveryImporter(IConfigStore store, ConfigTimeEvaluator timeEvaluator)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(timeEvaluator);
        _store = store;
        _timeEvaluator = timeEvaluator;
    }

    public async ValueTask<RecoveryImportResult> ImportAsync(
        ReadOnlyMemory<byte> file, ConfigVerificationContext context, CancellationToken cancellationToken,
        // The chain that durable state already held before the operator supplied this
        // material. An empty chain means nothing was held yet (first start); null skips
        // the anchoring check.
        RootChain? minimumRoots = null)
    {
        ArgumentNullException.ThrowIfNull(context);
        var span = file.Span;
        // The first byte picks both the format and the size cap. An empty file is not treated as a
        // bundle and is checked against the artifact cap.
        var recovering = span.Length >= 1 && span[0] == (byte)'{';
        // For example, a 100 KiB input starting with '{' passes the 256 KiB bundle cap, while the
        // same size without '{' is measured against JwsCompactVerifier.MaxArtifactBytes instead.
        if (file.Length > (recovering ? MaxBundleBytes : JwsCompactVerifier.MaxArtifactBytes))
        {
            return Rejected(FailureReason.ArtifactTooLarge);
        }

        IReadOnlyList<byte[]> roots = Array.Empty<byte[]>();
        byte[] config;
        if (recovering)
        {
            var bundle = ReadBundle(file.Span);

            if (bundle is null)
            {
                return Rejected(FailureReason.PayloadMalformed);
            }

            (roots, config) = bundle.Value;
        }
        else
        {
            config = file.ToArray();
        }

        var observed = await _store.LoadForRecoveryAsync(cancellationToken).ConfigureAwait(false);
        if (!observed.IsAccepted)
        {
            var loadFailure = observed.Failure;
            return Rejected(loadFailure!.Value);
        }

        var priorState = observed.Value.State;
        var chain = observed.Value.Chain;
        // A root conflict recorded earlier blocks every import, even before any supplied roots are
        // looked at.
        if (priorState.RootConflictObserved)
        {
            return Rejected(FailureReason.RootConflict);
        }

        // This is the transition count before extension. It is compared after config verification
        // to tell whether the bundle added any new roots.
        var heldTransitions = chain.Transitions.Count;
        if (roots.Count > 0)
        {
            var extended = await ExtendAsync(chain, roots, context, priorState.LastTrustedTime, cancellationToken).ConfigureAwait(false);
            if (!extended.IsAccepted)
            {
                var extensionFailure = extended.Failure;
                return Rejected(extensionFailure!.Value);
            }

            chain = extended.Value;
        }

        // Anchoring to the durable chain happens AFTER the supplied roots were verified as
        // authentic, and BEFORE any config signature is checked: an unauthenticated root
        // set must not be able to mint a different chain and still be imported.
        if (minimumRoots is not null && !chain.Extends(minimumRoots))
        {
            return Rejected(FailureReason.RootConflict);
        }

        var verified = ConfigVerifier.Verify(config, chain, context);
        if (!verified.IsAccepted)
        {
            var configFailure = verified.Failure;
            return Rejected(configFailure!.Value);
        }

        var extendedChain = chain.Transitions.Count > heldTransitions;
        // Only an extended chain changes the state: every transition artifact is recorded, and the
        // trusted time moves forward to the newest root issue time if that is later.
        var state = !extendedChain ? priorState : priorState with
        {
            // The pinned time is max(observed, newest authenticated root wall time).
            RootTransitions = [.. chain.Transitions.Select(transition => transition.Artifact)],
            LastTrustedTime = ConfigAdmission.ToWholeUtcSecond(
                chain.LastRootIssuedAt > priorState.LastTrustedTime ? chain.LastRootIssuedAt : priorState.LastTrustedTime)
        };

        var networkFailure = _timeEvaluator.GetNetworkFailure(state, chain, verified.Value);
        if (networkFailure is not null)
        {
            return Rejected(networkFailure.Value);
        }

        var admitted = ConfigAdmission.Evaluate(state, chain, verified.Value, config);
        if (!admitted.IsAccepted)
        {
            var admissionFailure = admitted.Failure;
            return Rejected(admissionFailure!.Value);
        }

        var imported = LoadedTrustState.Create(admitted.Value.State, chain, verified.Value);
        // When admission needs no commit and no root was added, nothing is written and the caller
        // still gets the loaded state.
        if (!admitted.Value.RequiresCommit && !extendedChain)
        {
            return new RecoveryImportResult(RecoveryImportStatus.AlreadyCurrent, imported, null);
        }

        var committed = await _store.CommitAsync(admitted.Value.State, cancellationToken).ConfigureAwait(false);
        // If the store declines the commit, the status is NotStored and no state is returned, so
        // the caller cannot use an unsaved import.
        return new RecoveryImportResult(committed ? RecoveryImportStatus.Imported : RecoveryImportStatus.NotStored, committed ? imported : null, null);
    }

    /// <summary>
    /// The first loop finds the held transition that matches roots[0], and the second counts how
    /// many following bundle roots match held transitions in order. Only the roots after that
    /// prefix go to the extender. For example, with 3 held transitions and a bundle matching
    /// transitions 1 and 2 plus one new root, covered is 1, heldPrefix is 2, and one root is
    /// requested as version NewestRoot.RootVersion + 1. If roots[0] matches nothing, every root is
    /// treated as new. The caller guarantees that roots is non-empty.
    /// </summary>
    private async ValueTask<VerificationResult<RootChain>> ExtendAsync(
        RootChain chain, IReadOnlyList<byte[]> roots, ConfigVerificationContext context, DateTimeOffset lastTrustedTime, CancellationToken cancellationToken)
    {
        var held = chain.Transitions.Count;
        var covered = 0;
        while (covered < held && !IsHeld(chain, covered, roots[0]))
        {
            covered++;
        }

        var heldPrefix = 0;
        while (covered + heldPrefix < held && heldPrefix < roots.Count && IsHeld(chain, covered + heldPrefix, roots[heldPrefix]))
        {
            heldPrefix++;
        }

        var missing = roots.Skip(heldPrefix).ToArray();
        if (missing.Length == 0)
        {
            return VerificationResult<RootChain>.Accept(chain);
        }

        var transport = new BundleRoots(missing, context.Channel, chain.NewestRoot.RootVersion + 1);
        var extended = await new RootChainExtender(transport, _timeEvaluator.TimeProvider, context.AppId)
            .ExtendAsync(chain, context.Channel, lastTrustedTime, cancellationToken)
            .ConfigureAwait(false);
        var extensionFailure = extended.Failure;
        return extensionFailure is null ? VerificationResult<RootChain>.Accept(extended.Chain) : VerificationResult<RootChain>.Reject(extensionFailure.Value);
    }

    /// <summary>
    /// Each transition is checked under the policy that governed it: the factory root for the
    /// first, otherwise the previous transition's policy.
    /// </summary>
    private static bool IsHeld(RootChain chain, int index, byte[] root)
        => chain.Transitions[index].MatchesArtifact(
            root,
            index == 0 ? chain.FactoryRoot : chain.Transitions[index - 1].Policy);

    /// <summary>
    /// Returns null when parsing fails, when the root count is outside 1 to MaxBundleRoots, or when
    /// any root is not a JSON object. Each root's raw UTF-8 bytes are copied into an array, and the
    /// config string is encoded as UTF-8.
    /// </summary>
    private static (IReadOnlyList<byte[]> Roots, byte[] Config)? ReadBundle(ReadOnlySpan<byte> file)
    {
        var parsed = PayloadParser.Parse(file, ContractsJsonContext.Default.RecoveryBundle);
        if (!parsed.IsAccepted || parsed.Value!.Roots is not { Count: >= 1 and <= MaxBundleRoots }
                               || parsed.Value.Roots.Any(root => root.ValueKind != JsonValueKind.Object))
        {
            return null;
        }

        var roots = new List<byte[]>();
        roots.AddRange(parsed.Value.Roots.Select(root => JsonMarshal.GetRawUtf8Value(root).ToArray()));
        var config = Encoding.UTF8.GetBytes(parsed.Value.Config);
        return (roots, config);
    }

    /// <summary>
    /// Serves the missing roots at the paths the extender requests, with root index i mapped to
    /// version firstVersion + i. Any other path yields NotFound.
    /// </summary>
    private sealed class BundleRoots : IConfigTransport
    {
        private readonly IReadOnlyList<byte[]> _roots;
        private readonly ConfigChannel _channel;
        private readonly int _firstVersion;

        public BundleRoots(IReadOnlyList<byte[]> roots, ConfigChannel channel, int firstVersion)
        {
            _roots = roots;
            _channel = channel;
            _firstVersion = firstVersion;
        }

        public ValueTask<ArtifactFetchResult> FetchAsync(string relativePath, CancellationToken cancellationToken)
        {
            for (var index = 0; index < _roots.Count; index++)
            {
                if (relativePath == RootChainExtender.RootPath(_channel, _firstVersion + index))
                {
                    return new ValueTask<ArtifactFetchResult>(ArtifactFetchResult.Found(_roots[index]));
                }
            }

            return ValueTask.FromResult(ArtifactFetchResult.NotFound());
        }
    }

    /// <summary>
    /// Rejected results never carry state, only the failure reason.
    /// </summary>
    private static RecoveryImportResult Rejected(FailureReason reason)
        => new(RecoveryImportStatus.Rejected, null, reason);
}
