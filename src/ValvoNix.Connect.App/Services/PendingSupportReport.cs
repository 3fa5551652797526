using System.Text.Json;
using Microsoft.Maui.Storage;
using ValvoNix.Connect.Contracts.Support;

namespace ValvoNix.Connect.App.Services;

/// <summary>
/// Pairs a support report with the time it was saved onto the local queue.
/// </summary>
internal sealed record PendingSupportReport(SupportReportRequest Report, DateTimeOffset SavedAtUtc);
