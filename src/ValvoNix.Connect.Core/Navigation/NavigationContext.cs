using System.Collections.Generic;

namespace ValvoNix.Connect.Core.Navigation;

/// <summary>
/// Everything the policy needs to know about one attempted navigation, gathered by the
/// platform shell (which alone knows which endpoint is selected and whether the user acted):
/// <list type="bullet">
///   <item>The currently selected <see cref="SelectedOrigin"/>, against which origin comparison is
///         resolved at decision time rather than hardcoded.</item>
///   <item><see cref="IsUserGesture"/> — whether the navigation was triggered by a real user
///         interaction (tap) rather than a page script or a redirect.</item>
///   <item>The in-flight <see cref="PendingAuthorization"/> expected by the native sign-in flow,
///         or <c>null</c> when none is in progress.</item>
///   <item><see cref="UseRequestRedirects"/> when a rebased off-origin link is to be handed over as a
///         request redirect rather than a reroute.</item>
///   <item><see cref="AllowCTraderStoreHandoff"/> for surfaces that are not the member portal,
///         where a cTrader Android Store link can safely hand off to the Play Store while normal
///         member-portal navigation stays inside the WebView.</item>
///   <item><see cref="DirectPortal"/> when the listed portal's own pages can be opened in app from the
///         selected endpoint; it is passed through to the company-link routing.</item>
/// </list>
/// </summary>
/// <param name="TerminalOrigins">
/// Origins of other portals known on this device, each with the portal it belongs to, passed through
/// to the company-link routing. Null by default.
/// </param>
public sealed record NavigationContext(
    string SelectedOrigin,
    bool IsUserGesture,
    PendingAuthorization? PendingAuthorization = null,
    bool UseRequestRedirects = false,
    bool AllowCTraderStoreHandoff = false,
    bool DirectPortal = false,
    IReadOnlyDictionary<string, string>? TerminalOrigins = null);
