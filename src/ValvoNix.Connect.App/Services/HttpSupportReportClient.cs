/*
 * Sends one support report as JSON and maps the answer to a submission status. A success status is
 * not enough by itself: the body, capped at 4096 bytes, must be a receipt carrying the same report
 * id. A 30-second deadline, measured on the given TimeProvider, runs alongside the caller's token;
 * running out of time gives Unconfirmed, while the caller's own cancellation propagates.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using ValvoNix.Connect.Contracts.Serialization;
using ValvoNix.Connect.Contracts.Support;

namespace ValvoNix.Connect.App.Services;

/// <summary>
/// Posts one report to the support endpoint. A receipt for the same report id is Accepted; 409 is Conflict;
/// 400 or 422 Rejected; 429 RateLimited; no answer in time, a 5xx or an answer that is not that receipt Unconfirmed.
/// </summary>
internal sealed class HttpSupportReportClient(HttpClient client, Uri endpoint, TimeProvider timeProvider)
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
    private const int MaxReceiptBytes = 4096;

    internal async Task<SupportSubmissionResult> SubmitAsync(SupportReportRequest report, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(report);
        // Linking both tokens means either one ends the request, and the filter below tells them
        // apart.
        using var deadline = new CancellationTokenSource(Timeout, timeProvider);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, deadline.Token);
        try
        {
            using HttpResponseMessage response = await client.PostAsync(endpoint,
                JsonContent.Create(report, ContractsJsonContext.Default.SupportReportRequest), linked.Token).ConfigureAwait(false);
            switch (response.StatusCode)
            {
                case HttpStatusCode.Conflict: return new(SupportSubmissionStatus.Conflict);
                case HttpStatusCode.BadRequest or HttpStatusCode.UnprocessableEntity: return new(SupportSubmissionStatus.Rejected);
                case HttpStatusCode.TooManyRequests: return new(SupportSubmissionStatus.RateLimited);
                // Any 2xx falls through to the receipt check, and only that path can produce
                // Accepted.
                case >= HttpStatusCode.OK and < HttpStatusCode.Ambiguous: break;
                case >= HttpStatusCode.InternalServerError: return new(SupportSubmissionStatus.Unconfirmed);
                // Statuses not matched above, such as redirects and other 4xx codes, count as
                // Rejected.
                default: return new(SupportSubmissionStatus.Rejected);
            }
            byte[] body = await HttpEndpointProbe.ReadBoundedAsync(response.Content, MaxReceiptBytes + 1, linked.Token).ConfigureAwait(false);
            // A receipt longer than 4096 bytes is treated as absent, and a JSON null also
            // deserializes to null; both end as Unconfirmed.
            SupportReportReceipt? receipt = body.Length > MaxReceiptBytes
                ? null
                : JsonSerializer.Deserialize(body, ContractsJsonContext.Default.SupportReportReceipt);
            // A receipt for another report id is Unconfirmed, not Accepted.
            return receipt?.ReportId == report.ReportId
                ? new(SupportSubmissionStatus.Accepted, receipt)
                : new(SupportSubmissionStatus.Unconfirmed);
        }
        catch (Exception error) when (error is HttpRequestException or IOException or JsonException ||
            error is OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // Transport and parse failures, and running out the deadline, can all hide a report
            // that did arrive, so none of them is counted as refused.
            return new(SupportSubmissionStatus.Unconfirmed);
        }
    }
}
