/*
 * Locates each channel's trust-state directory and decides whether a candidate trust state may
 * replace the one held. Reconcile checks all chains, current and pending, for divergence, then
 * rejects any candidate that moves back the root version, the config high-water mark or the
 * trusted time, or that drops a recorded root conflict. Rejections return the current state with a
 * failure reason. Both outcomes pass through WithQuarantine, which keeps a newer pending root
 * chain and clears config while roots are pending or in conflict.
 */
using ValvoNix.Connect.Core.Trust;
using ValvoNix.Connect.Contracts.Config;

namespace ValvoNix.Connect.Core.State;

/// <summary>Per-channel trust-state directory under an isolation root.</summary>
public static class TrustStateLocation
{
  /// <summary>
  /// Throws for a null or empty root, so each channel's folder always sits under a real storage
  /// root.
  /// </summary>
  public static string GetDirectory(string storageRoot, ConfigChannel channel)
  {
    ArgumentException.ThrowIfNullOrEmpty(storageRoot);
    return Path.Join(storageRoot, RootChainExtender.ChannelPath(channel), "trust-state");
  }
}

/// <summary>
/// IsApplied is true only when State is built from the candidate; every rejected result carries the
/// current state and a non-null Failure.
/// </summary>
internal sealed record TrustStateUpdate(
  LoadedTrustState State,
  bool IsApplied,
  ValvoNix.Connect.Contracts.Errors.FailureReason? Failure);

internal static class TrustStateUpdates
{
  internal static TrustStateUpdate Reconcile(
    LoadedTrustState? current, LoadedTrustState candidate)
  {
    ArgumentNullException.ThrowIfNull(candidate);
    if (current is null)
    {
      return new TrustStateUpdate(
        WithQuarantine(
          candidate,
          candidate.PendingRoots,
          candidate.RootConflictObserved),
        true,
        null);
    }

    var observedRootConflict =
      current.RootConflictObserved || candidate.RootConflictObserved;
    var pendingRoots = current.PendingRoots;
    if (HasRootConflict(current, candidate))
    {
      return new TrustStateUpdate(
        WithQuarantine(current, pendingRoots, true),
        false,
        Contracts.Errors.FailureReason.RootConflict);
    }

    // Adopt the candidate's pending chain only if it is newer than both the current chain and any
    // held pending chain; e.g. current 3, held 4, candidate 5 keeps 5, while candidate 4 keeps the
    // held 4.
    if (candidate.PendingRoots is { } pending &&
        pending.NewestRoot.RootVersion > current.Chain.NewestRoot.RootVersion &&
        (pendingRoots is null ||
         pending.NewestRoot.RootVersion >
           pendingRoots.NewestRoot.RootVersion))
      pendingRoots = pending;
    var reconciled = WithQuarantine(
      current,
      pendingRoots,
      observedRootConflict);
    // A conflict already recorded in the stored state cannot be cleared by a candidate lacking it.
    if (current.State.RootConflictObserved &&
        !candidate.State.RootConflictObserved)
    {
      return new TrustStateUpdate(
        reconciled,
        false,
        Contracts.Errors.FailureReason.RootConflict);
    }

    if (candidate.Chain.NewestRoot.RootVersion <
          current.Chain.NewestRoot.RootVersion)
      return new TrustStateUpdate(
        reconciled,
        false,
        Contracts.Errors.FailureReason.TrustStateConflict);

    var currentMark = current.State.HighWaterMark;
    var candidateMark = candidate.State.HighWaterMark;
    var order = ConfigAdmission.CompareOrder(
      candidateMark.ConfigEpoch,
      candidateMark.ConfigVersion,
      currentMark.ConfigEpoch,
      currentMark.ConfigVersion);
    // An older LastTrustedTime or a dropped accepted config is rejected even when the high-water
    // mark is not behind.
    var separateProcessRace =
      candidate.State.LastTrustedTime < current.State.LastTrustedTime ||
      (current.State.AcceptedConfig is not null &&
       candidate.State.AcceptedConfig is null);
    if (order < 0 || separateProcessRace)
      return new TrustStateUpdate(
        reconciled,
        false,
        Contracts.Errors.FailureReason.TrustStateConflict);

    // Once the current mark is hashed, the candidate needs a hash too, and at an equal epoch and
    // version the hashes must match.
    if (currentMark.SigningInputSha256 is { } expectedMarkHash &&
        (candidateMark.SigningInputSha256 is not { } candidateMarkHash ||
         (order == 0 &&
          !expectedMarkHash.Span.SequenceEqual(candidateMarkHash.Span))))
      return new TrustStateUpdate(
        reconciled,
        false,
        Contracts.Errors.FailureReason.HighWaterMarkConflict);

    // At an equal mark, an empty discovery list keeps the sources already known.
    if (order == 0 && candidate.DiscoverySources.IsDefaultOrEmpty &&
        !current.DiscoverySources.IsDefaultOrEmpty)
      candidate = candidate with
      {
        DiscoverySources = current.DiscoverySources,
      };
    return new TrustStateUpdate(
      WithQuarantine(candidate, pendingRoots, observedRootConflict),
      true,
      null);
  }

  private static bool HasRootConflict(
    LoadedTrustState current, LoadedTrustState candidate)
  {
    // Takes the highest newest root version among both chains and both pending chains, ties
    // keeping the earlier pick; e.g. current 3, candidate 4, candidate pending 5 selects 5, which
    // must Extend every other chain present.
    var foreign =
      candidate.Chain.NewestRoot.RootVersion >
          current.Chain.NewestRoot.RootVersion ?
        candidate.Chain :
        current.Chain;
    var currentPending = current.PendingRoots;
    if (currentPending is not null &&
        currentPending.NewestRoot.RootVersion >
          foreign.NewestRoot.RootVersion)
      foreign = currentPending;
    if (candidate.PendingRoots is { } candidatePending &&
        candidatePending.NewestRoot.RootVersion >
          foreign.NewestRoot.RootVersion)
      foreign = candidatePending;
    if (!foreign.Extends(current.Chain) || !foreign.Extends(candidate.Chain) ||
        (currentPending is not null && !foreign.Extends(currentPending)))
      return true;
    return candidate.PendingRoots is { } pending &&
           !foreign.Extends(pending);
  }

  private static LoadedTrustState WithQuarantine(
    LoadedTrustState state, RootChain? pending, bool rootConflictObserved)
  {
    // Pending roots are dropped once the state's chain has reached and extends them; otherwise
    // they stay and config is cleared with a RootConflict failure.
    if (pending is null ||
        (state.Chain.NewestRoot.RootVersion >= pending.NewestRoot.RootVersion &&
         state.Chain.Extends(pending)))
      state = state with { PendingRoots = null };
    else
      state = state with
      {
        PendingRoots = pending,
        Config = null,
        ConfigFailure = Contracts.Errors.FailureReason.RootConflict,
      };
    if (!rootConflictObserved)
      return state;
    // PendingRootConflict is set only when the state's own record does not yet show the conflict.
    return state with
    {
      PendingRootConflict = !state.State.RootConflictObserved,
      Config = null,
      ConfigFailure = Contracts.Errors.FailureReason.RootConflict,
    };
  }
}
