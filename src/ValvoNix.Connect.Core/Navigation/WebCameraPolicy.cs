namespace ValvoNix.Connect.Core.Navigation;

/// Camera delegation for the embedded surface.
public static class WebCameraPolicy
{
    /// The identity-verification provider a destination page may delegate
    /// camera access to.
    private const string KycProviderOrigin = "https://api.sumsub.com";

    /// Grants camera access only to a document on the selected destination whose
    /// request comes from that destination or from the identity-verification provider.
    public static bool CanRequest(string requestOrigin, string documentUrl, string selectedOrigin)
    {
        var context = new NavigationContext(selectedOrigin, false, null, false, false, false, null);
        // Checked first, so the provider gets camera access only inside a page on the selected
        // destination.
        if (NavigationPolicy.Evaluate(documentUrl, context).Verdict != NavigationVerdict.Allow)
            return false;

        // The provider is judged by the same navigation rules, as if it were the selected
        // destination.
        return NavigationPolicy.Evaluate(requestOrigin, context).Verdict == NavigationVerdict.Allow ||
               NavigationPolicy.Evaluate(requestOrigin, new NavigationContext(KycProviderOrigin, false, null, false, false, false, null)).Verdict == NavigationVerdict.Allow;
    }
}
