namespace ValvoNix.Connect.Core.Deployment;

using ValvoNix.Connect.Contracts.Config;

/// Versioned local deployment intent: the numeric destination is one candidate
/// in the profile rather than suitable product identity for every network.
internal sealed record DeploymentProfileDocument
{
    /// <summary>
    /// Only these five members must be set at construction; DiagnosticDnsOverHttps and
    /// ReportOrigins may be left out.
    /// </summary>
    public required int SchemaVersion { get; init; }
    public required ConfigChannel Channel { get; init; }
    public required ConfigProfile Profile { get; init; }
    public required IReadOnlyList<string> WindowsFeedBases { get; init; }
    public required IReadOnlyDictionary<string, string> TerminalOrigins { get; init; }
    public string? DiagnosticDnsOverHttps { get; init; }
    public IReadOnlyList<string> ReportOrigins { get; init; }
}
