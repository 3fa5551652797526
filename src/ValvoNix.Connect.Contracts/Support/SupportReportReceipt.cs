/*
 * Immutable record pairing a Guid with a timestamp; both properties are required, so each instance
 * must set them when it is created.
 */
namespace ValvoNix.Connect.Contracts.Support;

public sealed record SupportReportReceipt
{
    public required Guid ReportId { get; init; }

    public required DateTimeOffset ReceivedAtUtc { get; init; }
}
