namespace ValvoNix.Connect.Core.Navigation;

/// <summary>
/// Unknown is 0, so an unset or default AndroidLoadError reads as Unknown.
/// </summary>
public enum AndroidLoadError {
    Unknown,
    HostLookup,
    Connect,
    Timeout,
    Io,
    FailedSslHandshake,
    UnsupportedScheme,
    UnsafeResource,
    BadUrl,
    Other
}

public enum AndroidLoadErrorAction {
    None,
    CountSubresourceFailure,
    MainFrameFailed,
    StepBack,
    CheckReadiness
}
