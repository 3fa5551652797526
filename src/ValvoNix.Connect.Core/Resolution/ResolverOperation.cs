namespace ValvoNix.Connect.Core.Resolution;

/// <summary>
/// Values are implicit, so inserting a member renumbers all that follow.
/// </summary>
public enum ResolverOperation {
    LoadTrust,
    FetchConfig,
    CommitConfig,
    RefreshConfig,
    SelectEndpoint,
    ProbeEndpoint,
    RememberEndpoint,
    CommitRoots
}
