/*
 * Builds the portal's WKWebView and routes its WebKit callbacks to the ShellWebView virtual view.
 * CreatePlatformView extends the user agent, and ConnectHandler then replaces MAUI's navigation
 * and UI delegates with subclasses defined here. Those delegates admit or refuse navigations and
 * new-window requests, grant camera access, report load start, finish and failure, feed failures
 * to the circuit breaker, and save downloads to the user's Downloads folder. Each delegate holds
 * the handler weakly and acts only while that handler's platform view is the calling web view.
 * DisconnectHandler detaches both delegates before the base teardown and then disposes them.
 */
using CoreGraphics;
using ValvoNix.Connect.App.Services;
using ValvoNix.Connect.App.Views;
using ValvoNix.Connect.Core.Navigation;
using ValvoNix.Connect.Core.Resolution;
using ValvoNix.Connect.Contracts.Config;
using Foundation;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Platform;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Net.Http.Headers;
using WebKit;

namespace ValvoNix.Connect.App.Handlers;

// The native surface the portal window is built on.
public sealed class ShellWebViewApple : WebViewHandler
{
    /// <summary>
    /// Set in ConnectHandler and disposed and nulled in DisconnectHandler; these fields are the
    /// only strong references this class keeps to its delegates.
    /// </summary>
    ShellNavigationDelegate? _navigationDelegate;
    ShellUIDelegate? _uiDelegate;

    protected override WKWebView CreatePlatformView()
    {
        // A preconfigured web view rather than one handed a configuration afterward.
        var configuration = MauiWKWebView.CreateConfiguration();
        var platform = Microsoft.Maui.Devices.DeviceInfo.Current.Platform.ToString();
        var version = Microsoft.Maui.ApplicationModel.AppInfo.Current.VersionString;
        // The channel is null when there is no MauiContext or no ResolverRuntime is registered; it
        // is passed to Suffix either way.
        ConfigChannel? channel = MauiContext?.Services.GetService<ResolverRuntime>()?.Channel;
        // Append returning null leaves the configuration's existing application name untouched;
        // only a non-null result replaces it.
        if (PortalUserAgent.Append(configuration.ApplicationNameForUserAgent, PortalUserAgent.Suffix(platform, version, channel))
            is { } userAgent)
        {
            configuration.ApplicationNameForUserAgent = userAgent;
        }

        // The handler passes itself so the MAUI web view can reach it; the empty frame is sized
        // later by layout.
        return new MauiWKWebView(CGRect.Empty, this, configuration);
    }

    // CreateWebView only fires when script asks for a new window.
    internal sealed class ShellUIDelegate : MauiWebViewUIDelegate
    {
        /// <summary>
        /// Held weakly so the delegate does not keep the handler alive after it is disconnected.
        /// </summary>
        readonly System.WeakReference<IWebViewHandler> _handler;

        public ShellUIDelegate(IWebViewHandler handler) : base(handler)
        {
            _handler = new System.WeakReference<IWebViewHandler>(handler);
        }

        [Export("webView:createWebViewWithConfiguration:forNavigationAction:windowFeatures:")]
        public override WKWebView? CreateWebView(
            WKWebView webView, WKWebViewConfiguration configuration,
            WKNavigationAction navigationAction, WKWindowFeatures windowFeatures)
        {
            // Only window requests of type Other are considered here; anything else gets no load
            // and the null return below.
            if (navigationAction.NavigationType == WKNavigationType.Other
                && Shell(webView) is { } shell)
            {
                // The requested URL is checked with Admit as a non-gesture, and only an admitted
                // URL is loaded into this same view.
                string? requested = navigationAction.Request.Url?.AbsoluteString;
                if (requested is not null && shell.Admit(requested, false))
                    webView.LoadRequest(new NSUrlRequest(new NSUrl(requested)));
            }

            // Always nil: one window, ever.
            return null;
        }

