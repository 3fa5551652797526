namespace ValvoNix.Connect.Core.Resolution;

/// <summary>
/// Healthy is 0, so an unset FailureDecision reads as Healthy.
/// </summary>
public enum FailureDecision {
    Healthy,
    NoFailover,
    CheckReadiness,
    Suspect,
    BackOff,
    Quarantine
}

public enum ProbeOutcome {
    Healthy,
    Timeout,
    Cancelled,
    NetworkError,
    TlsFailure,
    Redirected,
    RateLimited,
    ServerError,
    HttpError,
    NotJson,
    BodyTooLarge,
    InvalidHealth
}
