/*
 * Immutable records for a bootstrap document, where every property must be set at creation and
 * each source pairs a URL with a network scope.
 */
namespace ValvoNix.Connect.Core.State;

internal sealed record FactoryBootstrapDocument
{
    public required int SchemaVersion { get; init; }
    public required string AppId { get; init; }
    public required ValvoNix.Connect.Contracts.Config.ConfigChannel Channel { get; init; }
    public required ValvoNix.Connect.Contracts.Config.ConfigProfile Profile { get; init; }
    public required int FloorEpoch { get; init; }
    public required int FloorVersion { get; init; }
    /// <summary>
    /// Record equality compares this list by reference, not element by element.
    /// </summary>
    public required IReadOnlyList<FactorySource> Sources { get; init; }
    public required System.Text.Json.JsonElement Root { get; init; }
}

internal sealed record FactorySource
{
    public required Uri Url { get; init; }
    public required ValvoNix.Connect.Contracts.Config.NetworkScope NetworkScope { get; init; }
}