        /// <summary>
        /// Calls decisionHandler exactly once on every path, denying by default.
        /// </summary>
        [Export("webView:requestMediaCapturePermissionForOrigin:initiatedByFrame:type:decisionHandler:")]
        public override void RequestMediaCapturePermission(
            WKWebView webView, WKSecurityOrigin origin, WKFrameInfo frame,
            WKMediaCaptureType type, Action<WKPermissionDecision> decisionHandler)
        {
            // getUserMedia is granted to the endpoint and nothing else.
            bool allow = type == WKMediaCaptureType.Camera
                && Shell(webView) is { WindowCancellation.IsCancellationRequested: false, } shell
                && WebCameraPolicy.CanRequest(OriginOf(origin), webView.Url?.AbsoluteString, shell.Endpoint.Origin);

            decisionHandler(allow ? WKPermissionDecision.Grant : WKPermissionDecision.Deny);
        }

        /// <summary>
        /// Returns the virtual view only when the handler is still alive, its virtual view is a
        /// ShellWebView, and the calling web view is that handler's own platform view; otherwise
        /// null, so callbacks from a detached view are ignored.
        /// </summary>
        ShellWebView? Shell(WKWebView webView) =>
            _handler.TryGetTarget(out var handler) && handler.VirtualView is ShellWebView shell && handler.PlatformView == webView
                ? shell : null;

        static string OriginOf(WKSecurityOrigin origin) =>
            origin.Port <= 0 ? $"{origin.Protocol}://{origin.Host}" : $"{origin.Protocol}://{origin.Host}:{origin.Port}";
    }

    internal sealed class ShellNavigationDelegate : MauiWebViewNavigationDelegate
    {
        readonly System.WeakReference<IWebViewHandler> _handler;

        public ShellNavigationDelegate(IWebViewHandler handler) : base(handler)
        {
            _handler = new System.WeakReference<IWebViewHandler>(handler);
        }

        [Export("webView:didStartProvisionalNavigation:")]
        public void DidStartProvisionalNavigation(WKWebView webView, WKNavigation? navigation)
        {
            // Not an override, so no base logic runs; the start is reported only for this
            // handler's own view.
            if (_handler.TryGetTarget(out var handler)
                && handler.VirtualView is ShellWebView shell
                && handler.PlatformView == webView)
            {
                shell.ReportMainFrameNavigationStarted();
            }
        }

        [Export("webView:didFinishNavigation:")]
        public override void DidFinishNavigation(WKWebView webView, WKNavigation? navigation)
        {
            // The base runs first, so MAUI's own finish handling happens before the shell is told.
            base.DidFinishNavigation(webView, navigation);

            // The load is reported only when the window is not cancelled, the view has stopped
            // loading, and the final URL is of the shell's own origin.
            if (_handler.TryGetTarget(out var handler)
                && handler.VirtualView is ShellWebView shell
                && handler.PlatformView == webView
                && !shell.WindowCancellation.IsCancellationRequested
                && !webView.IsLoading
                && shell.IsOwnOrigin(webView.Url?.AbsoluteString))
            {
                shell.ReportPageLoaded();
            }
        }

        [Export("webView:didFailProvisionalNavigation:withError:")]
        public override void DidFailProvisionalNavigation(WKWebView webView, WKNavigation navigation, NSError error)
        {
            // The base handling comes first here too, then the failure is classified and reported.
            base.DidFailProvisionalNavigation(webView, navigation, error);
            ReportFailedLoad(webView, error);
        }

        [Export("webView:didFailNavigation:withError:")]
        public override void DidFailNavigation(WKWebView webView, WKNavigation navigation, NSError error)
        {
            base.DidFailNavigation(webView, navigation, error);
            ReportFailedLoad(webView, error);
        }

        [Export("webViewWebContentProcessDidTerminate:")]
        public void ContentProcessDidTerminate(WKWebView webView)
        {
            // A terminated content process is passed to the shell whenever the view still belongs
            // to a live handler.
            if (Shell(webView) is { } shell) shell.ReportRenderProcessGone();
        }

