/*
 * Keeps one encoded trust-state envelope in a directory and hands it out only after re-verifying
 * it from the factory root. Loading reads and decodes the envelope, replays its stored root
 * transitions onto the factory chain, verifies any stored config against that chain, and checks
 * the result against the high-water mark. When neither the envelope nor the directory exists, a
 * floor-level state is built in a sibling ".initializing" directory and moved into place. Commits
 * verify the candidate, then, under an in-process semaphore and an exclusive sibling lock file,
 * re-verify the current envelope, refuse downgrades and replace the target by renaming a flushed
 * temp file. Most rejection reasons are collapsed to RootChainInvalid.
 */
namespace ValvoNix.Connect.Core.State;

using ValvoNix.Connect.Contracts.Errors;
using ValvoNix.Connect.Core.Resolution;
using ValvoNix.Connect.Core.Trust;
using ValvoNix.Connect.Core.Validation;

public sealed class FileTrustStateStore : IConfigStore, IDisposable
{
    /// <summary>
    /// All three names resolve inside the store directory. The target is only ever replaced by
    /// renaming the temp file over it, and the previous file receives the displaced config
    /// artifact.
    /// </summary>
    internal const string TargetFileName = "trust-state.bin";
    internal const string TempFileName = "trust-state.tmp";
    internal const string PreviousFileName = "trust-state.prev";

    private readonly string _directory;
    private readonly string _lockPath;
    private readonly string _targetPath;
    private readonly string _tempPath;
    private readonly string _previousPath;
    private readonly FactoryTrustData _factory;
    private readonly ConfigVerificationContext _context;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Called at commit milestones. The public constructor passes null, so the hook only runs
    /// through the internal constructor.
    /// </summary>
    private readonly Action<CommitStep>? _stepHook;
    /// <summary>
    /// Serializes writers within this instance only. The exclusive lock file from OpenLock covers
    /// other handles to the same path.
    /// </summary>
    private readonly SemaphoreSlim _writer = new(1, 1);

    public FileTrustStateStore(
        string directory,
        FactoryTrustData factory,
        ConfigVerificationContext context,
        TimeProvider timeProvider)
        : this(directory, factory, context, timeProvider, null)
    {
    }

    internal FileTrustStateStore(
        string directory,
        FactoryTrustData factory,
        ConfigVerificationContext context,
        TimeProvider timeProvider,
        Action<CommitStep>? stepHook)
    {
        ArgumentException.ThrowIfNullOrEmpty(directory);
        ArgumentNullException.ThrowIfNull(factory);
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(timeProvider);
        // Negative floors are refused here because they seed the high-water mark of a fresh state
        // and are the lower bound in IsCoherent.
        ArgumentOutOfRangeException.ThrowIfNegative(factory.FloorEpoch);
        ArgumentOutOfRangeException.ThrowIfNegative(factory.FloorVersion);

        // Trimming the trailing separator makes the ".lock" and ".initializing" suffixes produce
        // siblings, not entries inside the directory. For example, ".../trust/" gives the lock
        // path ".../trust.lock", so ResetAsync can delete the directory while holding the lock.
        _directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        _lockPath = _directory + ".lock";
        _targetPath = Path.Join(_directory, TargetFileName);
        _tempPath = Path.Join(_directory, TempFileName);
        _previousPath = Path.Join(_directory, PreviousFileName);
        _factory = factory;
        _context = context;
        _timeProvider = timeProvider;
        _stepHook = stepHook;
    }

    public void Dispose() => _writer.Dispose();

    public async ValueTask<VerificationResult<LoadedTrustState>> LoadAsync(CancellationToken cancellationToken)
    {
        var loaded = await LoadVerifiedAsync(cancellationToken).ConfigureAwait(false);
        // A rejected result or a state without a config passes through unchanged. Only a stored
        // config is checked against its validity window.
        if (!loaded.IsAccepted || loaded.Value.Config is null) return loaded;

        var config = loaded.Value.Config.Config;
        var now = _timeProvider.GetUtcNow();
        // The window is half-open: now equal to NotBefore is valid, and now equal to ExpiresAt is
        // already expired.
        return now < config.NotBefore
            ? VerificationResult<LoadedTrustState>.Reject(FailureReason.ConfigNotYetValid)
            : now >= config.ExpiresAt
                ? VerificationResult<LoadedTrustState>.Reject(FailureReason.ConfigExpired)
                : loaded;
    }

