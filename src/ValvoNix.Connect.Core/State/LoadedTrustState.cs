/*
 * Bundles loaded trust data as immutable records: the root chain, a verified config or the reason
 * it failed, discovery URLs, and any pending roots. The Create factory builds the loaded form and
 * lets an observed root conflict override the given config and failure. The smaller records carry
 * recovery state, factory root floors and the outcome of a recovery import.
 */
using System.Buffers;
using System.Buffers.Text;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Text.Json;
using ValvoNix.Connect.Contracts;
using ValvoNix.Connect.Contracts.Errors;
using ValvoNix.Connect.Contracts.Trust;
using ValvoNix.Connect.Core.Trust;

namespace ValvoNix.Connect.Core.State;

public sealed record LoadedTrustState(
    TrustState State,
    RootChain Chain,
    Validation.VerifiedConfig? Config,
    FailureReason? ConfigFailure = null)
{
    public ImmutableArray<Uri> DiscoverySources { get; init; }
        = ImmutableArray<Uri>.Empty;

    public RootChain? PendingRoots { get; init; }

    public bool PendingRootConflict { get; init; }

    /// <summary>
    /// A conflict counts if either the stored state or the pending roots report one.
    /// </summary>
    public bool RootConflictObserved =>
        State.RootConflictObserved || PendingRootConflict;

    /// <summary>
    /// With a conflict, Config becomes null and the failure becomes RootConflictObserved.
    /// DiscoverySources still come from historical, else config, in source order, and are empty
    /// when both are null.
    /// </summary>
    internal static LoadedTrustState Create(
        TrustState state,
        RootChain chain,
        Validation.VerifiedConfig? config,
        FailureReason? failure = null,
        Validation.VerifiedConfig? historical = null) =>
        new(
            state,
            chain,
            state.RootConflictObserved ? null : config,
            state.RootConflictObserved
            ? FailureReason.RootConflictObserved
            : failure)
        {
            DiscoverySources = (historical ?? config)?.Config.BootstrapSources
                .Select(source => source.Url)
                .ToArray()
                .ToImmutableArray()
                ?? []
        };
}

public sealed record RecoveryTrustState(
    TrustState State,
    RootChain Chain);

public sealed record FactoryTrustData(
    RootPolicy Root,
    int FloorEpoch,
    int FloorVersion);

public sealed record RecoveryImportResult(
    RecoveryImportStatus Status,
    LoadedTrustState? State,
    FailureReason? Failure);