        // A main-frame answer is checked before it is shown: an error status is a content failure (and, from the
        // endpoint's own origin, a 5xx or 429 the edge readiness rule's decision); what the view cannot show, or
        // what is sent as an attachment, becomes a download.
        [Export("webView:decidePolicyForNavigationResponse:decisionHandler:")]
        public void DecidePolicy(
            WKWebView webView, WKNavigationResponse navigationResponse,
            Action<WKNavigationResponsePolicy> decisionHandler)
        {
            // Subframe responses and responses from a detached view are allowed without any check.
            if (!navigationResponse.IsForMainFrame || Shell(webView) is not { } shell)
            {
                decisionHandler(WKNavigationResponsePolicy.Allow);
                return;
            }
            var url = navigationResponse.Response.Url?.AbsoluteString ?? string.Empty;
            // A status of 400 or higher is always reported as a content failure, but the response
            // is not blocked for it.
            if (navigationResponse.Response is NSHttpUrlResponse { StatusCode: >= 400 } http)
            {
                var status = (int)http.StatusCode;
                shell.ReportContentFailure(ContentFrame.MainFrame, url, ContentFailure.HttpError, status);
                // The breaker is told only about own-origin responses whose classification is
                // something other than NoFailover.
                if (shell.IsOwnOrigin(url) && EndpointCircuitBreaker.ClassifyResponse(status) is not FailureDecision.NoFailover and var decision)
                    shell.ReportFailure(decision);
            }
            // A missing or unparsable Content-Disposition header makes TryParse fail, so the
            // response counts as no attachment.
            var attachment = navigationResponse.Response is NSHttpUrlResponse response
                && ContentDispositionHeaderValue.TryParse(response.GetHttpHeaderValue("Content-Disposition"), out var disposition)
                && disposition.DispositionType.Equals("attachment", StringComparison.OrdinalIgnoreCase);
            // A showable type without an attachment disposition is displayed; a PDF sent as an
            // attachment, or any type the view cannot show, becomes a download.
            decisionHandler(navigationResponse.CanShowMimeType && !attachment
                ? WKNavigationResponsePolicy.Allow
                : WKNavigationResponsePolicy.Download);
        }

        /// <summary>
        /// Both download routes end in Keep, so every download gets the same delegate.
        /// </summary>
        [Export("webView:navigationResponse:didBecomeDownload:")]
        public void NavigationResponseDidBecomeDownload(WKWebView webView, WKNavigationResponse navigationResponse, WKDownload download) =>
            Keep(webView, download);

        [Export("webView:navigationAction:didBecomeDownload:")]
        public void NavigationActionDidBecomeDownload(WKWebView webView, WKNavigationAction navigationAction, WKDownload download) =>
            Keep(webView, download);

        void Keep(WKWebView webView, WKDownload download)
        {
            // A download from a view with no live shell is cancelled at once, because no delegate
            // would take it.
            if (Shell(webView) is { } shell)
                download.Delegate = new ShellDownloadDelegate(shell);
            else
                download.Cancel(null);
        }

