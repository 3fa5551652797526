using ValvoNix.Connect.Contracts.Config;
using ValvoNix.Connect.Contracts.Errors;

namespace ValvoNix.Connect.Core.Resolution;

/// <summary>
/// Event accepted by the resolver. Async layers collect I/O results and submit these facts;
/// the pure resolver decides the resulting state.
/// </summary>
public sealed record ResolverEvent
{
    /// <summary>
    /// Only the factories below call this constructor, so each kind carries just the fields it
    /// needs and leaves the rest null or false. The factories throw on a null endpoint or
    /// selection, so the state machine can dereference them without a check.
    /// </summary>
    private ResolverEvent(
        ResolverEventKind kind,
        long? generation = null,
        bool hasUsableConfig = false,
        SelectedEndpoint? selected = null,
        EndpointDescriptor? endpoint = null,
        FailureReason? reason = null)
    {
        Kind = kind;
        // Null for Launched, ConfigAccepted, suspect, failover, security, resume, network and
        // timer events. The state machine checks staleness only when a generation is present, so
        // these are judged against whatever state is current when they are applied.
        Generation = generation;
        HasUsableConfig = hasUsableConfig;
        // For CurrentEndpointReady this must name the session's current destination (same Id and
        // Origin) or the event is rejected. CandidateSelected is not checked this way, because it
        // sets the destination.
        Selected = selected;
        // Must match the session's current destination by Id and Origin, or the event is rejected
        // as WrongDestination.
        Endpoint = endpoint;
        // The state machine reads this with a null-forgiving Value for SecurityViolation, so only
        // the SecurityViolation factory may create that kind.
        Reason = reason;
    }

    /// <summary>Gets the event discriminator.</summary>
    public ResolverEventKind Kind { get; }

    /// <summary>Gets the generation for trust, config, and candidate events.</summary>
    public long? Generation { get; }

    /// <summary>Gets whether a trusted config exists locally before a fresh fetch.</summary>
    public bool HasUsableConfig { get; }

    /// <summary>Gets the routing-safe selected endpoint for candidate-ready events.</summary>
    public SelectedEndpoint? Selected { get; }

    /// <summary>Gets the endpoint named by suspect or failover events.</summary>
    public EndpointDescriptor? Endpoint { get; }

    /// <summary>Gets the controlled reason for security-violation events.</summary>
    public FailureReason? Reason { get; }

    /// <summary>Creates a resolver bootstrap event.</summary>
    public static ResolverEvent Launched() => new(ResolverEventKind.Launched);

    /// <summary>Creates a trusted-config load event.</summary>
    /// <param name="generation">Loaded generation.</param>
    /// <param name="hasUsableConfig">True when cached config may be used while synchronization continues.</param>
    public static ResolverEvent TrustLoaded(long generation, bool hasUsableConfig) =>
        new(ResolverEventKind.TrustLoaded, generation, hasUsableConfig);

    /// <summary>Creates an event for bytes received from a config channel.</summary>
    /// <param name="generation">Fetched generation.</param>
    public static ResolverEvent ConfigFetched(long generation) =>
        new(ResolverEventKind.ConfigFetched, generation);

    /// <summary>Creates an event after a fetched config passed the security pipeline.</summary>
    public static ResolverEvent ConfigAccepted() => new(ResolverEventKind.ConfigAccepted);

    /// <summary>Creates an event when no config could be obtained this cycle.</summary>
    /// <param name="generation">Generation associated with the failed cycle.</param>
    public static ResolverEvent ConfigUnavailable(long generation) =>
        new(ResolverEventKind.ConfigUnavailable, generation);

    /// <summary>Creates an event for a newly selected failover candidate.</summary>
    /// <param name="generation">Generation whose candidate was selected.</param>
    /// <param name="selected">Routing-safe destination ready for candidate checking.</param>
    public static ResolverEvent CandidateSelected(long generation, SelectedEndpoint selected) =>
        new(ResolverEventKind.CandidateSelected, generation, selected: selected ?? throw new ArgumentNullException(nameof(selected)));

    /// <summary>Creates an event when failover selection has no allowed endpoint.</summary>
    /// <param name="generation">Generation whose endpoint list was exhausted.</param>
    public static ResolverEvent NoCandidate(long generation) =>
        new(ResolverEventKind.NoCandidate, generation);

    /// <summary>Creates an event for the next active check within the same generation.</summary>
    /// <param name="generation">Live current generation.</param>
    /// <param name="selected">Current routing-safe destination.</param>
    public static ResolverEvent CurrentEndpointReady(long generation, SelectedEndpoint selected) =>
        new(ResolverEventKind.CurrentEndpointReady, generation, selected: selected ?? throw new ArgumentNullException(nameof(selected)));

    /// <summary>Creates an event for one connection check failure.</summary>
    /// <param name="endpoint">Physical endpoint that failed.</param>
    public static ResolverEvent EndpointSuspect(EndpointDescriptor endpoint) =>
        new(ResolverEventKind.EndpointSuspect, endpoint: endpoint ?? throw new ArgumentNullException(nameof(endpoint)));

    /// <summary>Creates an event requiring immediate endpoint replacement.</summary>
    /// <param name="endpoint">Demonstrably failed or stale endpoint.</param>
    public static ResolverEvent FailoverRequired(EndpointDescriptor endpoint) =>
        new(ResolverEventKind.FailoverRequired, endpoint: endpoint ?? throw new ArgumentNullException(nameof(endpoint)));

    /// <summary>Creates an event for a security violation on a fetched config.</summary>
    /// <param name="reason">Controlled security failure.</param>
    public static ResolverEvent SecurityViolation(FailureReason reason) =>
        new(ResolverEventKind.SecurityViolation, reason: reason);

    /// <summary>Creates an event for a resume or restart.</summary>
    public static ResolverEvent Resumed() => new(ResolverEventKind.Resumed);

    /// <summary>Creates an event for a connectivity change.</summary>
    public static ResolverEvent NetworkChanged() => new(ResolverEventKind.NetworkChanged);

    /// <summary>Creates a timer event for periodic config synchronization.</summary>
    public static ResolverEvent RefreshDue() => new(ResolverEventKind.RefreshDue);

    /// <summary>Creates a timer event for periodic endpoint checks.</summary>
    public static ResolverEvent ProbeDue() => new(ResolverEventKind.ProbeDue);
}

/// <summary>
/// The state machine matches on these kinds per status; any pairing it does not list is rejected as
/// NotAllowed.
/// </summary>
public enum ResolverEventKind {
    Launched,
    TrustLoaded,
    ConfigFetched,
    ConfigAccepted,
    ConfigUnavailable,
    CandidateSelected,
    NoCandidate,
    CurrentEndpointReady,
    EndpointSuspect,
    FailoverRequired,
    SecurityViolation,
    Resumed,
    NetworkChanged,
    RefreshDue,
    ProbeDue
}
