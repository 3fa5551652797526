using ValvoNix.Connect.Contracts.Errors;

namespace ValvoNix.Connect.Core.Resolution;

/// <summary>
/// Immutable resolver snapshot consumed by callers and monitoring. It contains no secret UUID,
/// token, certificate key, or full transport configuration.
/// </summary>
/// <param name="Status">Current resolver status.</param>
/// <param name="Generation">Pipeline generation known to the resolver.</param>
/// <param name="HasUsableConfig">True when a generation is published for local monitoring.</param>
/// <param name="Destination">Validated runtime destination, when one is ready.</param>
/// <param name="BlockReason">Controlled reason why the destination is unavailable, when applicable.</param>
public sealed record ResolverDecision(
    ResolverStatus Status,
    long Generation,
    bool HasUsableConfig,
    SelectedEndpoint? Destination,
    FailureReason? BlockReason)
{
    /// <summary>Gets the neutral decision before any trust or synchronization event.</summary>
    public static ResolverDecision Initial { get; } = new(
        ResolverStatus.Start,
        Generation: 0,
        HasUsableConfig: false,
        Destination: null,
        BlockReason: null);
}
