using ValvoNix.Connect.Contracts.Support;
namespace ValvoNix.Connect.App.Services;
/// <summary>Report data available without blocking first paint. Unavailable only means it was not visible in this bounded read.</summary>
public sealed record PendingReportRecovery(SupportReportRequest? Report, bool Unavailable = false);
