namespace ValvoNix.Connect.Core.Navigation;

public sealed record NavigationDecision(NavigationVerdict Verdict, Uri? Target = null);

public sealed record PendingAuthorization(Uri Callback, string State, string Origin);
