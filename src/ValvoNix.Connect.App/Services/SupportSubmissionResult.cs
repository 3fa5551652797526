using ValvoNix.Connect.Contracts.Support;
namespace ValvoNix.Connect.App.Services;
/// <summary>The published application outcome of one atomic support submission.</summary>
public sealed record SupportSubmissionResult(SupportSubmissionStatus Status, SupportReportReceipt? Receipt = null);
