namespace ValvoNix.Connect.Core.Resolution;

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
