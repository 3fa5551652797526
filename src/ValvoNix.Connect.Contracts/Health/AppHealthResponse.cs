/*
 * What an endpoint's health path answers; every property is required, so System.Text.Json refuses
 * a body that leaves any of them out.
 */
namespace ValvoNix.Connect.Contracts.Health;

/// <summary>
/// What an endpoint's health path answers.
/// </summary>
public sealed record AppHealthResponse
{
    public required int SchemaVersion { get; init; }
    public required string AppId { get; init; }
    public required string EnvironmentId { get; init; }
    public required string DataRealmId { get; init; }
    public required string DeploymentId { get; init; }
    public required bool Ready { get; init; }
    public required ServiceMode Mode { get; init; }
    public required DateTimeOffset DataAsOfUtc { get; init; }
    public required bool AuthReady { get; init; }
    public required bool WriteAuthorityHealthy { get; init; }
    public required int ApiContractVersion { get; init; }
}
