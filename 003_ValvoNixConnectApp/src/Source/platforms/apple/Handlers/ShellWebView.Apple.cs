using CoreGraphics;
using ValvoNix.Connect.App.Services;
using ValvoNix.Connect.App.Views;
using ValvoNix.Connect.Core.Navigation;
using ValvoNix.Connect.Contracts.Config;
using Foundation;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Platform;
using Microsoft.Extensions.DependencyInjection;
using System;
using WebKit;

namespace ValvoNix.Connect.App.Handlers;

// The native surface the portal window is built on.
public sealed class ShellWebViewApple : WebViewHandler
{
    ShellNavigationDelegate? _navigationDelegate;
    ShellUIDelegate? _uiDelegate;

    protected override WKWebView CreatePlatformView()
    {
        // A preconfigured web view rather than one handed a configuration afterward.
        var configuration = MauiWKWebView.CreateConfiguration();
        var platform = Microsoft.Maui.Devices.DeviceInfo.Current.Platform.ToString();
        var version = Microsoft.Maui.ApplicationModel.AppInfo.Current.VersionString;
        ConfigChannel? channel = MauiContext?.Services.GetService<ResolverRuntime>()?.Channel;
        if (PortalUserAgent.Append(configuration.ApplicationNameForUserAgent, PortalUserAgent.Suffix(platform, version, channel))
            is { } userAgent)
        {
            configuration.ApplicationNameForUserAgent = userAgent;
        }

        return new MauiWKWebView(CGRect.Empty, this, configuration);
    }

    // CreateWebView only fires when script asks for a new window.
    internal sealed class ShellUIDelegate : MauiWebViewUIDelegate
    {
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
            if (navigationAction.NavigationType == WKNavigationType.Other
                && Shell(webView) is { } shell)
            {
                string? requested = navigationAction.Request.Url?.AbsoluteString;
                if (requested is not null && shell.Admit(requested, false))
                    webView.LoadRequest(new NSUrlRequest(new NSUrl(requested)));
            }

            // Always nil: one window, ever.
            return null;
        }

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
            base.DidFinishNavigation(webView, navigation);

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

        [Export("webView:decidePolicyForNavigationAction:decisionHandler:")]
        public override void DecidePolicy(
            WKWebView webView, WKNavigationAction navigationAction,
            Action<WKNavigationActionPolicy> decisionHandler)
        {
            // Form resubmissions are refused outright.
            if (navigationAction.NavigationType == WKNavigationType.FormResubmitted)
            {
                decisionHandler(WKNavigationActionPolicy.Cancel);
                return;
            }
            base.DecidePolicy(webView, navigationAction, decisionHandler);
        }
    }

    protected override void ConnectHandler(WKWebView platformView)
    {
        base.ConnectHandler(platformView);

        // Swap MAUI's navigation delegate for the shell's. A subclass of the stock
        // delegate. WebKit holds its delegate weakly, so the shell's instance is held
        // here and MAUI's is disposed.
        var previous = platformView.NavigationDelegate as MauiWebViewNavigationDelegate;
        _navigationDelegate = new ShellNavigationDelegate(this);
        platformView.NavigationDelegate = _navigationDelegate;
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
        platformView.NavigationDelegate = null;
        platformView.UIDelegate = null;

        base.DisconnectHandler(platformView);
        _navigationDelegate?.Dispose();
        _navigationDelegate = null;
        _uiDelegate?.Dispose();
        _uiDelegate = null;
    }
}