    /// <summary>
    /// Recovery skips the validity-window check and returns only the state and its replayed chain,
    /// so an expired config still yields a usable root chain.
    /// </summary>
    public async ValueTask<VerificationResult<RecoveryTrustState>> LoadForRecoveryAsync(
        CancellationToken cancellationToken)
    {
        var loaded = await LoadVerifiedAsync(cancellationToken).ConfigureAwait(false);
        return loaded.IsAccepted
            ? VerificationResult<RecoveryTrustState>.Accept(new(loaded.Value.State, loaded.Value.Chain))
            : VerificationResult<RecoveryTrustState>.Reject(loaded.Failure!.Value);
    }

    private async ValueTask<VerificationResult<LoadedTrustState>> LoadVerifiedAsync(CancellationToken cancellationToken)
    {
        var factoryChain = RootChain.CreateFactory(_factory.Root, _context.AppId);
        if (!factoryChain.IsAccepted) return VerificationResult<LoadedTrustState>.Reject(factoryChain.Failure!.Value);

        var envelope = await ReadEnvelopeAsync(cancellationToken).ConfigureAwait(false);
        // Fresh initialization needs both the file and the directory to be absent. A directory
        // without a target file falls through to Corrupt below.
        if (envelope is null && !Directory.Exists(_directory))
        {
            await _writer.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                using var _ = OpenLock();
                // Re-read under both locks, because another caller may have initialized the store
                // between the first read and acquiring the locks.
                envelope = await ReadEnvelopeAsync(cancellationToken).ConfigureAwait(false);
                if (envelope is null && !Directory.Exists(_directory))
                    return await InitializeFreshAsync(factoryChain.Value, cancellationToken).ConfigureAwait(false);
            }
            finally { _writer.Release(); }
        }
        if (envelope is null) return Corrupt();
        // An oversized file reaches here as an empty array from ReadEnvelopeAsync, so its outcome
        // depends on Decode alone.
        var decoded = TrustStateCodec.Decode(envelope);
        if (!decoded.IsAccepted) return Corrupt();
        return await VerifyAsync(decoded.Value, factoryChain.Value, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The candidate is verified before taking the locks. CommitCoreAsync then re-verifies the
    /// current file under the locks. Encoding, verification and IO failures give false, while
    /// cancellation while waiting throws.
    /// </summary>
    public async ValueTask<bool> CommitAsync(TrustState state, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(state);
        cancellationToken.ThrowIfCancellationRequested();

        if (!TrustStateCodec.TryEncode(state, out var envelope)) return false;
        var factoryChain = RootChain.CreateFactory(_factory.Root, _context.AppId);
        if (!factoryChain.IsAccepted) return false;
        var verified = await VerifyAsync(state, factoryChain.Value, cancellationToken).ConfigureAwait(false);
        if (!verified.IsAccepted) return false;

        await _writer.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using var _ = OpenLock();
            return await CommitCoreAsync(verified.Value, envelope, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return false; }
        finally { _writer.Release(); }
    }

    /// <summary>
    /// Also removes any leftover ".initializing" sibling. The lock file lies outside the directory,
    /// so it survives and stays held during the deletion.
    /// </summary>
    public async ValueTask ResetAsync(CancellationToken cancellationToken)
    {
        await _writer.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using var _ = OpenLock();
            foreach (var path in new[] { _directory, _directory + ".initializing" })
                if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
        }
        finally { _writer.Release(); }
    }

