using System;
using System.Threading;
using ValvoNix.Connect.App.Resources.Strings;
using ValvoNix.Connect.App.Services;
using ValvoNix.Connect.Contracts.Config;
using ValvoNix.Connect.Core.Navigation;
using ValvoNix.Connect.Core.Resolution;
using Microsoft.Maui.Controls;
using ValvoNix.Connect.App.Runtime;

namespace ValvoNix.Connect.App.Views;

/// <summary>
/// The cross-platform orchestration around one platform web view: it loads the endpoint's origin, runs
/// every navigation through <see cref="ShellNavigation"/>, and raises the events the host reacts to.
/// </summary>
public sealed class ShellWebView : WebView
{
  /// <summary>
  /// The endpoint is required and its origin is the first page loaded. Every later navigation is
  /// vetted by Admit and treated as having no user gesture.
  /// </summary>
  public ShellWebView(EndpointDescriptor endpoint, CancellationToken windowCancellation = default)
  {
    // Throws before any state is set, so no view exists without an endpoint.
    ArgumentNullException.ThrowIfNull(endpoint);
    Endpoint = endpoint;
    WindowCancellation = windowCancellation;
    Source = new UrlWebViewSource { Url = endpoint.Origin };

    // Every navigation goes through the same Admit the host calls.
    Navigating += (_, e) => { e.Cancel = !Admit(e.Url, isUserGesture: false); };
  }

  /// <summary>The immutable descriptor this view consults.</summary>
  public EndpointDescriptor Endpoint { get; }

  /// <summary>The host's window-lifetime cancellation.</summary>
  public CancellationToken WindowCancellation { get; }

  /// <summary>Passed to the navigation policy as its redirect setting.</summary>
  internal bool UseRequestRedirects { get; set; }

  /// <summary>Whether the cTrader Mobile store address may be offered as an external handoff.</summary>
  internal bool AllowCTraderStoreHandoff { get; set; }

  /// <summary>An outward link the view refused and the host is asked to confirm.</summary>
  public event EventHandler<ExternalLink>? ExternalLinkRequested;

  /// <summary>A main-resource load the platform gave up on.</summary>
  public event EventHandler<FailureDecision>? PageFailed;

  /// <summary>The render process is gone.</summary>
  public event EventHandler? RenderProcessGone;

  /// <summary>A main-resource load settled with a response.</summary>
  public event EventHandler? PageLoaded;

  /// <summary>A main-resource navigation has started.</summary>
  internal event EventHandler? MainFrameNavigationStarted;

  /// <summary>A file the shell was asked to take was kept, refused or got no further.</summary>
  public event EventHandler<DownloadOutcome>? DownloadFinished;

  /// <summary>A load the renderer rejected, with the frame, the kind of host and the failure.</summary>
  public event EventHandler<ContentDiagnostic>? ContentFailed;

  /// <summary>The admission point for a load or navigation; reroutes or hands off as the policy decides.</summary>
  /// <param name="url">The absolute URI presented for load or navigation.</param>
  /// <param name="isUserGesture">Whether the navigation came from a user gesture.</param>
  /// <returns>Whether the shell's web view should navigate.</returns>
  public bool Admit(string url, bool isUserGesture)
  {
    // The policy alone decides; this method only acts on its decision and adds no rules of its
    // own.
    ShellAdmission admission = ShellNavigation.Admit(EvaluateNavigation(url, isUserGesture), url);
    _ = admission.Logged;
    // A reroute takes precedence: if the admission carries both a reroute and a handoff, only the
    // reroute is acted on.
    if (admission.Reroute is Uri target)
    {
      // The request hook runs on a platform thread; the web view's Source is touched on the dispatcher.
      Dispatcher.Dispatch(() => Source = new UrlWebViewSource { Url = target.AbsoluteUri });
    }
    else if (admission.External is ExternalHandoff handoff)
    {
      // Raised synchronously on whatever thread called Admit, which may be a platform thread, so
      // handlers must marshal their own UI work. Only a store handoff carries a message.
      ExternalLinkRequested?.Invoke(this, new ExternalLink(
        handoff.Address,
        handoff.Display,
        Message: handoff.IsStoreHandoff ? AppStrings.CTraderMobileMessage : null));
    }

    // Returned as decided even when a reroute or handoff was issued. The Navigating handler
    // cancels exactly when this is false.
    return admission.Load;
  }

  /// <summary>Whether an address is this platform's own origin.</summary>
  public bool IsOwnOrigin(string url) => ShellNavigation.IsOwnOrigin(EvaluateNavigation(url));

  /// <summary>Whether the policy refuses an address.</summary>
  public bool IsRefused(string url) => ShellNavigation.IsRefused(EvaluateNavigation(url));

  /// <summary>The single admission path: the engine-agnostic policy in core, fed with the current deployment.</summary>
  /// <param name="url">The absolute URI presented for load or navigation.</param>
  /// <param name="isUserGesture">Whether the navigation came from a user gesture.</param>
  /// <returns>The closed decision.</returns>
  internal NavigationDecision EvaluateNavigation(string url, bool isUserGesture = false) => ShellNavigation.Evaluate(
    url,
    Endpoint,
    isUserGesture,
    UseRequestRedirects,
    AllowCTraderStoreHandoff,
    FactoryBootstrapResource.CurrentDeployment?.TerminalOrigins);

  /// <summary>Host entry for a failed main-resource load.</summary>
  /// <param name="decision">The decision reached for the failure.</param>
  public void ReportFailure(FailureDecision decision) => PageFailed?.Invoke(this, decision);

  /// <summary>Host entry for a renderer termination.</summary>
  public void ReportRenderProcessGone() => RenderProcessGone?.Invoke(this, EventArgs.Empty);

  /// <summary>Host entry for a main-resource load the renderer settled with a response.</summary>
  public void ReportPageLoaded() => PageLoaded?.Invoke(this, EventArgs.Empty);

  /// <summary>Host entry for the start of a main-resource navigation.</summary>
  internal void ReportMainFrameNavigationStarted() => MainFrameNavigationStarted?.Invoke(this, EventArgs.Empty);

  /// <summary>Host entry for a download the shell was asked to take.</summary>
  public void ReportDownload(DownloadOutcome outcome) => DownloadFinished?.Invoke(this, outcome);

  /// <summary>Host entry for a load the renderer rejected, with which frame and why.</summary>
  public void ReportContentFailure(ContentFrame frame, string url, ContentFailure failure, int? statusCode = null,
                                   string? nativeError = null) => ContentFailed?.Invoke(this, new ContentDiagnostic(
      frame,
      ContentDiagnostics.ClassifyHost(url, Endpoint.Origin, FactoryBootstrapResource.CurrentDeployment?.TerminalOrigins),
      failure,
      statusCode));
}
