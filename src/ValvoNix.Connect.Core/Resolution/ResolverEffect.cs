namespace ValvoNix.Connect.Core.Resolution;

/// <summary>
/// Values are implicit, so reordering members changes every later numeric value.
/// </summary>
public enum ResolverEffect {
    LoadTrustState,
    FetchConfig,
    RefreshConfigInBackground,
    ValidateConfig,
    RevalidateTrust,
    ProbeCandidates,
    ProbeCurrentEndpoint,
    WarnFormLoss,
    ScheduleRetry
}
