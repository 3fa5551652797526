namespace ValvoNix.Connect.Core.Navigation;

/// <summary>
/// MainFrame is 0, so default(ContentFrame) is MainFrame, not Subframe.
/// </summary>
public enum ContentFrame { MainFrame, Subframe }

public enum ContentFailure {
    Unknown,
    HostLookup,
    Connect,
    Reset,
    Timeout,
    TlsFailure,
    Blocked,
    Transport,
    HttpError
}

public enum ContentHost { SelectedOrigin, CompanyDomain, ThirdParty, Unknown }
