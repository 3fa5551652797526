/*
 * Adapts an endpoint into the shared navigation policy and turns the policy's decision into a
 * shell outcome: load, log, reroute or hand off externally. Evaluate produces the decision, and
 * Admit takes that decision together with the same url. The endpoint's origin becomes the selected
 * origin, and its portal-pages health sets DirectPortal.
 */
using System.Collections.Generic;
using ValvoNix.Connect.Contracts.Config;
using ValvoNix.Connect.Core.Resolution;

namespace ValvoNix.Connect.Core.Navigation;

public sealed record ExternalHandoff(
    System.Uri Address,
    string Display,
    bool IsStoreHandoff = false);

public sealed record ShellAdmission(
    bool Load,
    bool Logged,
    System.Uri? Reroute = null,
    ExternalHandoff? External = null);

public static class ShellNavigation
{
    public static NavigationDecision Evaluate(
        string url,
        EndpointDescriptor endpoint,
        bool isUserGesture,
        bool useRequestRedirects = false,
        bool allowCTraderStoreHandoff = false,
        IReadOnlyDictionary<string, string>? terminalOrigins = null)
    {
        // The endpoint is dereferenced for both its origin and the DirectPortal flag, so null is
        // rejected here rather than deeper in.
        ArgumentNullException.ThrowIfNull(endpoint);
        return NavigationPolicy.Evaluate(
            url,
            new NavigationContext(
                endpoint.Origin, isUserGesture, UseRequestRedirects: useRequestRedirects,
                AllowCTraderStoreHandoff: allowCTraderStoreHandoff,
                DirectPortal: PortalPagesHealth.Applies(endpoint),
                TerminalOrigins: terminalOrigins));
    }

    public static bool IsOwnOrigin(NavigationDecision decision)
    {
        ArgumentNullException.ThrowIfNull(decision);
        return decision.Verdict == NavigationVerdict.Allow;
    }

    public static bool IsRefused(NavigationDecision decision)
    {
        ArgumentNullException.ThrowIfNull(decision);
        return decision.Verdict == NavigationVerdict.Block;
    }

    public static ShellAdmission Admit(NavigationDecision decision, string url)
    {
        ArgumentNullException.ThrowIfNull(decision);
        // RedirectRequest counts as a load, unlike Reroute, because its rebased target goes out at
        // request level.
        var load = decision.Verdict is NavigationVerdict.Allow or NavigationVerdict.AllowOffOrigin
            or NavigationVerdict.RedirectRequest;
        // Load and logged never overlap, and AuthCallback sets neither, leaving the sign-in
        // callback to its own handling.
        var logged = decision.Verdict is NavigationVerdict.Reroute or NavigationVerdict.OpenExternal
            or NavigationVerdict.Block;
        // A policy-supplied target, the cTrader store rewrite, becomes a store handoff displayed
        // in full; otherwise the original url is handed over, shown whole for https and as its
        // path otherwise, e.g. "tel:+123" displays "+123". A Reroute with no target, or an
        // unparsable url, falls to the default.
        return decision switch
        {
            { Verdict: NavigationVerdict.Reroute, Target: { } target } => new ShellAdmission(
                load, logged, Reroute: target),
            { Verdict: NavigationVerdict.OpenExternal }
                when Uri.TryCreate(url, UriKind.Absolute, out var gesture) => new ShellAdmission(
                load, logged, External: decision.Target is { } target
                    ? new ExternalHandoff(target, target.AbsoluteUri, true)
                    : new ExternalHandoff(
                        gesture,
                        gesture.Scheme == Uri.UriSchemeHttps
                            ? gesture.AbsoluteUri
                            : gesture.AbsolutePath)),
            _ => new ShellAdmission(load, logged),
        };
    }
}

public sealed record ShellLayout(
    bool Covered,
    bool Recovery);
