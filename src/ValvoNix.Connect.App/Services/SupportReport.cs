/*
 * Formats support reports as plain text, in a short form and a full form, and builds a messaging
 * link that carries a report. SupportReportDelivery saves each report locally before sending it
 * over HTTP, and deletes the saved copy only when the server accepts it. Unsent reports can be
 * reloaded later with LoadPendingAsync. Most storage failures and a missing endpoint become result
 * values rather than exceptions.
 */
using System.Globalization;

namespace ValvoNix.Connect.App.Services;

internal static class SupportReport
{
    internal const string Recipient = "support@company.example";
    internal const string WhatsAppRecipient = "15550100000";
    internal const string WhatsAppDisplayRecipient = "+1 555 010 0000";

    public static string Build(
        string version,
        string build,
        string platform,
        string operatingSystem,
        string diagnostics)
    {
        // The invariant culture keeps numbers and dates formatted the same whatever the user's
        // locale. The raw literal's closing delimiter sets how much leading indentation is
        // stripped from each line.
        return string.Create(
            CultureInfo.InvariantCulture,
            $"""
             valvoNix Connect support report
             app {version}, build {build}
             platform {platform}, OS {operatingSystem}

             {diagnostics}
             """);
    }

    /// <summary>
    /// EscapeDataString percent-encodes the whole report so it survives as a single query value;
    /// for example, a space becomes %20 and a newline becomes %0A.
    /// </summary>
    public static Uri BuildWhatsAppUri(string report) =>
        new($"https://wa.me/{WhatsAppRecipient}?text={Uri.EscapeDataString(report)}", UriKind.Absolute);

    public static string Build(
        ValvoNix.Connect.Contracts.Support.SupportReportRequest report)
    {
        ArgumentNullException.ThrowIfNull(report);
        return string.Create(
            CultureInfo.InvariantCulture,
            $"""
             valvoNix Connect support report
             reference {report.ReportId:D}
             created UTC {report.CreatedAtUtc:O}
             category {report.Category}
             app {report.AppVersion}, build {report.AppBuild}
             platform {report.Platform}, OS {report.OperatingSystem}

             Title
             {report.Title}

             Problem
             {report.Description}

             Steps to reproduce
             {report.StepsToReproduce}

             Expected behavior
             {report.ExpectedBehavior}

             Reply email
             {report.ReplyEmail}

             Technical diagnostics
             {report.Diagnostics}
             """);
    }
}

public sealed class SupportReportDelivery
{
    private readonly NativeHttpClients _clients;
    private readonly OperationLifetime _operations;
    private readonly PendingSupportReportStore _pending;
    private readonly TimeProvider _timeProvider;
    private readonly Uri? _endpoint;

    public SupportReportDelivery(
        NativeHttpClients clients,
        OperationLifetime operations,
        PendingSupportReportStore pending,
        TimeProvider timeProvider,
        Uri? endpoint)
    {
        ArgumentNullException.ThrowIfNull(clients);
        ArgumentNullException.ThrowIfNull(operations);
        ArgumentNullException.ThrowIfNull(pending);
        ArgumentNullException.ThrowIfNull(timeProvider);
        _clients = clients;
        _operations = operations;
        _pending = pending;
        _timeProvider = timeProvider;
        // The endpoint is stored only after being parsed again from its absolute form by
        // SupportReportEndpoint.
        _endpoint = endpoint is null
            ? null
            : SupportReportEndpoint.Parse(endpoint.AbsoluteUri);
    }

    /// <summary>
    /// When this is false, SubmitAsync returns NotConfigured without saving or sending anything.
    /// </summary>
    public bool IsConfigured => _endpoint is not null;
    public string? Host => _endpoint?.Host;

    public async Task<PendingReportRecovery> LoadPendingAsync(CancellationToken cancellationToken)
    {
        // Each public method runs inside an operation begun from the caller's token and passes
        // that operation's token on.
        using var operation = _operations.Begin(cancellationToken);
        try
        {
            var pending = await _pending
                .LoadNextAsync(operation.Token)
                .ConfigureAwait(false);
            return new(pending, false);
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return new(null, true);
        }
    }

    public async Task<SupportSubmissionResult> SubmitAsync(
        ValvoNix.Connect.Contracts.Support.SupportReportRequest report,
        CancellationToken cancellationToken)
    {
        if (_endpoint is null)
            return new(SupportSubmissionStatus.NotConfigured, null);
        // Any validation error gives Rejected before anything is stored or sent.
        if (Core.Support.SupportReportValidation.Validate(report, true).Count != 0)
            return new(SupportSubmissionStatus.Rejected, null);

        using var operation = _operations.Begin(cancellationToken);
        try
        {
            // The report is saved before the network call, so a failed send leaves it pending; if
            // saving fails, nothing is sent.
            await _pending.SaveAsync(report, operation.Token).ConfigureAwait(false);
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or
            InvalidDataException or InvalidOperationException)
        {
            return new(SupportSubmissionStatus.LocalStorageUnavailable, null);
        }

        var client = new HttpSupportReportClient(_clients.Support, _endpoint, _timeProvider);
        var result = await client.SubmitAsync(report, operation.Token).ConfigureAwait(false);
        // Only Accepted removes the saved copy; every other status leaves it pending for a later
        // retry. A failed removal is ignored and the server result is still returned.
        if (result.Status == SupportSubmissionStatus.Accepted)
            await RemovePendingAsync(report.ReportId, operation.Token).ConfigureAwait(false);
        return result;
    }

    public async Task<bool> DiscardPendingAsync(Guid reportId, CancellationToken cancellationToken)
    {
        using var operation = _operations.Begin(cancellationToken);
        return await RemovePendingAsync(reportId, operation.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns false on I/O or access errors; any other exception propagates to the caller.
    /// </summary>
    private async Task<bool> RemovePendingAsync(Guid reportId, CancellationToken cancellationToken)
    {
        try
        {
            await _pending.RemoveAsync(reportId, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
