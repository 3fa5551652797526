using System.Globalization;
using System.Net.Http.Json;
using ValvoNix.Connect.Contracts.Config;
using ValvoNix.Connect.Core.Resolution;
using ValvoNix.Connect.Core.Telemetry;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace ValvoNix.Connect.App.Services;

/// <summary>
/// Sends the anonymous, consent-gated ping once a day and reports the recorded
/// WebView origin reachability.
/// </summary>
/// <remarks>
/// The due date is stored only after an accepted POST. HTTP rejections,
/// cancellation and offline failures retry on the next launch.
/// </remarks>
public sealed class UsageStatsReporter(
    NativeHttpClients clients,
    TimeProvider timeProvider,
    ReachabilityLedger? reachability = null,
    IReadOnlyList<Uri>? reportOrigins = null)
{
    private const string InstallIdKey = "usage-stats.install-id";
    private const string LastSentKey = "usage-stats.last-sent-day";
    private const string ReachabilityKey = "usage-stats.reachability";

    /// <summary>
    /// Each attempt gets at most 10 s within the shared 30 s budget, so up to three targets that
    /// hang until their timeout are tried.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan TotalTimeout = TimeSpan.FromSeconds(30);

    private int _sending, _reachSending, _restored;

    /// <summary>
    /// Sends the daily ping once per UTC day, independently of the optional
    /// reachability ledger.
    /// </summary>
    public async Task SendIfDueAsync(
        SelectedEndpoint? destination,
        ConfigChannel? channel,
        IReadOnlyList<EndpointDescriptor>? endpoints = null)
    {
        // The reachability report is started first and runs alongside the daily ping.
        _ = SendReachabilityAsync(destination, channel, endpoints);

        // The Interlocked.Exchange has to stay the last condition. Because of short-circuiting,
        // the flag is taken only when sending goes ahead, and these returns sit outside the
        // finally that clears it.
        if (destination is null || channel is null || !UsageStatsSettings.IsSendingAllowed
            || !UsageStatsReport.IsDue(Preferences.Default.Get<string?>(LastSentKey, null), timeProvider.GetUtcNow())
            || Interlocked.Exchange(ref _sending, 1) == 1)
            return;

        try
        {
            // The destination fallback keeps the report working with an embedded config.
            IReadOnlyList<Uri> targets = UsageStatsReport.Targets(destination.Endpoint, endpoints, reportOrigins);
            var platform = UsageStatsReport.PlatformName(DeviceInfo.Current.Platform.ToString());
            var version = UsageStatsReport.NormalizeVersion(AppInfo.Current.VersionString);
            // An unusable platform or version skips the ping without marking the day, so it is
            // tried again on the next launch.
            if (targets.Count == 0 || platform is null || version is null)
                return;

            // A build string that is not plain digits leaves build at 0. NumberStyles.None also
            // rejects signs and whitespace.
            int.TryParse(AppInfo.Current.BuildString, NumberStyles.None,
                CultureInfo.InvariantCulture, out var build);
            var report = new UsageStatsReport(
                InstallId(), version, build, platform, DeviceInfo.Current.Version.Major,
                channel.Value == ConfigChannel.Production ? "production" : "staging");

            // After a dead target the remaining ones keep their chance until the shared
            // deadline; the day is marked sent by the first accepted ingest.
            using var budget = new CancellationTokenSource(TotalTimeout, timeProvider);
            foreach (var target in targets)
            {
                // Each attempt gets its own content instance, disposed when that attempt ends.
                using var content = JsonContent.Create(report, UsageStatsJsonContext.Default.UsageStatsReport);
                if (await TryPostAsync(target, content, budget.Token).ConfigureAwait(false))
                {
                    Preferences.Default.Set(LastSentKey,
                        UsageStatsReport.Day(timeProvider.GetUtcNow()), null);
                    return;
                }
                // Cancellation means the total budget is gone - fail silently
                // (privacy: never surface an error for a reporting failure).
                if (budget.IsCancellationRequested) return;
            }
        }
        catch (ObjectDisposedException) { } // app shutting down
        finally { Volatile.Write(ref _sending, 0); }

        static string InstallId()
        {
            var id = Preferences.Default.Get<string?>(InstallIdKey, null);
            // A missing or unparsable stored id is replaced and persisted, so later pings reuse
            // the same id.
            if (id is null || !Guid.TryParse(id, out _))
            {
                id = Guid.NewGuid().ToString("D");
                Preferences.Default.Set(InstallIdKey, id);
            }
            return id;
        }
    }

    /// <summary>
    /// Posts and reports whether it was accepted; HTTP-level rejections behave
    /// exactly like transport failures for the cross-target retry.
    /// </summary>
    private async Task<bool> TryPostAsync(Uri target, HttpContent content, CancellationToken budget)
    {
        try
        {
            using var timeout = new CancellationTokenSource(Timeout, timeProvider);
            // Either token cancels the attempt. Callers tell a per-attempt timeout from an
            // exhausted budget by checking the budget token themselves.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(timeout.Token, budget);
            using var response = await clients.Support
                .PostAsync(target, content, linked.Token).ConfigureAwait(false);
            // Non-success status codes return false just like transport errors. The next target is
            // then tried and the day is not marked sent.
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            return false; // offline/blocked/timed out - retry on a later launch
        }
    }

    /// <summary>
    /// Stores the reachability ledger while sending is allowed; otherwise removes the stored copy.
    /// </summary>
    public void Persist()
    {
        if (reachability is null) return;
        // The stored record is imported before anything is written, so this export never replaces
        // it without having seen it.
        Restore();
        if (UsageStatsSettings.IsSendingAllowed)
        {
            var exported = reachability.Export();
            // The store is written only when the export changed.
            if (!string.Equals(Preferences.Default.Get<string?>(ReachabilityKey, null), exported, StringComparison.Ordinal))
                Preferences.Default.Set(ReachabilityKey, exported);
        }
        else Preferences.Default.Remove(ReachabilityKey);
    }

    /// <summary>
    /// Sends the records of the UTC days before today: the website shows a day as
    /// "completed" only once the whole day has passed, so shipping it the same day
    /// never counts it. Each accepted record is forgotten; once every target has
    /// failed, the remaining days stay queued for a later launch.
    /// </summary>
    private async Task SendReachabilityAsync(SelectedEndpoint? destination, ConfigChannel? channel,
        IReadOnlyList<EndpointDescriptor>? endpoints)
    {
        if (reachability is null || destination is null || channel is null
            || !UsageStatsSettings.IsSendingAllowed
            || Interlocked.Exchange(ref _reachSending, 1) == 1) return;
        try
        {
            // Restoring before DaysBefore lets days queued by an earlier launch be sent.
            Restore();

            var utcToday = UsageStatsReport.Day(timeProvider.GetUtcNow());
            IReadOnlyList<Uri> targets = UsageStatsReport.ReachTargets(destination.Endpoint, endpoints, reportOrigins);
            var platform = UsageStatsReport.PlatformName(DeviceInfo.Current.Platform.ToString());
            var version = UsageStatsReport.NormalizeVersion(AppInfo.Current.VersionString);
            if (platform is null || version is null) return;

            // Only the days before today's UTC day are sent; today's record stays queued.
            var days = reachability.DaysBefore(utcToday);
            // This runs before the target check, so the restored ledger is saved even when there
            // is nowhere to send.
            Persist();
            if (targets.Count == 0) return;

            using var budget = new CancellationTokenSource(TotalTimeout, timeProvider);
            // next is shared across days. A target that failed is not tried again for later days,
            // and a target that accepted keeps serving the days that follow.
            var next = 0;
            foreach (var day in days)
            {
                var bag = reachability.Day(day);
                if (bag is null) // forgotten concurrently
                {
                    reachability.Forget(day);
                    continue;
                }
                var report = ReachabilityReport.From(day, bag, version, platform,
                    channel == ConfigChannel.Production ? "production" : "staging");

                while (next < targets.Count)
                {
                    using var content = JsonContent.Create(
                        report, UsageStatsJsonContext.Default.ReachabilityReport);
                    if (await TryPostAsync(targets[next], content, budget.Token).ConfigureAwait(false))
                        break;
                    // A cancelled budget sets next to the count, which also ends the loop over
                    // days through the check below.
                    next = budget.IsCancellationRequested
                        ? targets.Count : next + 1; // budget gone fails over silently
                }
                // Either every target failed or the budget ran out. This day and all later ones
                // stay in the ledger.
                if (next == targets.Count) break; // keep the remaining days queued
                reachability.Forget(day);
                // Saving after each accepted day keeps it from being resent if the process ends in
                // the middle of the loop.
                Persist();
            }
        }
        catch (ObjectDisposedException) { } // app shutting down
        finally { Volatile.Write(ref _reachSending, 0); }
    }

    private void Restore()
    {
        // The stored record is imported once per process.
        if (reachability is not null && Interlocked.Exchange(ref _restored, 1) == 0)
            reachability.Import(Preferences.Default.Get<string?>(ReachabilityKey, null));
    }
}

/// <summary>Single point where the opt-out is evaluated into sending permission.</summary>
internal static class UsageStatsSettings
{
    private const string ChoiceKey = "usage-stats.enabled";

    /// <summary>
    /// An absent key passes null, which keeps an unmade choice distinct from a stored true or
    /// false.
    /// </summary>
    internal static bool IsSendingAllowed =>
        UsageStatsConsent.IsSendingAllowed(
            Preferences.Default.ContainsKey(ChoiceKey) ? Preferences.Default.Get(ChoiceKey, true) : null);
}
