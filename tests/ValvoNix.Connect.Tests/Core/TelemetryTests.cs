/*
 * Tests three parts of reachability telemetry. The first checks how content failures are
 * classified by host and by Chromium error, and how they are counted per day in a ledger whose
 * export can be imported into a new ledger. The second checks when a usage report is due and which
 * URLs it goes to. The third checks the per-destination limits on page failures and renderer
 * restarts. A settable clock moves the ledger across a day boundary without waiting.
 */
using ValvoNix.Connect.Core.Navigation;
using ValvoNix.Connect.Core.Resolution;
using ValvoNix.Connect.Core.Telemetry;
using ValvoNix.Connect.Stubs;

namespace ValvoNix.Connect.Tests.Core;

public class TelemetryTests
{
    /// <summary>
    /// Only GetUtcNow is overridden, so setting Now moves every time the ledger reads through this
    /// provider.
    /// </summary>
    private sealed class Clock(DateTimeOffset now) : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = now;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    [Fact]
    public void AContentFailureIsClassifiedAndFoldedIntoTheLedgerByDay()
    {
        var clock = new Clock(new DateTimeOffset(2026, 12, 9, 10, 0, 0, TimeSpan.Zero));
        var ledger = new ReachabilityLedger(clock);
        var diagnostic = new ContentDiagnostic(ContentFrame.MainFrame,
            ContentDiagnostics.ClassifyHost("https://eu.valvonix.example/fa", "https://eu.valvonix.example"),
            ContentDiagnostics.ClassifyChromiumError("net::ERR_CONNECTION_TIMED_OUT"));
        // A URL on the selected origin's host counts as SelectedOrigin, while the other hosts
        // below fall into the company-domain or third-party buckets.
        Assert.Equal(ContentHost.SelectedOrigin, diagnostic.Host);
        Assert.Equal(ContentHost.CompanyDomain, ContentDiagnostics.ClassifyHost("https://client.valvonixbrokers.com/", "https://eu.valvonix.example"));
        Assert.Equal(ContentHost.ThirdParty, ContentDiagnostics.ClassifyHost("https://cdn.example/x.js", "https://eu.valvonix.example"));
        // An error code the classifier does not recognise falls back to Transport rather than
        // failing.
        Assert.Equal(ContentFailure.Transport, ContentDiagnostics.ClassifyChromiumError("net::ERR_SOMETHING_NEW"));

        // The same diagnostic recorded twice folds into one content entry with a count of 2, as
        // checked below.
        ledger.RecordContent(diagnostic);
        ledger.RecordContent(diagnostic);
        // Only the healthy probe shows in the target row below (1, then four zeros), so the
        // cancelled probe adds to none of those five counts.
        ledger.RecordProbe("eu", ProbeOutcome.Healthy);
        ledger.RecordProbe("eu", ProbeOutcome.Cancelled);
        // Moving the clock one day ahead turns the recorded day into a past day, which DaysBefore
        // can then list.
        clock.Now = clock.Now.AddDays(1);
        var restored = new ReachabilityLedger(clock);
        restored.Import(ledger.Export());

        // DaysBefore returns only days earlier than the given day key, so the current day is left
        // out.
        Assert.Equal(["2026-12-09"], restored.DaysBefore("2026-12-10"));
        ReachabilityDay day = restored.Day("2026-12-09")!;
        var report = ReachabilityReport.From("2026-12-09", day, "1.0.0", "maccatalyst", "production");
        Assert.Equal(2, report.Content.Single().Count);
        Assert.Equal(new ReachabilityTarget("eu", 1, 0, 0, 0, 0), report.Targets.Single());
        // Forget drops the day, so a later DaysBefore no longer lists it.
        restored.Forget("2026-12-09");
        Assert.Empty(restored.DaysBefore("2026-12-10"));
    }

    [Fact]
    public void AUsageReportIsDueOnceADayAndGoesToTheEndpointsAndReportOrigins()
    {
        var now = new DateTimeOffset(2026, 12, 10, 8, 0, 0, TimeSpan.Zero);
        var config = StubServer.Config(1, now);

        Assert.True(UsageStatsReport.IsDue(null, now));
        // Starting from 08:00 UTC, 15 hours later is 23:00 on the same day, so no report is due;
        // 16 hours later is midnight of the next UTC day, so one is due.
        Assert.False(UsageStatsReport.IsDue(UsageStatsReport.Day(now), now.AddHours(15)));
        Assert.True(UsageStatsReport.IsDue(UsageStatsReport.Day(now), now.AddHours(16)));
        // Each target appends /_connect/stats to an origin; the endpoint passed first (asia)
        // leads, the other endpoint follows, and the report origins come last.
        Assert.Equal(
            [new Uri("https://asia.valvonix.example/_connect/stats"), new Uri("https://eu.valvonix.example/_connect/stats"),
             new Uri("https://stats.valvonix.example/_connect/stats")],
            UsageStatsReport.Targets(config.Endpoints[1], config.Endpoints, [StubServer.StatsOrigin]));
    }

    [Fact]
    public void PageFailuresAndRendererLossesAreBoundedPerDestination()
    {
        var tracker = new WebViewRecoveryTracker(TimeProvider.System);
        tracker.SelectDestination("https://eu.valvonix.example");

        // The first failure at a destination returns false and the second returns true.
        Assert.False(tracker.RecordPageFailure());
        Assert.True(tracker.RecordPageFailure());
        // Two renderer restarts are allowed per destination and the third is refused.
        Assert.True(tracker.TryRestartRenderer());
        Assert.True(tracker.TryRestartRenderer());
        Assert.False(tracker.TryRestartRenderer());
        // Choosing another destination resets both limits, so the next failure counts as a first
        // one again.
        tracker.SelectDestination("https://asia.valvonix.example");
        Assert.False(tracker.RecordPageFailure());
        tracker.RecordDocumentLoaded(); // a loaded document clears the earlier failure
        Assert.False(tracker.RecordPageFailure());
        // Restarts are counted afresh here, because the two used earlier belonged to the previous
        // destination.
        Assert.True(tracker.TryRestartRenderer());
    }
}
