namespace ValvoNix.Connect.Contracts.Config;

/// <summary>
/// One place a signed configuration is published.
/// </summary>
public sealed record BootstrapSource
{
    public required string Id { get; init; }
    public required string ProviderGroup { get; init; }
    public required Uri Url { get; init; }
    public required NetworkScope NetworkScope { get; init; }
}