        // A failed main-frame load: the content failure for the diagnostics, and the classifier's decision for
        // the host when the load was of the endpoint's own origin. A load cancelled by the view itself (a refused
        // navigation, a download) is no failure.
        void ReportFailedLoad(WKWebView webView, NSError error)
        {
            // Returns early for a stale view, for NSURLErrorCancelled (-999), and for WebKit codes
            // 101 and 102. Any other domain then maps to NetworkError with an Unknown failure.
            // URL-domain codes map by value: -1009 gives NetworkError and Connect, -1001 gives
            // Timeout, and -1200 through -1206 give TLS failure.
            if (Shell(webView) is not { } shell || error.Domain == NSError.NSUrlErrorDomain && error.Code == -999 ||
                error.Domain == "WebKitErrorDomain" && error.Code is 102 or 101)
                return;
            (ProbeOutcome outcome, ContentFailure failure) = error.Domain != NSError.NSUrlErrorDomain
                ? (ProbeOutcome.NetworkError, ContentFailure.Unknown)
                : error.Code switch
                {
                    -1001 => (ProbeOutcome.Timeout, ContentFailure.Timeout),
                    -1003 or -1006 => (ProbeOutcome.NetworkError, ContentFailure.HostLookup),
                    -1004 or -1009 or -1020 => (ProbeOutcome.NetworkError, ContentFailure.Connect),
                    -1005 => (ProbeOutcome.NetworkError, ContentFailure.Reset),
                    >= -1206 and <= -1200 => (ProbeOutcome.TlsFailure, ContentFailure.TlsFailure),
                    _ => (ProbeOutcome.NetworkError, ContentFailure.Transport),
                };
            // The failing URL comes from the error's user info, falling back to the view's current
            // URL and then to the endpoint origin, so it is never null.
            var url = (error.UserInfo?[NSError.UrlErrorFailingUrlStringErrorKey] as NSString)?.ToString()
                ?? webView.Url?.AbsoluteString ?? shell.Endpoint.Origin;
            // The diagnostics detail is the domain and code, for example "NSURLErrorDomain -1009".
            shell.ReportContentFailure(ContentFrame.MainFrame, url, failure, null, $"{error.Domain} {error.Code}");
            // Only failures of the endpoint's own origin reach the circuit breaker; other origins
            // are recorded as content failures only.
            if (shell.IsOwnOrigin(url))
                shell.ReportFailure(EndpointCircuitBreaker.Classify(outcome));
        }

        /// <summary>
        /// Same stale-view check as the UI delegate's helper.
        /// </summary>
        ShellWebView? Shell(WKWebView webView) =>
            _handler.TryGetTarget(out var handler) && handler.VirtualView is ShellWebView shell && handler.PlatformView == webView
                ? shell : null;

        [Export("webView:decidePolicyForNavigationAction:decisionHandler:")]
        public override void DecidePolicy(
            WKWebView webView, WKNavigationAction navigationAction,
            Action<WKNavigationActionPolicy> decisionHandler)
        {
            // Form resubmissions are refused outright.
            if (navigationAction.NavigationType == WKNavigationType.FormResubmitted)
            {
                // Cancelled without reaching the base, so Navigating is not raised.
                decisionHandler(WKNavigationActionPolicy.Cancel);
                return;
            }
            // A link the user activated in the main frame, or one that targets a new window (which the base loads
            // in this view), is admitted as a gesture, so that a messenger, store or tel: link is handed out; what
            // Admit does not load is cancelled before the base raises Navigating.
            if (navigationAction.NavigationType == WKNavigationType.LinkActivated
                && navigationAction.TargetFrame?.MainFrame != false
                && Shell(webView) is { } shell
                && !shell.Admit(navigationAction.Request.Url?.AbsoluteString ?? string.Empty, isUserGesture: true))
            {
                // The target-frame test passes for the main frame and for a null target frame,
                // which marks a new-window link; subframe links skip Admit and fall through.
                decisionHandler(WKNavigationActionPolicy.Cancel);
                return;
            }
            // A link with the download attribute is kept through the same download delegate.
            if (navigationAction.ShouldPerformDownload)
            {
                // Passes the download straight to WebKit, which then reports it through
                // NavigationActionDidBecomeDownload.
                decisionHandler(WKNavigationActionPolicy.Download);
                return;
            }
            // Everything not handled above goes to MAUI's policy, which raises Navigating.
            base.DecidePolicy(webView, navigationAction, decisionHandler);
        }
    }

    // Keeps a file the portal hands over when it is from the endpoint, of an accepted type and within the size
    // bound, in the user's Downloads folder; every end of it is reported to the shell.
    internal sealed class ShellDownloadDelegate(ShellWebView shell) : WKDownloadDelegate
    {
        /// <summary>
        /// Set in DecideDestination and read by DidFinish to report the saved file's name.
        /// </summary>
        string? _path;

