namespace ValvoNix.Connect.Core.Navigation;

public enum NavigationVerdict {
    Allow,
    AllowOffOrigin,
    Reroute,
    RedirectRequest,
    OpenExternal,
    Block,
    AuthCallback
}
