/*
 * Hosts the connected web shell and the native status, recovery, update, notice and support-report
 * overlays around it. Resolver decisions arrive through the constructor, OnLoaded and the
 * transition subscription, and all of them go through Show. Show replaces the web view only when
 * the destination key changes, picks the native or web layout from ShellViewState, and then
 * re-evaluates the update offer and the notice queue. Web view events are acted on only while
 * their sender is still WebHost.Content. The toolbar, menu and zoom poller share the _toolbarBusy
 * and _zoomRevision guards. Dispose sets _windowClosed first, so every later callback returns
 * early.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Foundation;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using WebKit;
using ValvoNix.Connect.App.Resources.Strings;
using ValvoNix.Connect.App.Services;
using ValvoNix.Connect.Contracts;
using ValvoNix.Connect.Contracts.Support;
using ValvoNix.Connect.Contracts.Config;
using ValvoNix.Connect.Contracts.Errors;
using ValvoNix.Connect.Contracts.Notices;
using ValvoNix.Connect.Contracts.Updates;
using ValvoNix.Connect.Core.Navigation;
using ValvoNix.Connect.Core.Notices;
using ValvoNix.Connect.Core.Resolution;
using ValvoNix.Connect.Core.State;
using ValvoNix.Connect.Core.Support;
using ValvoNix.Connect.Core.Updates;

namespace ValvoNix.Connect.App.Views;

public partial class MainPage : ContentPage, IDisposable
{
    /// <summary>
    /// Computed once, when the type is initialised, and sent with every notice lookup as the
    /// platform name.
    /// </summary>
    private static readonly string NoticePlatform = NoticePlatformName();
    private static string NoticePlatformName()
    {
        // The checks run in order: Android, then Windows, then Mac Catalyst. Any other system
        // falls through to the iOS name.
        if (OperatingSystem.IsAndroid()) return AppNotices.Android;
        if (OperatingSystem.IsWindows()) return AppNotices.Windows;
        return OperatingSystem.IsMacCatalyst() ? AppNotices.MacOs : AppNotices.Ios;
    }
    /// <summary>
    /// Each resource format is parsed once into a CompositeFormat, so later string.Format calls
    /// reuse the parsed template.
    /// </summary>
    private static readonly CompositeFormat AboutFormat = CompositeFormat.Parse(AppStrings.AboutAppFormat);
    private static readonly CompositeFormat ReportOnlinePrivacyFormat =
        CompositeFormat.Parse(AppStrings.ReportOnlinePrivacy);
    private static readonly CompositeFormat ReportAcceptedFormat =
        CompositeFormat.Parse(AppStrings.ReportAccepted);
    private static readonly CompositeFormat ReportReferenceFormat =
        CompositeFormat.Parse(AppStrings.ReportReference);
    /// <summary>
    /// Fixed culture for the megabyte figures, dates, zoom percentages and formatted messages, so
    /// they do not follow the device locale.
    /// </summary>
    private static readonly CultureInfo English = CultureInfo.GetCultureInfo("en-US");
    private static readonly CompositeFormat ReadOnlyAsOf = CompositeFormat.Parse(AppStrings.ModeReadOnly);
    private static readonly CompositeFormat ImportRejected = CompositeFormat.Parse(AppStrings.ImportRejected);
    private static readonly CompositeFormat ExternalMessage = CompositeFormat.Parse(AppStrings.ExternalMessage);
    private static readonly CompositeFormat DownloadSaved = CompositeFormat.Parse(AppStrings.DownloadSaved);
    private static readonly CompositeFormat UpdateProgressFormat =
        CompositeFormat.Parse(AppStrings.UpdateDownloadProgress);
    private static readonly CompositeFormat ZoomCurrentFormat =
        CompositeFormat.Parse(AppStrings.NavZoomCurrentFormat);
    /// <summary>
    /// Read once and compared against the active config in update evaluation and in the About
    /// dialog's newer-version check.
    /// </summary>
    private static readonly AppVersion InstalledVersion = ResolverPlatformSettings.InstalledAppVersion;

    /// <summary>
    /// TryStart(trust) has to succeed before a notice lookup begins, and Finish(settled) closes it.
    /// RequestNotice and LoadNoticeAsync always call them as a pair.
    /// </summary>
    private readonly NoticeLookupGate _noticeLookups = new();
    /// <summary>
    /// A notice waits here until the overlays allow it to be shown. TryShowNotice moves it into
    /// _shownNotice, and YieldNotice moves it back.
    /// </summary>
    private AppNotice? _pendingNotice;
    private AppNotice? _shownNotice;

    private readonly ResolverRuntime _resolver;
    private readonly AppUpdater _updater;
    private readonly SupportReportDelivery _supportReports;
    private readonly UsageStatsReporter _usageStats;
    /// <summary>
    /// _updateOffered stops the recommended-update card from reappearing on every Show. _updating
    /// blocks a second download while one is running.
    /// </summary>
    private bool _updateOffered;
    private bool _updating;
    /// <summary>
    /// Non-null only while the offer card waits for an answer. The card buttons, the About menu and
    /// Dispose complete it.
    /// </summary>
    private TaskCompletionSource<bool>? _updateChoice;
    /// <summary>
    /// Last decision rendered, used by ShellViewState.IsStale and replayed by the failure and
    /// renderer handlers.
    /// </summary>
    private ResolverDecision? _shown;
    /// <summary>
    /// Key of the destination currently in WebHost, in the form "Id Origin". Setting it to null
    /// forces the next Load to build a fresh web view.
    /// </summary>
    private string? _loadedEndpoint;
    /// <summary>
    /// Generation of the decision during which the current page failed. Load clears it, and
    /// ShellViewState uses it for layout and reloads.
    /// </summary>
    private long? _failedAtGeneration;
    private readonly WebViewRecoveryTracker _recovery;
    private Window? _ownerWindow;
    private ResolverTransitionSubscription? _subscription;
    private readonly CancellationTokenSource _windowCancellation = new();
    /// <summary>
    /// Volatile because network callbacks can read it before they marshal to the main thread.
    /// </summary>
    private volatile bool _windowClosed;
    /// <summary>
    /// Swapped with Interlocked so that only the first Dispose call, from the window or from a
    /// caller, runs teardown.
    /// </summary>
    private int _disposeStarted;
    /// <summary>
    /// Set when the renderer can no longer be restarted. Load then refuses to build a view until
    /// the destination changes or Retry clears it.
    /// </summary>
    private bool _rendererBlocked;
    private bool _toolbarBusy;
    private readonly IDispatcherTimer _zoomTimer;
    private bool _windowActive;
    private bool _zoomRefreshBusy;
    private bool _zoomObservationFailed;
    private bool _zoomDocumentReady;
    /// <summary>
    /// Incremented on every document change and every zoom command. An async zoom read applies its
    /// result only if the revision is unchanged.
    /// </summary>
    private long _zoomRevision;
    /// <summary>
    /// Last known WebKit zoom, or null when it is unknown. The zoom in/out bounds in
    /// UpdateToolbarState are checked against it.
    /// </summary>
    private double? _pageZoomFactor;

    public MainPage(
        ResolverRuntime resolver,
        AppUpdater updater,
        SupportReportDelivery supportReports,
        UsageStatsReporter usageStats)
    {
        InitializeComponent();
        _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
        _updater = updater ?? throw new ArgumentNullException(nameof(updater));
        _supportReports = supportReports ?? throw new ArgumentNullException(nameof(supportReports));
        _usageStats = usageStats ?? throw new ArgumentNullException(nameof(usageStats));
        // Subscribed before the first banner update, so a reachability change during construction
        // is not missed.
        _resolver.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        UpdateOfflineBanner();
        // The recovery tracker uses the resolver's clock, so its restart and failure accounting
        // follows the same time source as the resolver.
        _recovery = new(resolver.TimeProvider);
        UpdateButton.Text = AppStrings.UpdateNow;
        UpdateNowButton.Text = AppStrings.UpdateNow;
        RetryButton.Text = AppStrings.Retry;
        ImportButton.Text = AppStrings.ImportRecovery;
        DiagnosticsButton.Text = AppStrings.CopyDiagnostics;
        ResetButton.Text = AppStrings.ResetTrust;
        SupportLabel.Text = AppStrings.SupportHint;
        // The timer belongs to this page's dispatcher, so its ticks run on the UI thread. It polls
        // the native zoom every half second while UpdateToolbarState keeps it running.
        _zoomTimer = Dispatcher.CreateTimer();
        _zoomTimer.Interval = TimeSpan.FromMilliseconds(500);
        _zoomTimer.Tick += OnZoomTimerTick;
        Loaded += OnLoaded;
        // Renders whatever decision the session already holds. The transition subscription is
        // created only in OnLoaded, once a window exists.
        Show(resolver.Session?.Current);
    }

    /// <summary>
    /// Reachability can change on any thread, so the banner update and the reload are queued onto
    /// the main thread.
    /// </summary>
    private void OnNetworkAvailabilityChanged(object? sender, EventArgs e) =>
        MainThread.BeginInvokeOnMainThread(() =>
        {
            UpdateOfflineBanner();
            // Reloads only after OnContentFailed has recorded a main-frame failure while offline.
            // The flag is cleared first, so each outage produces at most one automatic reload.
            if (!_windowClosed && _resolver.IsNetworkAvailable && _mainFrameFailedOffline)
            {
                _mainFrameFailedOffline = false;
                (WebHost.Content as WebView)?.Reload();
            }
        });

    private void UpdateOfflineBanner() => OfflineBanner.IsVisible = !_windowClosed && !_resolver.IsNetworkAvailable;

    private bool _mainFrameFailedOffline;
    private bool _externalLinkPending;

    /// <summary>
    /// Loaded can fire again, for example in another window. Window events and the resolver
    /// subscription are moved to the new owner, and this happens only when the owner actually
    /// changed.
    /// </summary>
    private void OnLoaded(object? sender, EventArgs e)
    {
        if (_windowClosed) return;
        var window = Window ?? throw new InvalidOperationException(
            "The loaded shell page requires a window owner.");
        if (!ReferenceEquals(_ownerWindow, window))
        {
            // The old subscription is disposed before a new one is made, so transitions are never
            // delivered twice.
            _subscription?.Dispose();
            if (_ownerWindow is not null)
            {
                _ownerWindow.Destroying -= OnWindowDestroying;
                _ownerWindow.Activated -= OnWindowActivated;
                _ownerWindow.Deactivated -= OnWindowDeactivated;
                _ownerWindow.Resumed -= OnWindowActivated;
                _ownerWindow.Stopped -= OnWindowDeactivated;
            }

            _ownerWindow = window;
            window.Destroying += OnWindowDestroying;
            window.Activated += OnWindowActivated;
            window.Deactivated += OnWindowDeactivated;
            window.Resumed += OnWindowActivated;
            window.Stopped += OnWindowDeactivated;
            // Transitions are posted through BeginInvokeOnMainThread, so Apply always runs on the
            // UI thread.
            _subscription = new(_resolver, MainThread.BeginInvokeOnMainThread, Apply);
        }

        // A freshly loaded page counts as active before any Activated event arrives, which allows
        // zoom polling to start straight away.
        _windowActive = true;
        Show(_resolver.Session?.Current);
    }

    /// <summary>
    /// Also handles Resumed. Marking the window active re-enables the zoom poller, and the zoom is
    /// read once immediately.
    /// </summary>
    private async void OnWindowActivated(object? sender, EventArgs e)
    {
        if (_windowClosed) return;
        _windowActive = true;
        UpdateToolbarState();
        await RefreshZoomAsync();
    }

    /// <summary>
    /// Also handles Stopped. Stopping the timer means the zoom is not polled while the window is in
    /// the background.
    /// </summary>
    private void OnWindowDeactivated(object? sender, EventArgs e)
    {
        _windowActive = false;
        _zoomTimer.Stop();
    }

    private void OnWindowDestroying(object? sender, EventArgs e) => Dispose();

    /// <summary>
    /// _windowClosed is set before anything else, so handlers that are still running or queued
    /// return early. Completing _updateChoice with false releases a pending OfferUpdateAsync.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposeStarted, 1) != 0) return;
        _windowClosed = true;
        _updateChoice?.TrySetResult(false);
        _resolver.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
        _subscription?.Dispose();
        // Cancelling the shared token ends in-flight update, import, reset, notice, screenshot and
        // support-report work that captured it.
        _windowCancellation.Cancel();
        _windowCancellation.Dispose();
        // Detaching page and window events and unloading the web view touch UI objects, so this
        // part runs on the main thread, either directly or queued.
        void ReleaseView()
        {
            Loaded -= OnLoaded;
            _zoomTimer.Stop();
            _zoomTimer.Tick -= OnZoomTimerTick;
            if (_ownerWindow is not null)
            {
                _ownerWindow.Destroying -= OnWindowDestroying;
                _ownerWindow.Activated -= OnWindowActivated;
                _ownerWindow.Deactivated -= OnWindowDeactivated;
                _ownerWindow.Resumed -= OnWindowActivated;
                _ownerWindow.Stopped -= OnWindowDeactivated;
            }

            if (WebHost.Content is WebView shellWeb)
            {
                // The content is cleared before Unload, so WebHost.Content comparisons in late
                // callbacks no longer match the old view.
                WebHost.Content = null;
                Unload(shellWeb);
            }
        }
        if (MainThread.IsMainThread) ReleaseView();
        else MainThread.BeginInvokeOnMainThread(ReleaseView);
        GC.SuppressFinalize(this);
    }

    private void Apply(ResolverTransition transition)
    {
        if (_windowClosed) return;
        Show(transition.Decision);
        // The form-loss warning is shown without awaiting it. The switch has already been rendered
        // by Show.
        if (transition.Effects.Contains(ResolverEffect.WarnFormLoss))
            DisplayAlertAsync(AppStrings.SwitchWarningTitle, AppStrings.SwitchWarningMessage, AppStrings.Ok);
    }

    private void Show(ResolverDecision? decision)
    {
        // An older or equal decision than the one shown leaves the page untouched, so late
        // transitions cannot roll the view back.
        if (ShellViewState.IsStale(decision, _shown)) return;
        _shown = decision;
        var destination = decision?.Destination;
        // Load returns early when the destination key is unchanged. When
        // ShellViewState.ReloadsFailedDestination asks for a reload, clearing _loadedEndpoint
        // makes the second Load rebuild the view for the same key.
        Load(destination);
        if (ShellViewState.ReloadsFailedDestination(decision, _failedAtGeneration))
        {
            _loadedEndpoint = null;
            Load(destination);
        }
        // native means the native panel replaces the web shell, and notice means that panel shows
        // recovery content rather than the startup spinner.
        var (native, notice) = ShellViewState.Layout(decision, _failedAtGeneration, _rendererBlocked);
        WebShell.IsVisible = !native;
        NativePanel.IsVisible = native;
        StartupView.IsVisible = StartupSpinner.IsRunning = native && !notice;
        RecoveryView.IsVisible = notice;
        // A stale import or reset result is cleared whenever the recovery notice is not shown.
        if (!notice) ActionResult.Text = string.Empty;
        StatusLabel.Text = decision?.Status.ToString() ?? "Unavailable";
        // For example, generation 7 with block reason Expired renders "generation 7, Expired", and
        // generation 7 without a reason renders "generation 7". With no decision, the startup
        // failure is shown instead.
        DetailLabel.Text = decision is not null
            ? string.Create(CultureInfo.InvariantCulture,
                $"generation {decision.Generation}{(decision.BlockReason is { } reason ? $", {reason}" : null)}")
            : $"startup: {_resolver.StartupFailure}";
        if (ResolverRuntime.IsStartupFixture)
            DetailLabel.Text = "startup-fixture; " + DetailLabel.Text;
        if (!native)
        {
            // The web layout requires a decision with a destination, which ShellViewState.Layout
            // has established when native is false.
            ShowMode(decision!.Status, destination!);
        }
        else if (notice)
        {
            ShowRecovery(decision!);
        }
        else
        {
            // Maps the startup stage to a message. Any stage other than refreshing or probing
            // shows the preparing text.
            StartupMessage.Text = ShellViewState.Stage(decision!.Status) switch
            {
                StartupStage.Refreshing => AppStrings.StartupRefreshing,
                StartupStage.Probing => AppStrings.StartupProbing,
                _ => AppStrings.StartupPreparing
            };
        }

        // Runs after the layout is set, because update offers, toolbar enabling and notice
        // placement all read the visibility of WebShell and NativePanel.
        UpdateToolbarState();
        OfferUpdateAsync(decision);
        RequestNotice();
        // On the native panel a visible notice is hidden and requeued, and TryShowNotice then
        // keeps it waiting until the web shell returns.
        if (native) YieldNotice();
        RefreshNoticeAction();
        TryShowNotice();
    }

    /// <summary>
    /// Offers only a Recommended update, and only once unless the last attempt needed permission.
    /// The method waits on _updateChoice, then either downloads or hides the card.
    /// </summary>
    private async Task OfferUpdateAsync(ResolverDecision? decision)
    {
        if (_updateOffered || _updating || !AppUpdater.IsSupported || decision is null ||
            AppUpdate.Evaluate(InstalledVersion, _resolver.ActiveConfig, decision.BlockReason) !=
                AppUpdateKind.Recommended)
            return;
        _updateOffered = true;
        // Created before the card is shown, so a tap on either button always finds a completion
        // source to set.
        _updateChoice = new();
        ShowUpdateOverlay(AppStrings.UpdateRecommended, offer: true);
        var accepted = await _updateChoice.Task;
        _updateChoice = null;
        if (accepted && !_windowClosed)
        {
            var result = await UpdateAsync();
            // PermissionNeeded resets the flag, so a later Show can offer again once permission
            // may have been granted.
            _updateOffered = result is not AppUpdateResult.PermissionNeeded;
        }
        else
        {
            ShowUpdateOverlay(null);
        }
    }

    private void OnUpdateNowClicked(object? sender, EventArgs e)
    {
        _updateChoice?.TrySetResult(true);
    }

    /// <summary>
    /// With no pending offer, the Later button is the card's OK button and simply closes an
    /// informational card.
    /// </summary>
    private void OnUpdateLaterClicked(object? sender, EventArgs e)
    {
        if (_updateChoice is { } choice) choice.TrySetResult(false);
        else ShowUpdateOverlay(null);
    }

    private async void OnUpdateClicked(object? sender, EventArgs e) => await UpdateAsync();

    /// <returns>Null when caller cancellation interrupts the update path.</returns>
    private async Task<AppUpdateResult?> UpdateAsync()
    {
        if (_updating || _windowClosed) return null;
        var cancellationToken = _windowCancellation.Token;
        _updating = true;
        // The download is guarded against re-entry by _updating and by disabling the recovery
        // Update button for its whole duration.
        UpdateButton.IsEnabled = false;
        ShowUpdateOverlay(AppStrings.UpdateDownloading, downloading: true);
        try
        {
            // Progress is created on the UI thread, so its callbacks are posted back there when
            // the updater reports.
            var progress = new Progress<UpdateDownloadProgress>(ShowUpdateProgress);
            var result = await _updater.DownloadAndInstallAsync(
                _resolver.UpdateSources, _resolver.Channel, _resolver.UpdateTrust,
                progress, cancellationToken);
            // Started hides the overlay. Every other result leaves a message card with an OK
            // button.
            ShowUpdateOverlay(result switch
            {
                AppUpdateResult.Started => null,
                AppUpdateResult.PermissionNeeded => AppStrings.UpdatePermission,
                AppUpdateResult.NoNewerPackage => AppStrings.UpdateNotNewer,
                _ => AppStrings.UpdateFailed
            });
            return result;
        }
        catch (OperationCanceledException)
        {
            ShowUpdateOverlay(null);
            return null;
        }
        finally
        {
            // Runs on success, failure and cancellation alike. The button is left alone after
            // teardown.
            _updating = false;
            if (!_windowClosed) UpdateButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Null text hides the overlay. offer adds Update now beside Later, and downloading swaps the
    /// buttons for the progress track.
    /// </summary>
    private void ShowUpdateOverlay(string? text, bool offer = false, bool downloading = false)
    {
        if (_windowClosed) return;
        UpdateOverlay.IsVisible = text is not null;
        UpdateTitle.Text = AppStrings.UpdateTitle;
        UpdateStatus.Text = text;
        UpdateTrack.IsVisible = downloading;
        UpdateFill.WidthRequest = 0;
        UpdateActions.IsVisible = !downloading;
        UpdateNowButton.IsVisible = offer;
        UpdateLaterButton.Text = offer ? AppStrings.UpdateLater : AppStrings.Ok;
        // Without an offer, the single OK button spans both grid columns.
        Grid.SetColumn(UpdateLaterButton, offer ? 1 : 0);
        Grid.SetColumnSpan(UpdateLaterButton, offer ? 1 : 2);
        // Hiding the overlay lets a yielded notice come back through TryShowNotice.
        if (text is not null)
        {
            // Informational chrome outranks a passive notice, without consuming it.
            YieldNotice();
        }
        else
        {
            TryShowNotice();
        }
    }

    private void ShowUpdateProgress(UpdateDownloadProgress value)
    {
        // Progress is ignored once the download has ended, and when the total is zero or negative,
        // because it is a divisor below.
        if (_windowClosed || !_updating || value.Total <= 0) return;
        // For example, 5,242,880 of 20,971,520 bytes reads "5.0" and "20.0" MB and fills a quarter
        // of the track. The clamp keeps the bar inside the track if Received overshoots Total.
        UpdateStatus.Text = string.Format(English, UpdateProgressFormat,
            (value.Received / 1_048_576d).ToString("0.0", English),
            (value.Total / 1_048_576d).ToString("0.0", English));
        UpdateFill.WidthRequest = UpdateTrack.Width *
            Math.Clamp(value.Received / (double)value.Total, 0, 1);
    }

    /// <summary>
    /// Builds up to three stacked lines: read-only mode, missing authentication, and a resolver
    /// check in progress. The indicator hides when there are none.
    /// </summary>
    private void ShowMode(ResolverStatus status, SelectedEndpoint destination)
    {
        var messages = new List<string>(3);
        if (destination.Mode is ServiceMode.ReadOnly)
            messages.Add(destination.DataAsOf is { } asOf
                ? string.Format(English, ReadOnlyAsOf, asOf.ToLocalTime().ToString("g", English))
                : AppStrings.ModeReadOnlyUndated);
        if (!destination.AuthReady) messages.Add(AppStrings.ModeAuthUnavailable);
        if (status is ResolverStatus.Suspect) messages.Add(AppStrings.ModeChecking);
        ModeIndicator.Text = string.Join('\n', messages);
        ModeIndicator.IsVisible = messages.Count > 0;
    }

    private void ShowRecovery(ResolverDecision decision)
    {
        // The notice kind decides the title and message. Any block reason not listed gets the
        // generic blocked message.
        var text = ShellViewState.Notice(decision, _rendererBlocked) switch
        {
            RecoveryNotice.RendererUnavailable => (
                AppStrings.RendererUnavailableTitle,
                AppStrings.RendererUnavailableMessage),
            RecoveryNotice.Unavailable => (
                AppStrings.UnavailableTitle, AppStrings.UnavailableMessage),
            RecoveryNotice.Offline => (AppStrings.OfflineTitle, AppStrings.OfflineMessage),
            RecoveryNotice.BlockedExpired => (
                AppStrings.BlockedTitle, AppStrings.BlockedExpired),
            RecoveryNotice.BlockedClock => (
                AppStrings.BlockedTitle, AppStrings.BlockedClock),
            RecoveryNotice.BlockedCorrupt => (
                AppStrings.BlockedTitle, AppStrings.BlockedCorrupt),
            RecoveryNotice.BlockedVersion => (
                AppStrings.BlockedTitle, AppStrings.BlockedVersion),
            _ => (AppStrings.BlockedTitle, AppStrings.BlockedOther),
        };
        RecoveryTitle.Text = text.Item1;
        RecoveryMessage.Text = text.Item2;
        // Which recovery buttons appear comes from ShellViewState.Actions. Update also needs
        // platform support.
        var actions = ShellViewState.Actions(decision, _rendererBlocked);
        RetryButton.IsVisible = actions.Retry;
        ImportButton.IsVisible = actions.Import;
        ResetButton.IsVisible = actions.Reset;
        UpdateButton.IsVisible = AppUpdater.IsSupported && actions.Update;
    }

    private void Load(SelectedEndpoint? destination)
    {
        var key = destination is null ? null : destination.Endpoint.Id + " " + destination.Endpoint.Origin;
        _recovery.SelectDestination(key);
        // Moving to a different destination clears the renderer block, because the block belongs
        // to the endpoint that lost its renderer.
        if (key != _loadedEndpoint && _loadedEndpoint is not null) _rendererBlocked = false;
        // While blocked, no view is built, so the recovery panel stays in place of the web shell.
        if (_rendererBlocked) return;
        if (key == _loadedEndpoint) return;
        if (WebHost.Content is WebView old)
        {
            WebHost.Content = null;
            Unload(old);
        }

        // A new document starts with unknown zoom, no recorded failure and a bumped revision,
        // which discards any zoom read still in flight.
        _loadedEndpoint = key;
        _failedAtGeneration = null;
        _zoomRevision++;
        _zoomDocumentReady = false;
        _zoomObservationFailed = false;
        ShowZoom(null);
        if (destination is not null)
        {
            // The view gets the window token, so its own work ends at teardown. Every handler
            // attached here is detached in Unload.
            var webView = new ShellWebView(destination.Endpoint, _windowCancellation.Token);
            webView.ExternalLinkRequested += OnExternalLinkRequested;
            webView.PageFailed += OnPageFailed;
            webView.RenderProcessGone += OnRenderProcessGone;
            webView.PageLoaded += OnPageLoaded;
            webView.DownloadFinished += OnDownloadFinished;
            webView.ContentFailed += OnContentFailed;
            webView.MainFrameNavigationStarted += OnMainFrameNavigationStarted;
            webView.Navigated += OnWebNavigated;
            webView.PropertyChanged += OnWebViewPropertyChanged;
            WebHost.Content = webView;
        }
    }

    /// <summary>
    /// Detaching the handlers first means a discarded view can no longer raise failures, downloads
    /// or navigations into the page.
    /// </summary>
    private void Unload(WebView webView)
    {
        if (webView is ShellWebView shellWeb)
        {
            shellWeb.ExternalLinkRequested -= OnExternalLinkRequested;
            shellWeb.PageFailed -= OnPageFailed;
            shellWeb.RenderProcessGone -= OnRenderProcessGone;
            shellWeb.PageLoaded -= OnPageLoaded;
            shellWeb.DownloadFinished -= OnDownloadFinished;
            shellWeb.ContentFailed -= OnContentFailed;
            shellWeb.MainFrameNavigationStarted -= OnMainFrameNavigationStarted;
            shellWeb.Navigated -= OnWebNavigated;
            shellWeb.PropertyChanged -= OnWebViewPropertyChanged;
        }
        // The native view is captured before DisconnectHandler, so it can still be stopped
        // afterwards.
        var native = webView.Handler?.PlatformView;
        webView.Handler?.DisconnectHandler();
        if (native is WKWebView platformView)
        {
            platformView.StopLoading();
            // Loading a blank document ends the current page's activity in the discarded
            // WKWebView.
            platformView.LoadHtmlString(string.Empty, new NSUrl("about:blank"));
        }
    }

    protected override bool OnBackButtonPressed()
    {
        // Web history is offered to ShellViewState.Back only while the shell is visible and the
        // view can go back.
        var webView = WebShell.IsVisible && WebHost.Content is WebView { CanGoBack: true } canGoBack ? canGoBack : null;
        // ShellViewState.Back ranks the menu, the update card, a running download, the notice and
        // web history. Returning true consumes the back press.
        switch (ShellViewState.Back(
            NavigationMenuOverlay.IsVisible, UpdateOverlay.IsVisible,
            _updating, NoticeOverlay.IsVisible, webView is not null))
        {
            case BackAction.CloseMenu:
                // Modal back must not leave a hidden menu to open later.
                NavigationMenuOverlay.IsVisible = false;
                return true;
            case BackAction.DismissUpdateCard:
                OnUpdateLaterClicked(this, EventArgs.Empty);
                return true;
            // A running download absorbs back presses, so the page stays while the update
            // progresses.
            case BackAction.WaitForDownload:
                return true;
            case BackAction.DismissNotice:
                DismissNotice();
                return true;
            case BackAction.WebHistoryBack:
                webView!.GoBack();
                return true;
            default:
                return base.OnBackButtonPressed();
        }
    }

    private void OnMainFrameNavigationStarted(object? sender, EventArgs e) => MarkZoomDocumentLoading(sender);

    /// <summary>
    /// Main-frame navigation makes the old zoom meaningless. Bumping the revision cancels pending
    /// reads, and the unknown value disables the zoom buttons until the next document is ready.
    /// </summary>
    private void MarkZoomDocumentLoading(object? sender)
    {
        // Events from a view that has already been replaced are ignored.
        if (_windowClosed || sender != WebHost.Content) return;
        _zoomRevision++;
        _zoomDocumentReady = false;
        _zoomObservationFailed = false;
        ShowZoom(null);
        UpdateToolbarState();
    }

    private async void OnWebNavigated(object? sender, WebNavigatedEventArgs e)
    {
        if (_windowClosed || sender != WebHost.Content) return;
        _zoomRevision++;
        // Zoom is usable only after a successful navigation. A failed one keeps the zoom buttons
        // disabled.
        _zoomDocumentReady = e.Result is WebNavigationResult.Success;
        _zoomObservationFailed = false;
        UpdateToolbarState();
        await RefreshZoomAsync();
    }

    private void OnWebViewPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only the back, forward and source properties affect the toolbar, so other property
        // changes are skipped.
        if (!_windowClosed && sender == WebHost.Content &&
            e.PropertyName is nameof(WebView.CanGoBack) or nameof(WebView.CanGoForward) or nameof(WebView.Source))
            UpdateToolbarState();
    }

    /// <summary>
    /// Every button requires an open window and an idle toolbar. Page buttons also need an https
    /// page address, and the zoom buttons also need a finished document.
    /// </summary>
    private void UpdateToolbarState()
    {
        NavMenuButton.IsEnabled = !_windowClosed && !_toolbarBusy && _ownerWindow is not null;
        var pageAvailable = !_windowClosed && !_toolbarBusy && CurrentPageAddress() is not null;
        NavBackButton.IsEnabled = pageAvailable && WebHost.Content is WebView { CanGoBack: true };
        NavForwardButton.IsEnabled = pageAvailable && WebHost.Content is WebView { CanGoForward: true };
        NavReloadButton.IsEnabled = NavHomeButton.IsEnabled = pageAvailable;
        var zoomAvailable = pageAvailable && _zoomDocumentReady;
        // An unknown factor leaves both zoom directions enabled. A known one stops at 5 for
        // zooming in and at 0.25 for zooming out.
        NavZoomInButton.IsEnabled = zoomAvailable && _pageZoomFactor is null or < 5;
        NavZoomOutButton.IsEnabled = zoomAvailable && _pageZoomFactor is null or > 0.25;
        NavZoomResetButton.IsEnabled = zoomAvailable;
        NavScreenshotButton.IsEnabled = !_windowClosed && !_toolbarBusy &&
            _ownerWindow is not null && Screenshot.Default.IsCaptureSupported;
        // Polling runs only while zoom is usable, the window is active and no read has failed.
        // Every other state stops it.
        if (zoomAvailable && _windowActive && !_zoomObservationFailed) _zoomTimer.Start();
        else _zoomTimer.Stop();
    }

    private void OnNavBackClicked(object? sender, EventArgs e)
    {
        if (WebHost.Content is WebView { CanGoBack: true } webView) webView.GoBack();
    }

    private void OnNavForwardClicked(object? sender, EventArgs e)
    {
        if (WebHost.Content is WebView { CanGoForward: true } webView) webView.GoForward();
    }

    private void OnNavReloadClicked(object? sender, EventArgs e) => (WebHost.Content as WebView)?.Reload();

    /// <summary>
    /// Home loads the endpoint's origin in the same view, not a fresh one.
    /// </summary>
    private void OnNavHomeClicked(object? sender, EventArgs e)
    {
        if (WebHost.Content is ShellWebView shellWeb)
            shellWeb.Source = new UrlWebViewSource { Url = shellWeb.Endpoint.Origin };
    }

    private Uri? CurrentPageAddress()
    {
        if (!WebShell.IsVisible || WebHost.Content is not ShellWebView { Handler: { } handler }) return null;
        return handler.PlatformView is not WKWebView platformView ||
            !Uri.TryCreate(platformView.Url?.AbsoluteString, UriKind.Absolute, out var address) ||
            !address.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            address.UserInfo.Length > 0
                ? null : address;
    }

    private async void OnNavZoomInClicked(object? sender, EventArgs e) => await ZoomPageAsync(1);

    private async void OnNavZoomOutClicked(object? sender, EventArgs e) => await ZoomPageAsync(-1);

    private async void OnNavZoomResetClicked(object? sender, EventArgs e) => await ZoomPageAsync(0);

    private async void OnZoomTimerTick(object? sender, EventArgs e) => await RefreshZoomAsync();

    /// <summary>
    /// Null shows the unknown-zoom text and falls back to the plain reset name for the tooltip and
    /// the screen reader.
    /// </summary>
    private void ShowZoom(double? factor)
    {
        _pageZoomFactor = factor;
        NavZoomResetButton.Text = factor is { } value
            ? WebPageZoom.FormatPercentage(value, English)
            : AppStrings.NavZoomUnknownValue;
        var accessibleName = factor is null
            ? AppStrings.NavZoomReset
            : string.Format(English, ZoomCurrentFormat, NavZoomResetButton.Text);
        SemanticProperties.SetDescription(NavZoomResetButton, accessibleName);
        ToolTipProperties.SetText(NavZoomResetButton, accessibleName);
    }

    /// <summary>Quietly synchronizes WebKit's retained zoom after native or page changes.</summary>
    private async Task RefreshZoomAsync()
    {
        // Skips while any other zoom read or toolbar action runs, after a failed read, or when no
        // https page is shown.
        if (_windowClosed || !_windowActive || !_zoomDocumentReady || _toolbarBusy || _zoomRefreshBusy ||
            _zoomObservationFailed || CurrentPageAddress() is null ||
            WebHost.Content is not WebView webView)
            return;

        _zoomRefreshBusy = true;
        // The revision is taken before the await, so a navigation or zoom command that happens
        // meanwhile makes this result stale.
        var revision = _zoomRevision;
        try
        {
            try
            {
                var factor = await ReadPageZoomAsync(webView);
                // The result is applied only if nothing changed during the read and the factor
                // actually differs, which avoids redundant toolbar updates every tick.
                if (!_windowClosed && !_toolbarBusy && _windowActive && revision == _zoomRevision &&
                    ReferenceEquals(webView, WebHost.Content) && _pageZoomFactor != factor)
                {
                    ShowZoom(factor);
                    UpdateToolbarState();
                }
            }
            catch (Exception ex) when (
                ex is InvalidOperationException or NotSupportedException or COMException)
            {
                if (!_windowClosed && !_toolbarBusy && _windowActive && revision == _zoomRevision &&
                    ReferenceEquals(webView, WebHost.Content) && CurrentPageAddress() is not null)
                {
                    // After a failed read the flag stops the timer through UpdateToolbarState. The
                    // next main-frame navigation or a successful zoom command clears it.
                    _zoomObservationFailed = true;
                    ShowZoom(null);
                    ToolTipProperties.SetText(NavZoomResetButton, AppStrings.NavZoomReadFailed);
                    SemanticProperties.SetDescription(NavZoomResetButton, AppStrings.NavZoomReadFailed);
                    UpdateToolbarState();
                    await DisplayAlertAsync(
                        AppStrings.NavActionFailedTitle, AppStrings.NavZoomReadFailed, AppStrings.Ok);
                }
            }
        }
        finally { _zoomRefreshBusy = false; }
    }

    private static Task<double> ReadPageZoomAsync(WebView webView)
    {
        // The discard throws when the handler's view is not a WKWebView, and otherwise binds
        // platformView for the read below.
        _ = webView.Handler?.PlatformView is not WKWebView platformView
            ? throw new InvalidOperationException("The Apple page has no native zoom view.") : 0;
        var zoom = (double)platformView.PageZoom;
        // Zero, negative, NaN and infinite factors are rejected as unreadable rather than shown.
        if (!double.IsFinite(zoom) || zoom <= 0)
            throw new InvalidOperationException("The native page did not return a valid zoom factor.");
        return Task.FromResult(zoom);
    }

    /// <summary>
    /// direction 1 zooms in, -1 zooms out and 0 resets to 100%. WebPageZoom.NextFactor chooses the
    /// next step from the current factor.
    /// </summary>
    private async Task ZoomPageAsync(int direction)
    {
        await RunToolbarActionAsync(async () =>
        {
            if (WebHost.Content is not WebView webView)
                throw new InvalidOperationException("A loaded page is required for zoom.");
            // The pre-increment makes any refresh that is still reading discard its result.
            var revision = ++_zoomRevision;
            var current = await ReadPageZoomAsync(webView);
            var target = direction == 0
                ? 1
                : WebPageZoom.NextFactor(current, direction);
            if (webView.Handler?.PlatformView is not WKWebView platformView)
                throw new InvalidOperationException("The Apple page has no native zoom view.");
            platformView.PageZoom = (nfloat)target;
            var applied = await ReadPageZoomAsync(webView);
            // Reading back after setting detects a factor WebKit did not apply. More than 0.001
            // off counts as a failure and is reported as a zoom error.
            if (Math.Abs(applied - target) > 0.001)
                throw new InvalidOperationException("The requested page zoom was not applied.");
            // The applied factor is shown only if no navigation or other zoom changed the revision
            // or the view meanwhile.
            if (!_windowClosed && revision == _zoomRevision &&
                ReferenceEquals(webView, WebHost.Content))
            {
                _zoomObservationFailed = false;
                ShowZoom(applied);
            }
        }, AppStrings.NavZoomFailed);
    }

    private async void OnNavScreenshotClicked(object? sender, EventArgs e) =>
        await RunToolbarActionAsync(CaptureScreenshotAsync, AppStrings.NavScreenshotFailed);

    /// <summary>
    /// Cancellation is checked between the awaits, so teardown stops the capture before it writes
    /// or shares a file.
    /// </summary>
    private async Task CaptureScreenshotAsync()
    {
        var cancellationToken = _windowCancellation.Token;
        cancellationToken.ThrowIfCancellationRequested();
        var result = await Screenshot.Default.CaptureAsync();
        cancellationToken.ThrowIfCancellationRequested();
        // The N format gives a 32-digit hex name. CreateNew fails rather than overwrite if such a
        // file already exists.
        var path = Path.Join(
            FileSystem.CacheDirectory, $"valvonix-connect-{Guid.NewGuid():N}.png");
        await using (var source = await result.OpenReadAsync(ScreenshotFormat.Png))
        await using (var target = new FileStream(path, FileMode.CreateNew, FileAccess.Write,
            FileShare.None, bufferSize: 81_920, FileOptions.Asynchronous))
        {
            await source.CopyToAsync(target, cancellationToken);
        }

        cancellationToken.ThrowIfCancellationRequested();
        await Share.Default.RequestAsync(new ShareFileRequest
        {
            Title = AppStrings.NavScreenshot,
            File = new ShareFile(path, "image/png")
        });
    }

    /// <summary>
    /// Runs one toolbar or menu action at a time. The busy flag disables the toolbar, and only the
    /// listed I/O and platform errors become a failure alert.
    /// </summary>
    private async Task RunToolbarActionAsync(Func<Task> action, string failureMessage)
    {
        if (_windowClosed || _toolbarBusy) return;
        _toolbarBusy = true;
        UpdateToolbarState();
        try
        {
            await action();
        }
        catch (OperationCanceledException) when (_windowClosed)
        {
            // Owner teardown is intentional and needs neither an error nor a page action.
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or NotSupportedException
                or InvalidOperationException or COMException)
        {
            if (!_windowClosed)
                await DisplayAlertAsync(AppStrings.NavActionFailedTitle, failureMessage, AppStrings.Ok);
        }
        finally
        {
            // Clearing busy and refreshing the buttons happens on every outcome, unless the page
            // has already been torn down.
            _toolbarBusy = false;
            if (!_windowClosed) UpdateToolbarState();
        }
    }

    /// <summary>Records a platform diagnostic and notes a main-frame failure that happened offline.</summary>
    private void OnContentFailed(object? sender, ContentDiagnostic diagnostic)
    {
        _resolver.RecordContentDiagnostic(diagnostic);
        // Reachability is refreshed first, so the offline check below uses the current state.
        _resolver.RefreshNetwork();
        // An offline main-frame failure heals when reachability returns; reload then.
        if (diagnostic.Frame == ContentFrame.MainFrame && !_resolver.IsNetworkAvailable && ReferenceEquals(sender, WebHost.Content))
            _mainFrameFailedOffline = true;
    }

    /// <summary>Announces a finished download and names where a save landed.</summary>
    private void OnDownloadFinished(object? sender, DownloadOutcome outcome)
    {
        if (_windowClosed) return;
        // Only a saved download names its file. Any status not listed is reported as a failure.
        var message = outcome.Status switch
        {
            DownloadStatus.Saved => string.Format(English, DownloadSaved, outcome.FileName),
            DownloadStatus.Refused => AppStrings.DownloadRefused,
            DownloadStatus.TooLarge => AppStrings.DownloadTooLarge,
            _ => AppStrings.DownloadFailed
        };
        DisplayAlertAsync(AppStrings.DownloadTitle, message, AppStrings.Ok);
    }

    private void OnPageFailed(object? sender, FailureDecision decision)
    {
        _resolver.RefreshNetwork();
        // While offline, failures are neither escalated nor reported, because the network is the
        // likely cause.
        if (_windowClosed || !_resolver.IsNetworkAvailable || sender is not ShellWebView shellWeb) return;
        // Only the current view's suspect or quarantine failures affect the page. A repeated
        // failure counted by the recovery tracker escalates suspect to quarantine.
        if (decision is FailureDecision.Suspect or FailureDecision.Quarantine &&
            ReferenceEquals(shellWeb, WebHost.Content))
        {
            if (_recovery.RecordPageFailure())
                decision = FailureDecision.Quarantine;
            // Without a shown decision, the failure is pinned to generation 0.
            _failedAtGeneration = _shown?.Generation ?? 0;
            Show(_shown);
        }
        // Every online failure from a shell view, current or not, is reported to the resolver with
        // its endpoint.
        _resolver.ReportPageFailure(shellWeb.Endpoint, decision);
    }

    /// <summary>
    /// Runs on the page's dispatcher. When the recovery tracker refuses another restart, the view
    /// is dropped and the blocked-renderer panel is shown.
    /// </summary>
    private void OnRenderProcessGone(object? sender, EventArgs e) => Dispatcher.Dispatch(() =>
    {
        if (_windowClosed || !ReferenceEquals(sender, WebHost.Content)) return;
        if (!_recovery.TryRestartRenderer())
        {
            _rendererBlocked = true;
            if (WebHost.Content is WebView old)
            {
                WebHost.Content = null;
                Unload(old);
            }
            Show(_shown);
            return;
        }
        // Clearing the key makes Load rebuild the view for the same destination, which restarts
        // the renderer.
        _loadedEndpoint = null;
        Load(_shown?.Destination);
    });

    private void OnPageLoaded(object? sender, EventArgs e) => Dispatcher.Dispatch(() =>
    {
        if (_windowClosed || !ReferenceEquals(sender, WebHost.Content)) return;
        _recovery.RecordDocumentLoaded();
        // Usage statistics are sent without awaiting, with the current destination and the
        // configured endpoints.
        _usageStats.SendIfDueAsync(_shown?.Destination, _resolver.Channel, _resolver.ActiveConfig?.Endpoints);
    });

    /// <summary>
    /// Only one confirmation prompt is open at a time. The sender is checked again after the
    /// prompt, because the view may have been replaced while it was open.
    /// </summary>
    private async void OnExternalLinkRequested(object? sender, ExternalLink link)
    {
        if (_windowClosed || _externalLinkPending || !ReferenceEquals(sender, WebHost.Content)) return;
        _externalLinkPending = true;
        try
        {
            // A message supplied with the link takes precedence over the generic prompt that names
            // the displayed target.
            var message = link.Message
                ?? string.Format(English, ExternalMessage, link.Display);
            var open = await DisplayAlertAsync(
                AppStrings.ExternalTitle, message, AppStrings.ExternalOpen, AppStrings.Cancel);
            if (!open || _windowClosed || !ReferenceEquals(sender, WebHost.Content)) return;
            if (!await Launcher.Default.OpenAsync(link.Address) && !_windowClosed)
            {
                await DisplayAlertAsync(AppStrings.ExternalTitle, AppStrings.ExternalOpenFailed, AppStrings.Ok);
            }
        }
        catch (Exception ex) when (ex is FeatureNotSupportedException or InvalidOperationException)
        {
            if (!_windowClosed)
                await DisplayAlertAsync(AppStrings.ExternalTitle, AppStrings.ExternalOpenFailed, AppStrings.Ok);
        }
        finally { _externalLinkPending = false; }
    }

    /// <summary>
    /// Resets the failure history, rebuilds the view if the renderer was blocked, and then asks the
    /// resolver to retry.
    /// </summary>
    private void OnRetryClicked(object? sender, EventArgs e)
    {
        if (_windowClosed) return;
        _recovery.Reset();
        if (_rendererBlocked)
        {
            _rendererBlocked = false;
            _loadedEndpoint = null;
            Show(_shown);
        }
        _resolver.Retry();
    }

    /// <summary>
    /// The report is built from the same inputs as the support report diagnostics.
    /// </summary>
    private async void OnCopyDiagnosticsClicked(object? sender, EventArgs e)
    {
        var report = DiagnosticsReport.Build(
            _resolver.TimeProvider.GetUtcNow(), Microsoft.Maui.ApplicationModel.AppInfo.Current.VersionString,
            _resolver.Session?.Current, _resolver.ActiveConfig, _resolver.StartupFailure, _resolver.Diagnostics,
            _resolver.ContentDiagnostics);
        try
        {
            await Clipboard.Default.SetTextAsync(report);
            DiagnosticsButton.Text = AppStrings.DiagnosticsCopied;
        }
        catch (FeatureNotSupportedException)
        {
            // A headless platform has no clipboard; the control stays as it was.
        }
    }

    private async void OnImportClicked(object? sender, EventArgs e)
    {
        if (_windowClosed) return;
        // The token is captured before the picker opens, so teardown cancels reading and
        // verification.
        var cancellationToken = _windowCancellation.Token;
        ImportButton.IsEnabled = false;
        try
        {
            var file = await FilePicker.Default.PickAsync();
            if (file is null) return;
            cancellationToken.ThrowIfCancellationRequested();
            await using var stream = await file.OpenReadAsync();
            // Reading at most one byte past RecoveryImporter.MaxBundleBytes tells an oversized
            // file apart from one exactly at the limit without reading all of it.
            var bytes = new byte[RecoveryImporter.MaxBundleBytes + 1];
            var count = await stream.ReadAtLeastAsync(bytes, bytes.Length, throwOnEndOfStream: false,
                cancellationToken);
            var result = await _resolver.ImportRecoveryAsync(bytes.AsMemory(0, count), cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            // Any status not listed is shown as rejected with the importer's failure text.
            ActionResult.Text = result.Status switch
            {
                RecoveryImportStatus.Imported => AppStrings.ImportDone,
                RecoveryImportStatus.AlreadyCurrent => AppStrings.ImportAlreadyCurrent,
                RecoveryImportStatus.NotStored => AppStrings.ImportNotStored,
                _ => string.Format(CultureInfo.InvariantCulture, ImportRejected, result.Failure)
            };
        }
        catch (OperationCanceledException)
        {
            // Teardown cancels an in-flight picker or verification deliberately.
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable file reports that in the result label instead of raising.
            ActionResult.Text = AppStrings.ImportUnreadable;
        }
        finally { if (!_windowClosed) ImportButton.IsEnabled = true; }
    }

    private async void OnResetClicked(object? sender, EventArgs e)
    {
        if (_windowClosed) return;
        var cancellationToken = _windowCancellation.Token;
        // Reset requires explicit confirmation. A cancelled or closed dialog changes nothing.
        var confirmed = await DisplayAlertAsync(
            AppStrings.ResetTrust, AppStrings.ResetConfirmMessage,
            AppStrings.ResetTrust, AppStrings.Cancel);
        if (!confirmed || _windowClosed) return;
        ResetButton.IsEnabled = false;
        try
        {
            await _resolver.ResetCorruptTrustAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Teardown cancels the reset deliberately.
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ActionResult.Text = AppStrings.ResetFailed;
        }
        finally { if (!_windowClosed) ResetButton.IsEnabled = true; }
    }

    private void RequestNotice()
    {
        // A lookup needs a channel and update trust, and the gate has to admit it. Otherwise no
        // new lookup starts.
        if (_windowClosed || _resolver.Channel is not { } channel ||
            _resolver.UpdateTrust is not { } trust || !_noticeLookups.TryStart(trust))
            return;
        // The last check time is stored per channel as Unix seconds. Zero, negative values and
        // values past DateTimeOffset.MaxValue are treated as never checked.
        var checkedAt = Preferences.Default.Get(AppNotices.CheckedKey(channel), 0L);
        DateTimeOffset? lastChecked = checkedAt <= 0 || checkedAt > DateTimeOffset.MaxValue.ToUnixTimeSeconds()
            ? null
            : DateTimeOffset.FromUnixTimeSeconds(checkedAt);
        if (AppNotices.IsCheckDue(_resolver.TimeProvider.GetUtcNow(), lastChecked))
        {
            // The lookup runs without awaiting and closes the gate itself. When no check is due,
            // the gate closes here as settled.
            LoadNoticeAsync(channel, trust);
            return;
        }
        _noticeLookups.Finish(true);
    }

    /// <summary>
    /// settled records whether the lookup reached a conclusion. An unsettled end immediately starts
    /// another request through the finally block.
    /// </summary>
    private async Task LoadNoticeAsync(ConfigChannel channel, UpdateTrust trust)
    {
        var settled = false;
        try
        {
            var lookup = await _updater.FindNoticeAsync(
                _resolver.UpdateSources, trust, NoticePlatform, _windowCancellation.Token);
            if (_windowClosed) return;
            // A notice counts as new by comparison with the id stored as dismissed for this
            // channel, with an empty string when none was stored.
            if (lookup.Notice is { } notice && AppNotices.IsNew(notice,
                    Preferences.Default.Get(AppNotices.DismissedKey(channel), string.Empty)))
            {
                _pendingNotice = notice;
                settled = true;
                TryShowNotice();
                return;
            }
            // Only an answered lookup without a new notice records the check time, which postpones
            // the next lookup until it is due again.
            if (lookup.Answered)
            {
                Preferences.Default.Set(AppNotices.CheckedKey(channel),
                    _resolver.TimeProvider.GetUtcNow().ToUnixTimeSeconds());
                settled = true;
            }
        }
        catch (OperationCanceledException)
        {
            // Teardown ends the lookup without an answer.
        }
        catch (Exception)
        {
            // A failed lookup stays unsettled and is requested again.
        }
        finally
        {
            _noticeLookups.Finish(settled);
            // The gate is finished before requesting again, so the new request can start.
            if (!settled && !_windowClosed) RequestNotice();
        }
    }

    private void TryShowNotice()
    {
        // A notice waits while the update card, another notice, the native panel or the tester
        // notice is open.
        if (_pendingNotice is not { } notice || _windowClosed || UpdateOverlay.IsVisible ||
            NoticeOverlay.IsVisible || NativePanel.IsVisible || TesterActivity.IsNoticeOpen)
            return;
        var content = Localized(notice);
        NoticeTitle.Text = content.Title.Text;
        // The title's direction also orders the header and the action row, and the body takes its
        // own direction.
        NoticeTitle.FlowDirection = DirectionOf(content.Title);
        NoticeHeader.FlowDirection = DirectionOf(content.Title);
        NoticeActions.FlowDirection = DirectionOf(content.Title);
        NoticeBody.Text = content.Body.Text;
        NoticeBody.FlowDirection = DirectionOf(content.Body);
        _shownNotice = notice;
        _pendingNotice = null;
        RefreshNoticeAction();
        NoticeOverlay.IsVisible = true;
    }

    private static NoticeContent Localized(AppNotice notice) =>
        AppNotices.Localize(notice, CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);

    private static FlowDirection DirectionOf(NoticeLine line) =>
        line.RightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    /// <summary>
    /// Hides the shown notice and puts it back in the queue without recording a dismissal, so it
    /// returns when the blocking overlay closes.
    /// </summary>
    private void YieldNotice()
    {
        if (!NoticeOverlay.IsVisible || _shownNotice is not { } notice) return;
        HideNotice();
        _pendingNotice = notice;
    }

    private void HideNotice()
    {
        NoticeOverlay.IsVisible = false;
        _shownNotice = null;
    }

    /// <summary>
    /// Saves the notice id as dismissed and the current time as checked for the channel, so the
    /// notice stays hidden and the next lookup waits.
    /// </summary>
    private void DismissNotice()
    {
        if (_shownNotice is not { } notice) return;
        HideNotice();
        if (_resolver.Channel is { } channel)
        {
            Preferences.Default.Set(AppNotices.DismissedKey(channel), notice.NoticeId);
            Preferences.Default.Set(AppNotices.CheckedKey(channel),
                _resolver.TimeProvider.GetUtcNow().ToUnixTimeSeconds());
        }
    }

    /// <summary>
    /// An action needs the web shell, an address resolved against the current endpoint's origin,
    /// and that address not being refused by the shell view.
    /// </summary>
    private (ShellWebView WebView, Uri Address)? NoticeDestination()
    {
        if (_shownNotice?.Action is not { } action || !WebShell.IsVisible ||
            WebHost.Content is not ShellWebView shellWeb)
            return null;
        var address = AppNotices.ActionAddress(action, shellWeb.Endpoint.Origin);
        if (address is null || shellWeb.IsRefused(address.AbsoluteUri)) return null;
        return (shellWeb, address);
    }

    private void RefreshNoticeAction()
    {
        var label = _shownNotice is { } notice ? Localized(notice).ActionLabel : null;
        NoticeActionButton.Text = label?.Text ?? string.Empty;
        // The button shows only when the notice has a localized label and a usable destination.
        NoticeActionButton.IsVisible = label is not null && NoticeDestination() is not null;
    }

    private void OnNoticeActionClicked(object? sender, EventArgs e)
    {
        // When the destination has become unusable, the button is refreshed, which hides it, and
        // the notice stays open.
        if (NoticeDestination() is not { } destination)
        {
            RefreshNoticeAction();
            return;
        }
        // Dismissed before navigating, so the notice is not offered again.
        DismissNotice();
        destination.WebView.Source = new UrlWebViewSource { Url = destination.Address.AbsoluteUri };
    }

    private void OnNoticeCloseClicked(object? sender, EventArgs e) => DismissNotice();

    private void OnMenuItemHandlerChanged(object? sender, EventArgs e)
    {
        // Left-aligns the native button content once the UIKit handler exists.
        if (sender is Button { Handler.PlatformView: UIKit.UIButton platformButton })
            platformButton.HorizontalAlignment = UIKit.UIControlContentHorizontalAlignment.Left;
    }

    private void OnNavMenuClicked(object? sender, EventArgs e)
    {
        if (_windowClosed || _toolbarBusy) return;
        NavigationMenuOverlay.IsVisible = true;
        // The menu always opens with the support section expanded.
        SetSupportMenuExpanded(true);
    }

    private void OnMenuDismissClicked(object? sender, EventArgs e) => NavigationMenuOverlay.IsVisible = false;

    private void OnSupportMenuClicked(object? sender, EventArgs e) =>
        SetSupportMenuExpanded(!SupportMenuItems.IsVisible);

    private void OnMenuHomeClicked(object? sender, EventArgs e)
    {
        NavigationMenuOverlay.IsVisible = false;
        OnNavHomeClicked(sender, e);
    }

    private void OnMenuBackClicked(object? sender, EventArgs e)
    {
        NavigationMenuOverlay.IsVisible = false;
        OnNavBackClicked(sender, e);
    }

    private void OnMenuForwardClicked(object? sender, EventArgs e)
    {
        NavigationMenuOverlay.IsVisible = false;
        OnNavForwardClicked(sender, e);
    }

    private void OnMenuReloadClicked(object? sender, EventArgs e)
    {
        NavigationMenuOverlay.IsVisible = false;
        OnNavReloadClicked(sender, e);
    }

    private async void OnMenuScreenshotClicked(object? sender, EventArgs e) =>
        await RunToolbarActionAsync(async () =>
        {
            NavigationMenuOverlay.IsVisible = false;
            await CaptureScreenshotAsync();
        }, AppStrings.NavScreenshotFailed);

    private void SetSupportMenuExpanded(bool expanded)
    {
        SupportMenuItems.IsVisible = expanded;
        SupportMenuIndicator.Rotation = expanded ? 90 : 0;
    }

    /// <summary>
    /// The dialog's answer is carried out of the toolbar action. A pending offer is accepted
    /// through its choice, and otherwise a fresh update starts unless one is already running.
    /// </summary>
    private async void OnAboutMenuClicked(object? sender, EventArgs e)
    {
        var update = false;
        await RunMenuActionAsync(async () =>
        {
            update = await ShowAboutAsync();
        });
        if (update && !_windowClosed)
        {
            if (_updateChoice is { } choice) choice.TrySetResult(true);
            else if (!_updating) await UpdateAsync();
        }
    }

    private async void OnReportProblemMenuClicked(object? sender, EventArgs e) =>
        await RunMenuActionAsync(ShowSupportReportAsync);

    private async Task RunMenuActionAsync(Func<Task> action)
    {
        NavigationMenuOverlay.IsVisible = false;
        await RunToolbarActionAsync(action, AppStrings.ReportFailed);
    }

    private async Task<bool> ShowAboutAsync()
    {
        if (_windowClosed) return false;
        var app = Microsoft.Maui.ApplicationModel.AppInfo.Current;
        var text = string.Format(CultureInfo.InvariantCulture, AboutFormat,
            app.Name, app.VersionString, app.BuildString, app.PackageName,
            DeviceInfo.Current.Platform, DeviceInfo.Current.VersionString);
        var cancellationToken = _windowCancellation.Token;
        // No newer-version lookup is passed while an update is downloading.
        var newer = _updating ? null : FindNewerVersionAsync(cancellationToken);
        return await AboutPage.ShowAsync(Navigation, text, newer, AppUpdater.IsSupported, cancellationToken);
    }

    /// <summary>
    /// A failed update check becomes "no newer version". Cancellation still propagates.
    /// </summary>
    private async Task<NewerVersion> FindNewerVersionAsync(CancellationToken cancellationToken)
    {
        try
        {
            var package = await _updater.CheckAsync(_resolver.UpdateSources, _resolver.UpdateTrust, cancellationToken);
            return AppUpdate.FindNewerVersion(
                InstalledVersion, AppUpdater.ManifestPlatform, package, _resolver.ActiveConfig);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return NewerVersion.None;
        }
    }

    private async Task ShowSupportReportAsync()
    {
        var cancellationToken = _windowCancellation.Token;
        var diagnostics = DiagnosticsReport.Build(
            _resolver.TimeProvider.GetUtcNow(), Microsoft.Maui.ApplicationModel.AppInfo.Current.VersionString,
            _resolver.Session?.Current, _resolver.ActiveConfig, _resolver.StartupFailure, _resolver.Diagnostics,
            _resolver.ContentDiagnostics);
        // A blank draft carrying only identity, platform and diagnostics. The collection page
        // fills in the rest.
        var request = new SupportReportRequest
        {
            SchemaVersion = 1,
            ReportId = Guid.NewGuid(),
            CreatedAtUtc = _resolver.TimeProvider.GetUtcNow(),
            Category = SupportReportCategory.Other,
            Title = "",
            Description = "",
            StepsToReproduce = "",
            ExpectedBehavior = "",
            ReplyEmail = "",
            AppVersion = Microsoft.Maui.ApplicationModel.AppInfo.Current.VersionString,
            AppBuild = Microsoft.Maui.ApplicationModel.AppInfo.Current.BuildString,
            Platform = DeviceInfo.Current.Platform.ToString(),
            OperatingSystem = DeviceInfo.Current.VersionString,
            Diagnostics = diagnostics
        };
        var pending = await _supportReports.LoadPendingAsync(cancellationToken);
        if (_windowClosed) return;
        var reviewing = false;
        // When the pending store cannot be read, the user is told, and the flow continues with a
        // new report.
        if (pending.Unavailable)
        {
            await DisplayAlertAsync(AppStrings.ReportProblem, AppStrings.ReportPendingUnavailable, AppStrings.Ok);
        }
        else if (pending.Report is { } saved)
        {
            var pendingChoice = await SupportChoicePage.AskAsync(Navigation, AppStrings.ReportPendingTitle,
                null, null, null,
                [AppStrings.ReportReviewPending, AppStrings.ReportStartNew, AppStrings.ReportDiscardPending],
                AppStrings.Cancel, cancellationToken);
            // Any answer other than the three choices, including Cancel, ends the flow.
            if (_windowClosed || pendingChoice != AppStrings.ReportDiscardPending &&
                pendingChoice != AppStrings.ReportReviewPending && pendingChoice != AppStrings.ReportStartNew)
                return;
            if (pendingChoice == AppStrings.ReportDiscardPending)
            {
                // Discarding needs a second confirmation. If the discard fails, the flow ends
                // before a new report is started.
                if (!await DisplayAlertAsync(AppStrings.ReportProblem, AppStrings.ReportDiscardConfirm,
                        AppStrings.ReportDiscardPending, AppStrings.Cancel) || _windowClosed)
                    return;
                if (!await _supportReports.DiscardPendingAsync(saved.ReportId, cancellationToken))
                {
                    await DisplayAlertAsync(
                        AppStrings.ReportProblem, AppStrings.ReportPendingUnavailable, AppStrings.Ok);
                    return;
                }
            }
            else if (pendingChoice == AppStrings.ReportReviewPending)
            {
                // Reviewing reuses the saved report and skips the collection page.
                request = saved;
                reviewing = true;
            }
        }

        var privacy = AppStrings.ReportCustomerPrivacy;
        if (_supportReports.IsConfigured)
            privacy += "\n\n" + string.Format(
                CultureInfo.InvariantCulture, ReportOnlinePrivacyFormat, _supportReports.Host);
        var replyRequired = false;
        // Each pass collects or reviews and then asks for a delivery choice. Edit, the null
        // choice, loops back to the form. When reviewing, Cancel ends the flow instead.
        while (true)
        {
            var openWhatsApp = false;
            if (!reviewing)
            {
                var collected = await SupportReportPage.CollectAsync(
                    Navigation, request, cancellationToken, replyRequired);
                request = collected?.Report;
                openWhatsApp = collected?.OpenWhatsApp ?? false;
            }
            if (request is null || _windowClosed) return;
            var report = SupportReport.Build(request);
            var choices = new List<string>();
            // The collection page's direct-chat request offers only that delivery.
            if (openWhatsApp)
            {
                choices.Add(AppStrings.ReportWhatsApp);
            }
            else
            {
                if (_supportReports.IsConfigured) choices.Add(AppStrings.ReportSubmitOnline);
                choices.AddRange([AppStrings.ReportEmail, AppStrings.ReportShare, AppStrings.CopyDiagnostics]);
            }
            var choice = await SupportChoicePage.AskAsync(Navigation, AppStrings.ReportReviewTitle, report,
                privacy, AppStrings.ReportChooseLabel, choices,
                reviewing ? AppStrings.Cancel : AppStrings.ReportEdit, cancellationToken);
            if (_windowClosed) return;
            if (choice is null)
            {
                if (reviewing) return;
                continue;
            }
            if (choice == AppStrings.ReportSubmitOnline)
            {
                // Online submission needs a reply address. When it is missing, the form reopens
                // with the reply marked required.
                if (SupportReportValidation.Validate(request, true).Count != 0)
                {
                    replyRequired = true;
                    await DisplayAlertAsync(AppStrings.ReportProblem, AppStrings.ReportReplyRequired, AppStrings.Ok);
                    continue;
                }
                await SubmitSupportReportAsync(request, cancellationToken);
                return;
            }
            // Every other choice exports the built report text. Unknown choices are ignored there.
            await ExportSupportReportAsync(report, request, choice, cancellationToken);
            return;
        }
    }

    private async Task ExportSupportReportAsync(
        string report, SupportReportRequest draft, string? choice, CancellationToken cancellationToken)
    {
        if (choice == AppStrings.CopyDiagnostics)
        {
            await Clipboard.Default.SetTextAsync(report);
            if (!_windowClosed)
                await DisplayAlertAsync(AppStrings.ReportProblem, AppStrings.DiagnosticsCopied, AppStrings.Ok);
            return;
        }
        if (choice == AppStrings.ReportWhatsApp)
        {
            if (!await Launcher.Default.TryOpenAsync(SupportReport.BuildWhatsAppUri(report)) && !_windowClosed)
                await DisplayAlertAsync(AppStrings.ReportProblem, AppStrings.ReportWhatsAppUnavailable, AppStrings.Ok);
            return;
        }
        // The file-based exports are share and email. Any other choice returns without doing
        // anything.
        if (choice != AppStrings.ReportShare && choice != AppStrings.ReportEmail) return;
        if (choice == AppStrings.ReportEmail && !Email.Default.IsComposeSupported)
        {
            await DisplayAlertAsync(AppStrings.ReportProblem, AppStrings.ReportEmailUnavailable, AppStrings.Ok);
            return;
        }

        // Expired report files in the cache folder are cleaned up before writing. The file name
        // comes from the report id, so exporting the same report again overwrites its file.
        var folder = Path.Join(FileSystem.CacheDirectory, "support-reports");
        Directory.CreateDirectory(folder);
        await Task.Run(() => SupportReportExport.CleanupExpired(folder, _resolver.TimeProvider.GetUtcNow()),
            cancellationToken);
        var path = Path.Join(folder, $"valvonix-connect-report-{draft.ReportId:N}.txt");
        await File.WriteAllTextAsync(path, report, Encoding.UTF8, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        if (choice == AppStrings.ReportEmail)
        {
            // TrimEnd drops the trailing space when the title is empty.
            var message = new EmailMessage
            {
                Subject = $"[Connect report {draft.ReportId:D}] {draft.Title}".TrimEnd(),
                Body = AppStrings.ReportEmailBody + "\n\n" + report,
                BodyFormat = EmailBodyFormat.PlainText,
                To = ["reports@support.example"],
                Attachments = [new EmailAttachment(path, "text/plain")]
            };
            try
            {
                await Email.Default.ComposeAsync(message);
            }
            catch (Exception ex) when (ex is FeatureNotSupportedException or FeatureNotEnabledException)
            {
                if (!_windowClosed)
                    await DisplayAlertAsync(
                        AppStrings.ReportProblem, AppStrings.ReportEmailUnavailable, AppStrings.Ok);
            }
        }
        else
        {
            await Share.Default.RequestAsync(new ShareFileRequest
            {
                Title = AppStrings.ReportProblem,
                File = new ShareFile(path, "text/plain")
            });
        }
    }

    /// <summary>
    /// The same report, with the same ReportId, is resubmitted on every retry. Only an Unconfirmed
    /// result offers Retry, and any other choice hands off to export.
    /// </summary>
    private async Task SubmitSupportReportAsync(SupportReportRequest report, CancellationToken cancellationToken)
    {
        while (!_windowClosed)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var result = await _supportReports.SubmitAsync(report, cancellationToken);
            if (_windowClosed) return;
            if (result.Status == SupportSubmissionStatus.Accepted && result.Receipt is { } receipt)
            {
                await DisplayAlertAsync(AppStrings.ReportProblem,
                    string.Format(CultureInfo.InvariantCulture, ReportAcceptedFormat, receipt.ReportId),
                    AppStrings.Ok);
                return;
            }

            var message = result.Status switch
            {
                SupportSubmissionStatus.Conflict => AppStrings.ReportConflict,
                SupportSubmissionStatus.Rejected => AppStrings.ReportRejected,
                SupportSubmissionStatus.RateLimited => AppStrings.ReportRateLimited,
                SupportSubmissionStatus.LocalStorageUnavailable => AppStrings.ReportLocalStorageUnavailable,
                SupportSubmissionStatus.NotConfigured => AppStrings.ReportOnlineUnavailable,
                _ => AppStrings.ReportUnconfirmed
            };
            await DisplayAlertAsync(AppStrings.ReportProblem,
                message + "\n\n" + string.Format(CultureInfo.InvariantCulture, ReportReferenceFormat, report.ReportId),
                AppStrings.Ok);
            if (_windowClosed) return;

            var canRetry = result.Status == SupportSubmissionStatus.Unconfirmed;
            var choices = new List<string>();
            if (canRetry) choices.Add(AppStrings.ReportRetry);
            choices.Add(AppStrings.ReportEmail);
            choices.Add(AppStrings.ReportShare);
            choices.Add(AppStrings.CopyDiagnostics);
            var choice = await SupportChoicePage.AskAsync(Navigation, AppStrings.ReportProblem,
                null, null, null, choices, AppStrings.Cancel, cancellationToken);
            if (_windowClosed) return;
            if (!canRetry || choice != AppStrings.ReportRetry)
            {
                await ExportSupportReportAsync(SupportReport.Build(report), report, choice, cancellationToken);
                return;
            }
        }
    }
}
