using Microsoft.Extensions.DependencyInjection;
using ValvoNix.Connect.App.Services;
using ValvoNix.Connect.App.Views;

namespace ValvoNix.Connect.App;

/// <summary>
/// The app: one window with the shell page, and the lifecycle work nothing else does. The resolver runs while
/// the window is in the foreground and stops with it; connectivity changes reach it; at the end the usage
/// ledger is kept and the resolver shut down.
/// </summary>
public partial class App : Application
{
    private readonly IServiceProvider _services;
    private readonly ResolverRuntime _resolver;
    private readonly UsageStatsReporter _usageStats;

    public App(IServiceProvider services)
    {
        InitializeComponent();
        _services = services;
        _resolver = services.GetRequiredService<ResolverRuntime>();
        _usageStats = services.GetRequiredService<UsageStatsReporter>();
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        var window = new Window(_services.GetRequiredService<MainPage>());
        // Created and Resumed both go through Start, which does nothing once shutdown is
        // requested, so a late resume cannot restart a resolver that is shutting down.
        window.Created += (_, _) => Start();
        window.Resumed += (_, _) => Start();
        window.Stopped += (_, _) => _ = _resolver.StopAsync();
        window.Destroying += async (_, _) =>
        {
            // Unsubscribed first, so no connectivity change reaches the resolver while it shuts
            // down. Usage is persisted before the shutdown is awaited.
            Connectivity.Current.ConnectivityChanged -= OnConnectivityChanged;
            _usageStats.Persist();
            await _resolver.ShutdownAsync();
        };
        Connectivity.Current.ConnectivityChanged += OnConnectivityChanged;
        return window;
    }

    private void Start()
    {
        if (_resolver.IsShutdownRequested) return;
        // The resolver learns the current network state before it starts.
        _resolver.NetworkChanged(SystemNetwork.HasInternet());
        _resolver.Start();
    }

    private void OnConnectivityChanged(object? sender, ConnectivityChangedEventArgs e) =>
        _resolver.NetworkChanged(SystemNetwork.HasInternet(e.NetworkAccess));
}
