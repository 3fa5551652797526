/*
 * Immutable record carrying one report as flat values: an int version number, a Guid, a creation
 * timestamp, a category and ten strings. Every property is required and init-only, so an object
 * initializer must set all of them and later changes need a with-expression copy.
 */
namespace ValvoNix.Connect.Contracts.Support;

public sealed record SupportReportRequest
{
    public required int SchemaVersion { get; init; }

    public required Guid ReportId { get; init; }

    public required DateTimeOffset CreatedAtUtc { get; init; }

    public required SupportReportCategory Category { get; init; }

    public required string Title { get; init; }

    public required string Description { get; init; }

    public required string StepsToReproduce { get; init; }

    public required string ExpectedBehavior { get; init; }

    /// <summary>
    /// This is a plain string, and nothing in this record checks its format or rejects empty text.
    /// </summary>
    public required string ReplyEmail { get; init; }

    public required string AppVersion { get; init; }

    public required string AppBuild { get; init; }

    public required string Platform { get; init; }

    public required string OperatingSystem { get; init; }

    public required string Diagnostics { get; init; }
}