    private async ValueTask<VerificationResult<LoadedTrustState>> InitializeFreshAsync(
        RootChain factoryChain,
        CancellationToken cancellationToken)
    {
        // The seed has no root transitions and no config, its high-water mark sits exactly at the
        // factory floor, and LastTrustedTime is the last root issuance rounded to a whole UTC
        // second. This satisfies IsCoherent for a config-less state.
        var state = new TrustState
        {
            FormatVersion = 1,
            RootTransitions = [],
            AcceptedConfig = null,
            HighWaterMark = new() { ConfigEpoch = _factory.FloorEpoch, ConfigVersion = _factory.FloorVersion, SigningInputSha256 = null },
            LastWorkingEndpoint = null,
            LastTrustedTime = ConfigAdmission.ToWholeUtcSecond(factoryChain.LastRootIssuedAt)
        };
        var initializing = _directory + ".initializing";
        if (Directory.Exists(initializing)) Directory.Delete(initializing, recursive: true);
        // The nested store targets the ".initializing" directory. Its commit runs with
        // initializing set, so the missing previous envelope is accepted and the CurrentValidated
        // hook is skipped.
        var nested = new FileTrustStateStore(initializing, _factory, _context, _timeProvider, _stepHook);
        var seed = new LoadedTrustState(state, factoryChain, null, null);
        if (!await nested.CommitCoreAsync(seed, TrustStateCodec.Encode(state), cancellationToken, true).ConfigureAwait(false))
            throw new IOException("The initial trust state could not be committed.");
        // At most five moves are tried, with delays of 50, 100, 150 and 200 ms between them. On
        // attempt 4 the filter is false, so the fifth failure propagates to the caller.
        for (var attempt = 0;; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // Readers see either no directory or a complete one, because the envelope is fully
                // written before the directory is renamed into place.
                Directory.Move(initializing, _directory);
                break;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException && attempt < 4)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(50 * (attempt + 1)), cancellationToken).ConfigureAwait(false);
            }
        }
        return VerificationResult<LoadedTrustState>.Accept(new(state, factoryChain, null, null));
    }

    private async ValueTask<VerificationResult<LoadedTrustState>> VerifyAsync(
        TrustState state,
        RootChain factoryChain,
        CancellationToken cancellationToken)
    {
        var chain = await ReplayRootsAsync(state, factoryChain, cancellationToken).ConfigureAwait(false);
        if (!chain.IsAccepted) return Reject(chain.Failure!.Value);
        VerifiedConfig? active = null, historical = null;
        FailureReason? failure = null;
        var record = state.AcceptedConfig;
        if (record is not null)
        {
            // The verifier can accept while still reporting a failure. The historical config
            // drives the coherence check, and the active config is what callers receive.
            var verified = StoredConfigVerifier.Verify(record.Artifact.Span, chain.Value, _context);
            if (verified is { IsAccepted: false }) return Reject(verified.Failure!.Value);
            active = verified.Value!.Active;
            historical = verified.Value.Historical;
            failure = verified.Value.Failure;
        }
        // A state whose stored config carries a failure must not also record a last working
        // endpoint.
        return IsCoherent(state, chain.Value, historical) && (failure is null || state.LastWorkingEndpoint is null)
            ? VerificationResult<LoadedTrustState>.Accept(LoadedTrustState.Create(state, chain.Value, active, failure, historical))
            : Corrupt();
    }

    private async ValueTask<VerificationResult<RootChain>> ReplayRootsAsync(
        TrustState state,
        RootChain factoryChain,
        CancellationToken cancellationToken)
    {
        // Each stored transition is keyed by the path the extender would fetch. For example, with
        // factory root version 3, two transitions map to versions 4 and 5 on the context channel.
        var artifacts = new Dictionary<string, ReadOnlyMemory<byte>>(state.RootTransitions.Count, StringComparer.Ordinal);
        for (var index = 0; index < state.RootTransitions.Count; index++)
        {
            var version = factoryChain.FactoryRoot.RootVersion + 1 + index;
            artifacts[RootChainExtender.RootPath(_context.Channel, version)] = state.RootTransitions[index];
        }
        var extender = new RootChainExtender(new StoredRootTransport(artifacts),
            _timeProvider, _context.AppId);
        var candidate = factoryChain;
        RootChainExtensionResult step;
        do
        {
            step = await extender.ExtendAsync(candidate, _context.Channel, state.LastTrustedTime, cancellationToken).ConfigureAwait(false);
            candidate = step.Chain;
        }
        while (step.Failure is null && step.ReachedTransitionLimit);
        cancellationToken.ThrowIfCancellationRequested();
        return step.Failure is not null || candidate.Transitions.Count != state.RootTransitions.Count
            ? VerificationResult<RootChain>.Reject(step.Failure ?? FailureReason.RootChainInvalid)
            : VerificationResult<RootChain>.Accept(candidate);
    }

    /// <summary>
    /// Serves the stored transition bytes from memory, so replay never touches the network. Unknown
    /// paths report NotFound.
    /// </summary>
    private sealed class StoredRootTransport(Dictionary<string, ReadOnlyMemory<byte>> artifacts) : IConfigTransport
    {
        public ValueTask<ArtifactFetchResult> FetchAsync(string relativePath, CancellationToken cancellationToken)
            => ValueTask.FromResult(artifacts.TryGetValue(relativePath, out var artifact)
                ? ArtifactFetchResult.Found(artifact)
                : ArtifactFetchResult.NotFound());
    }

    private bool IsCoherent(TrustState state, RootChain chain, VerifiedConfig? config)
    {
        // Trusted time may never lag behind the newest root's issuance.
        if (state.LastTrustedTime < chain.LastRootIssuedAt) return false;
        // Without a stored config, the high-water mark only has to be at or above the factory
        // floor.
        if (config is null)
            return ConfigAdmission.CompareOrder(state.HighWaterMark.ConfigEpoch,
                state.HighWaterMark.ConfigVersion, _factory.FloorEpoch, _factory.FloorVersion) >= 0;

        var water = state.HighWaterMark;
        // With a config, the mark must match its epoch, version and signing-input hash exactly,
        // and any last working endpoint must be an enabled endpoint of that config.
        return water.ConfigEpoch == config.Config.ConfigEpoch
            && water.ConfigVersion == config.Config.ConfigVersion
            && water.SigningInputSha256 is { } saved
            && saved.Span.SequenceEqual(config.SigningInputSha256.AsSpan())
            && state.LastTrustedTime >= config.Config.IssuedAt
            && (state.LastWorkingEndpoint is null || config.Config.Endpoints.Any(
                endpoint => endpoint.Enabled && endpoint.Id == state.LastWorkingEndpoint.EndpointId));
    }

    private async ValueTask<bool> CommitCoreAsync(
        LoadedTrustState candidate,
        byte[] envelope,
        CancellationToken cancellationToken,
        bool initializing = false)
    {
        var state = candidate.State;
        var config = candidate.Config;
        TrustState? current = null;
        var previous = await ReadEnvelopeAsync(cancellationToken).ConfigureAwait(false);
        // A missing target is acceptable only during initialization. A normal commit never creates
        // a store from nothing.
        if (previous is null && !initializing) return false;
        if (previous is not null)
        {
            var decoded = TrustStateCodec.Decode(previous);
            var factoryChain = RootChain.CreateFactory(_factory.Root, _context.AppId);
            if (!decoded.IsAccepted || !factoryChain.IsAccepted) return false;
            var verified = await VerifyAsync(decoded.Value, factoryChain.Value, cancellationToken)
                .ConfigureAwait(false);
            // The current file is re-verified under the locks, so a concurrent writer's newer
            // state cannot be overwritten by an older candidate.
            if (!verified.IsAccepted || WouldDowngrade(verified.Value, candidate)) return false;
            current = decoded.Value;
            // A candidate without a verified config may keep an artifact only if it is
            // byte-identical to the current one, so an unverified artifact can be carried over but
            // never introduced.
            if (config is null && state.AcceptedConfig is not null &&
                (current.AcceptedConfig is null || !state.AcceptedConfig.Artifact.Span
                    .SequenceEqual(current.AcceptedConfig.Artifact.Span)))
                return false;
        }

        if (!initializing) _stepHook?.Invoke(CommitStep.CurrentValidated);
        try
        {
            Directory.CreateDirectory(_directory);
            // Write-through plus an explicit disk flush ensures that the rename replaces the
            // target only with persisted bytes.
            await using (var stream = new FileStream(_tempPath, FileMode.Create, FileAccess.Write, FileShare.None,
                4096, FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await stream.WriteAsync(envelope, cancellationToken).ConfigureAwait(false);
                _stepHook?.Invoke(CommitStep.TempWritten);
                stream.Flush(flushToDisk: true);
                _stepHook?.Invoke(CommitStep.TempFlushed);
            }
            // The validity window is enforced only when the artifact is new or changed.
            // Re-committing an unchanged config still succeeds after it expires.
            if (config is not null && (current?.AcceptedConfig is null ||
                !current.AcceptedConfig.Artifact.Span.SequenceEqual(state.AcceptedConfig!.Artifact.Span)))
            {
                var now = _timeProvider.GetUtcNow();
                if (now < config.Config.NotBefore || now >= config.Config.ExpiresAt)
                {
                    TryDelete(_tempPath);
                    return false;
                }
            }
            // This is the last cancellation point. After the rename, the commit counts as done.
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(_tempPath, _targetPath, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            TryDelete(_tempPath);
            // Cancellation deletes the temp file and rethrows, while IO and access errors become
            // false.
            if (exception is OperationCanceledException) throw;
            return false;
        }

        // Writing the previous file is best effort. An IO or access failure here leaves the
        // already-replaced target in place and still returns true.
        try
        {
            _stepHook?.Invoke(CommitStep.Replaced);
            await WritePreviousAsync(current, state).ConfigureAwait(false);
            _stepHook?.Invoke(CommitStep.PreviousWritten);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
        return true;
    }

    /// <summary>
    /// Does nothing during initialization. When the artifact hash changed or the config was
    /// dropped, the displaced artifact is saved. Otherwise an empty file is created only if none
    /// exists. CancellationToken.None is used because the target is already replaced.
    /// </summary>
    private async ValueTask WritePreviousAsync(TrustState? current, TrustState next)
    {
        if (current is null) return;
        var accepted = current.AcceptedConfig;
        if (accepted is not null && (next.AcceptedConfig is null ||
            !accepted.ArtifactSha256.Span.SequenceEqual(next.AcceptedConfig.ArtifactSha256.Span)))
        {
            await File.WriteAllBytesAsync(_previousPath, accepted.Artifact.ToArray(), CancellationToken.None).ConfigureAwait(false);
            return;
        }
        if (!File.Exists(_previousPath))
            await File.WriteAllBytesAsync(_previousPath, [], CancellationToken.None).ConfigureAwait(false);
    }

    private static bool WouldDowngrade(LoadedTrustState current, LoadedTrustState next)
    {
        var old = current.State.HighWaterMark;
        var water = next.State.HighWaterMark;
        var order = ConfigAdmission.CompareOrder(water.ConfigEpoch, water.ConfigVersion, old.ConfigEpoch, old.ConfigVersion);
        // A downgrade is any of these: a lower order, a chain that does not extend the current
        // one, earlier trusted time, clearing a conflict flag, a root-transition count that
        // changes while a conflict is flagged, or a dropped config. A saved signing hash may also
        // not vanish, or differ at equal order.
        return order < 0
            || !next.Chain.Extends(current.Chain)
            || next.State.LastTrustedTime < current.State.LastTrustedTime
            || current.State.RootConflictObserved && !next.State.RootConflictObserved
            || next.State.RootConflictObserved && next.Chain.Transitions.Count != current.Chain.Transitions.Count
            || current.State.AcceptedConfig is not null && next.State.AcceptedConfig is null
            || old.SigningInputSha256 is { } savedSigning
                && (water.SigningInputSha256 is not { } currentSigning
                    || order == 0 && !savedSigning.Span.SequenceEqual(currentSigning.Span));
    }

    private async ValueTask<byte[]?> ReadEnvelopeAsync(CancellationToken cancellationToken)
    {
        var info = new FileInfo(_targetPath);
        if (!info.Exists) return null;
        // Files over 4 MiB are never read in full and become an empty array, while a missing file
        // becomes null. Callers can therefore tell an absent store from a bad one.
        return info.Length > 4 * 1024 * 1024
            ? []
            : await File.ReadAllBytesAsync(_targetPath, cancellationToken).ConfigureAwait(false);
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    private static VerificationResult<LoadedTrustState> Corrupt() =>
        Reject(FailureReason.RootChainInvalid);

    private FileStream OpenLock()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_lockPath)!);
        // FileShare.None makes a second open fail with IOException. CommitAsync turns that into
        // false, while loading and ResetAsync let it propagate.
        return new(_lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    /// <summary>
    /// Only WrongApp and WrongFactoryRoot are kept distinct. Every other reason is reported as
    /// RootChainInvalid.
    /// </summary>
    private static VerificationResult<LoadedTrustState> Reject(FailureReason failure) =>
        VerificationResult<LoadedTrustState>.Reject(failure is FailureReason.WrongApp or FailureReason.WrongFactoryRoot
            ? failure : FailureReason.RootChainInvalid);
}
