using ValvoNix.Connect.App.Services;
using ValvoNix.Connect.Contracts.Support;
using ValvoNix.Connect.Stubs;
using ValvoNix.Connect.Tests.Support;

namespace ValvoNix.Connect.Tests.App;

public sealed class SupportReportTests : StandInTest
{
    private readonly string _folder = Directory.CreateTempSubdirectory("valvonix-support-").FullName;

    public override async Task DisposeAsync()
    {
        await base.DisposeAsync();
        Directory.Delete(_folder, recursive: true);
    }

    /// <summary>
    /// Pending reports live under this test's folder. The endpoint defaults to the stub's reports
    /// endpoint.
    /// </summary>
    private SupportReportDelivery Delivery(string? endpoint = null) => new(Clients, new OperationLifetime(),
        new PendingSupportReportStore(Path.Join(_folder, "support-pending"), TimeProvider.System, 20), TimeProvider.System,
        SupportReportEndpoint.Parse(endpoint ?? StubServer.ReportsEndpoint.AbsoluteUri));

    private static SupportReportRequest Report() => new()
    {
        SchemaVersion = 1, ReportId = Guid.NewGuid(), CreatedAtUtc = DateTimeOffset.UtcNow, Category = SupportReportCategory.Connection,
        Title = "The portal does not open", Description = "A blank page.", StepsToReproduce = "Start the app.",
        ExpectedBehavior = "The portal.", ReplyEmail = "someone@mail.example", AppVersion = "1.0.0", AppBuild = "1",
        Platform = "maccatalyst", OperatingSystem = "macOS 15", Diagnostics = "resolver ReadyFull",
    };

    [Fact]
    public async Task AValidReportIsAcceptedOnceAndLeavesNothingPending()
    {
        SupportReportDelivery delivery = Delivery();
        SupportReportRequest report = Report();

        SupportSubmissionResult result = await delivery.SubmitAsync(report, default);

        Assert.Equal(SupportSubmissionStatus.Accepted, result.Status);
        Assert.Equal(report.ReportId, result.Receipt!.ReportId);
        Assert.Equal(report.Title, Server.Reports[report.ReportId].Title);
        Assert.Null((await delivery.LoadPendingAsync(default)).Report);
        // Sending the same ReportId again is a Conflict, even though nothing is pending any more.
        Assert.Equal(SupportSubmissionStatus.Conflict, (await delivery.SubmitAsync(report, default)).Status);
    }

    [Theory]
    [InlineData("Title", "line\u0007bell")]
    [InlineData("ReplyEmail", "Someone <someone@mail.example>")]
    public async Task AnInvalidReportIsRejectedBeforeAnythingIsSent(string field, string value)
    {
        // A control character in the title and an address with a display name must both fail
        // validation.
        SupportReportRequest report = field == "Title" ? Report() with { Title = value } : Report() with { ReplyEmail = value };

        Assert.Equal(SupportSubmissionStatus.Rejected, (await Delivery().SubmitAsync(report, default)).Status);
        // Rejection happens before sending: the server holds no report and no pending copy is
        // stored.
        Assert.Empty(Server.Reports);
        Assert.Null((await Delivery().LoadPendingAsync(default)).Report);
    }

    [Fact]
    public async Task AnUnansweredReportStaysPendingUntilDiscarded()
    {
        Server.SilentHosts[StubServer.ReportsEndpoint.Host] = true;
        // The short timeout turns the silent host into Unconfirmed quickly. That report stays
        // pending until it is discarded.
        Clients.Support.Timeout = TimeSpan.FromSeconds(1);
        SupportReportDelivery delivery = Delivery();
        SupportReportRequest report = Report();

        Assert.Equal(SupportSubmissionStatus.Unconfirmed, (await delivery.SubmitAsync(report, default)).Status);

        Assert.Equal(report.ReportId, (await delivery.LoadPendingAsync(default)).Report!.ReportId);
        Assert.True(await delivery.DiscardPendingAsync(report.ReportId, default));
        Assert.Null((await delivery.LoadPendingAsync(default)).Report);
        // A plain http reports endpoint counts as not configured.
        Assert.Equal(SupportSubmissionStatus.NotConfigured, (await Delivery("http://support.valvonix.example/v1/reports").SubmitAsync(report, default)).Status);
    }

    [Fact]
    public async Task TheReportCarriesWhatTheResolverRecorded()
    {
        // eu fails health, so asia is selected and eu's NotJson rejection shows up in the
        // diagnostics.
        Server.Health["eu"] = StubHealth.NotJson;
        await using var rig = new ResolverRig(Server, Path.Join(_folder, "trust"));
        rig.Runtime.Start();
        await rig.WaitAsync(decision => ResolverRig.IsReadyAt(decision, "asia"));

        string diagnostics = DiagnosticsReport.Build(DateTimeOffset.UtcNow, "1.0.0", rig.Runtime.Session!.Current,
            rig.Runtime.ActiveConfig, rig.Runtime.StartupFailure, rig.Runtime.Diagnostics, rig.Runtime.ContentDiagnostics);
        string text = SupportReport.Build(Report() with { Diagnostics = diagnostics });

        Assert.Contains("resolver ReadyFull", text);
        Assert.Contains("endpoint asia https://asia.valvonix.example", text);
        Assert.Contains("ProbeEndpoint Rejected", text);
        Assert.Contains("eu NotJson", text);
        Assert.Contains("config Production epoch 1 version 1", text);
    }

    [Fact]
    public void CleanupRemovesOnlyItsOwnExpiredExports()
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        string Write(string name, int daysOld)
        {
            string path = Path.Join(_folder, name);
            File.WriteAllText(path, "report");
            File.SetLastWriteTimeUtc(path, now.UtcDateTime.AddDays(-daysOld));
            return path;
        }
        // The cutoff lies between six and eight days. Only files named with the report prefix and
        // a GUID are removed.
        string expired = Write($"valvonix-connect-report-{Guid.NewGuid():N}.txt", 8);
        string[] kept = [Write($"valvonix-connect-report-{Guid.NewGuid():N}.txt", 6), Write("valvonix-connect-report-notes.txt", 30), Write("photo.txt", 30)];

        SupportReportExport.CleanupExpired(_folder, now);

        Assert.False(File.Exists(expired));
        Assert.All(kept, path => Assert.True(File.Exists(path)));
    }
}