        [Export("download:decideDestinationUsingResponse:suggestedFilename:completionHandler:")]
        public override void DecideDestination(WKDownload download, NSUrlResponse response, string suggestedFilename, Action<NSUrl?> completionHandler)
        {
            // The off-origin check comes first, so a foreign file of an unknown type is refused as
            // OffOrigin, not as ContentType.
            var refusal = !shell.IsOwnOrigin(response.Url?.AbsoluteString ?? string.Empty) ? DownloadRefusal.OffOrigin
                : DownloadPolicy.ExtensionFor(response.MimeType) is null ? DownloadRefusal.ContentType
                : (DownloadRefusal?)null;
            // The size bound is checked only when there is no refusal. A response of unknown
            // length reports -1 and so passes this check.
            if (refusal is not null || response.ExpectedContentLength > DownloadPolicy.MaxBytes)
            {
                // A null destination cancels the download; the outcome is then reported as
                // TooLarge or Refused with its reason.
                completionHandler(null);
                shell.ReportDownload(refusal is null
                    ? new DownloadOutcome(DownloadStatus.TooLarge)
                    : new DownloadOutcome(DownloadStatus.Refused, Reason: refusal));
                return;
            }
            // Takes the first Downloads URL in the user domain.
            var folder = NSFileManager.DefaultManager.GetUrls(NSSearchPathDirectory.DownloadsDirectory, NSSearchPathDomain.User)[0].Path!;
            // Cannot be null here, because a null extension was refused above.
            var extension = DownloadPolicy.ExtensionFor(response.MimeType)!;
            var name = DownloadPolicy.SafeFileName(suggestedFilename, extension);
            _path = System.IO.Path.Join(folder, name);
            // Picks a free name by adding a counter: if "report.pdf" exists, "report (1).pdf" is
            // tried, then "report (2).pdf", and so on.
            for (var copy = 1; System.IO.File.Exists(_path); copy++)
                _path = System.IO.Path.Join(folder, $"{System.IO.Path.GetFileNameWithoutExtension(name)} ({copy}){extension}");
            completionHandler(NSUrl.FromFilename(_path));
        }

        /// <summary>
        /// Only the file name is reported, not the full path.
        /// </summary>
        [Export("downloadDidFinish:")]
        public override void DidFinish(WKDownload download) =>
            shell.ReportDownload(new DownloadOutcome(DownloadStatus.Saved, System.IO.Path.GetFileName(_path)));

        /// <summary>
        /// Any resume data is dropped; the failure is reported as Failed with no retry.
        /// </summary>
        [Export("download:didFailWithError:resumeData:")]
        public override void DidFail(WKDownload download, NSError error, NSData? resumeData) =>
            shell.ReportDownload(new DownloadOutcome(DownloadStatus.Failed));
    }

    protected override void ConnectHandler(WKWebView platformView)
    {
        // The base runs first so MAUI's delegates exist and can be replaced.
        base.ConnectHandler(platformView);

        // Swap MAUI's navigation delegate for the shell's. A subclass of the stock
        // delegate. WebKit holds its delegate weakly, so the shell's instance is held
        // here and MAUI's is disposed.
        var previous = platformView.NavigationDelegate as MauiWebViewNavigationDelegate;
        _navigationDelegate = new ShellNavigationDelegate(this);
        platformView.NavigationDelegate = _navigationDelegate;
        // MAUI's delegate is disposed only after the new one is assigned, so the view always has a
        // delegate set.
        previous?.Dispose();

        var previousUI = platformView.UIDelegate as MauiWebViewUIDelegate;
        _uiDelegate = new ShellUIDelegate(this);
        platformView.UIDelegate = _uiDelegate;
        previousUI?.Dispose();

        // Swipe-back/forward between history entries, as in any app on the platform.
        platformView.AllowsBackForwardNavigationGestures = true;
    }

    protected override void DisconnectHandler(WKWebView platformView)
    {
        // Both delegates are detached before the base teardown so no WebKit callback reaches a
        // disconnecting handler; they are disposed only after that.
        platformView.NavigationDelegate = null;
        platformView.UIDelegate = null;

        base.DisconnectHandler(platformView);
        _navigationDelegate?.Dispose();
        _navigationDelegate = null;
        _uiDelegate?.Dispose();
        _uiDelegate = null;
    }
}
