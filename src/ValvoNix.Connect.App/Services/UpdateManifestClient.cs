/*
 * Fetches one channel-specific artifact from every distinct configured source at once, then checks
 * the replies in source order and returns the first one that a verifier callback turns into a
 * selection. FindPackageAsync and FindNoticeAsync differ only in the path and the accept callback
 * they hand to FindAsync. Each fetch has its own 8-second deadline, and leaving FindAsync cancels
 * whatever is still running. Callers also learn whether any source gave a countable answer, so a
 * null selection can be told apart from every source failing.
 */
using ValvoNix.Connect.Contracts.Config;
using ValvoNix.Connect.Contracts.Notices;
using ValvoNix.Connect.Contracts.Updates;
using ValvoNix.Connect.Core;
using ValvoNix.Connect.Core.Notices;
using ValvoNix.Connect.Core.Resolution;
using ValvoNix.Connect.Core.Updates;
using ValvoNix.Connect.Core.Validation;

namespace ValvoNix.Connect.App.Services;

/// <summary>Fetches all bounded runtime sources for one acquisition generation and verifies their notices before display.</summary>
internal sealed class UpdateManifestClient(Func<Uri, IConfigTransport> transports, TimeProvider timeProvider)
{
    /// <summary>
    /// This per-source limit is measured on the injected TimeProvider rather than the wall clock.
    /// </summary>
    private static readonly TimeSpan FetchTimeout = TimeSpan.FromSeconds(8);

    // Update and notice acquisition share the same configured sources and the same verified channel trust.
    internal async Task<UpdatePackage?> FindPackageAsync(IEnumerable<Uri> configSources,
        UpdateTrust? trust, string platform, CancellationToken cancellationToken) =>
        (await FindAsync(configSources, trust, AppUpdate.ManifestPath, (artifact, verified) =>
        {
            var result = UpdateManifestVerifier.Verify(artifact.Span, verified.Chain,
                verified.Context, timeProvider.GetUtcNow());
            // A rejected manifest gives (null, false) and is not an answer. An accepted one counts
            // as answered even when SelectPackage finds nothing for this platform and version.
            return result.IsAccepted
                ? (AppUpdate.SelectPackage(result.Value!, platform, verified.Context.InstalledAppVersion,
                    verified.ActiveConfig), true)
                : (null, false);
        }, cancellationToken).ConfigureAwait(false)).Selected;

    internal async Task<NoticeLookup> FindNoticeAsync(IEnumerable<Uri> configSources,
        UpdateTrust? trust, string platform, CancellationToken cancellationToken)
    {
        var found = await FindAsync(configSources, trust, AppNotices.Path, (artifact, verified) =>
        {
            var result = AppNoticeVerifier.Verify(artifact.Span, verified.Chain,
                verified.Context, timeProvider.GetUtcNow());
            // A rejected notice still counts as answered when its failure is ClockUsable; any
            // other failure does not.
            if (!result.IsAccepted)
                return (null, result.Failure == Contracts.Errors.FailureReason.ClockUsable);
            // An accepted notice that does not apply to this platform and version, or is not
            // current for the active config epoch, becomes null but still counts as answered.
            return (AppNotices.Applies(result.Value!, platform, verified.Context.InstalledAppVersion) &&
                AppNotices.IsCurrent(result.Value!, verified.ActiveConfig?.ConfigEpoch)
                    ? result.Value
                    : null, true);
        }, cancellationToken).ConfigureAwait(false);
        return new NoticeLookup(found.Selected, found.Answered);
    }

    private async Task<(T? Selected, bool Answered)> FindAsync<T>(IEnumerable<Uri> configSources,
        UpdateTrust? trust, Func<ConfigChannel, string> pathOf, Func<ReadOnlyMemory<byte>, UpdateTrust, (T? Selected, bool Answered)> accept,
        CancellationToken cancellationToken) where T : class
    {
        ArgumentNullException.ThrowIfNull(configSources);
        cancellationToken.ThrowIfCancellationRequested();
        // Without trust nothing is fetched, and default yields (null, false).
        if (trust is null) return default;
        var path = pathOf(trust.Context.Channel);
        using var remaining = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // ToList starts every fetch immediately, so the sources are queried concurrently; Distinct
        // drops repeated URIs.
        var fetches = configSources.Distinct().Select(source => FetchAsync(source, path, remaining.Token)).ToList();
        var answered = false;
        try
        {
            foreach (var fetch in fetches)
            {
                // Replies are awaited in source order, so a slow earlier source holds back later
                // replies that have already finished.
                var (artifact, sourceAnswered) = await fetch.ConfigureAwait(false);
                if (artifact is null)
                {
                    answered |= sourceAnswered;
                    continue;
                }
                var (selected, replyAccepted) = accept(artifact.Value, trust);
                if (selected is not null)
                    return (selected, true);
                answered |= replyAccepted;
            }
            // For example, with one source failing and another found but not answered by accept,
            // the result is (null, false). If either had answered, it would be (null, true).
            return (null, answered);
        }
        finally
        {
            // Stops the source fetches that are still outstanding.
            await remaining.CancelAsync().ConfigureAwait(false);
        }
    }

    private async Task<(ReadOnlyMemory<byte>? Artifact, bool Answered)> FetchAsync(Uri source, string path,
        CancellationToken cancellationToken)
    {
        // Per-source deadlines without a per-source task: one bounded timer can release this cancellation
        // source, while the whole acquisition timeout and caller cancellation still apply unchanged.
        using var deadline = new CancellationTokenSource(FetchTimeout, timeProvider);
        // This token fires on caller cancellation, on the cancel when FindAsync exits, or on the
        // 8-second deadline.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, deadline.Token);
        try
        {
            var result = await transports(source).FetchAsync(path, linked.Token).ConfigureAwait(false);
            // Only Found carries bytes. Any status other than Failed counts as an answer, so a
            // reply without an artifact still marks the source as answered.
            return (result.Status == ArtifactFetchStatus.Found ? result.Artifact : default(ReadOnlyMemory<byte>?),
                result.Status != ArtifactFetchStatus.Failed);
        }
        // A caller cancellation is still honored; a per-source deadline is only one failed distributor reply.
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        { return (null, false); }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        { return (null, false); }
    }
}

/// <summary>One configured-source acquisition lookup's notice and answered distinction.</summary>
internal readonly record struct NoticeLookup(AppNotice? Notice, bool Answered);
