/*
 * Builds the Mac Catalyst MAUI app and its service container. A single NativeHttpClients instance
 * and a single OperationLifetime are created up front. They are shared by the endpoint probe,
 * config transports, resolver runtime, usage reporter and support-report delivery. Resolver
 * services are wired in dependency order: the probe and per-source config transports feed
 * ResolverRuntimeFactory, which feeds ResolverRuntime. The usage reporter then reuses the
 * runtime's clock and reachability.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using ValvoNix.Connect.App.Services;
using ValvoNix.Connect.App.Handlers;
using ValvoNix.Connect.App.Views;
using ValvoNix.Connect.Core.Resolution;
using Foundation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls.Hosting;
using Microsoft.Maui.Hosting;
using ValvoNix.Connect.App.Runtime;

namespace ValvoNix.Connect.App;

public static class MauiProgram
{
    /// <summary>
    /// Handlers follow no redirects, send no cookies or credentials and bypass the URL cache; the
    /// method is handed to NativeHttpClients as a factory.
    /// </summary>
    private static NSUrlSessionHandler CreateNativeHandler() => new()
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        Credentials = null,
        DisableCaching = true,
    };

    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .ConfigureFonts(fonts => fonts.AddFont("Vazirmatn-Regular.ttf", "Vazirmatn"));

        builder.Services.AddSingleton(TimeProvider.System);
        // Both the probe and the config poll use NSUrlSessionHandler.
        var httpClients = new NativeHttpClients(CreateNativeHandler);
        var operations = new OperationLifetime();
        builder.Services.AddSingleton(httpClients);
        builder.Services.AddSingleton(operations);
        builder.Services.AddSingleton<IEndpointProbe>(_ => new HttpEndpointProbe(httpClients.Probe));
        // Config assets are loaded once, when this factory is first resolved. Each source Uri then
        // gets a new transport on the shared config client. The transport receives a bundled asset
        // only if loading succeeded and one matches that source; otherwise it receives null.
        builder.Services.AddSingleton<Func<Uri, IConfigTransport>>(_ =>
        {
            var assets = FactoryBootstrapResource.LoadConfigAssets();
            return source => new HttpConfigTransport(
                httpClients.Config,
                source,
                assets is not null && assets.TryGet(source, out var asset) ? asset : null);
        });
        builder.ConfigureMauiHandlers(handlers =>
        {
            handlers.AddHandler<ShellWebView, ShellWebViewApple>();
        });
        builder.Services.AddSingleton(services => new ResolverRuntimeFactory(
            services.GetRequiredService<IEndpointProbe>(),
            services.GetRequiredService<Func<Uri, IConfigTransport>>(),
            services.GetRequiredService<TimeProvider>(),
            null,
            async (host, cancellationToken) =>
            {
                // Host lookup honours the caller's cancellation token.
                return await Dns.GetHostAddressesAsync(host, cancellationToken).ConfigureAwait(false);
            }));
        // ResolverPlatformSettings.Load runs when the runtime is first resolved.
        builder.Services.AddSingleton(services => new ResolverRuntime(
            services.GetRequiredService<ResolverRuntimeFactory>(),
            ResolverPlatformSettings.Load(),
            httpClients,
            services.GetRequiredService<ILogger<ResolverRuntime>>(),
            operations,
            SystemNetwork.HasInternet));
        builder.Services.AddSingleton<AppUpdater>();
        builder.Services.AddSingleton(services =>
        {
            var runtime = services.GetRequiredService<ResolverRuntime>();
            // ReportOrigins is null when there is no current deployment.
            return new UsageStatsReporter(httpClients, runtime.TimeProvider, runtime.Reachability, FactoryBootstrapResource.CurrentDeployment?.ReportOrigins);
        });
        builder.Services.AddSingleton(services => new PendingSupportReportStore(
            Path.Join(AppDataLocation.Root, "support-pending"),
            services.GetRequiredService<TimeProvider>(),
            20));
        builder.Services.AddSingleton(services => new SupportReportDelivery(
            httpClients,
            operations,
            services.GetRequiredService<PendingSupportReportStore>(),
            services.GetRequiredService<TimeProvider>(),
            SupportReportEndpoint.Parse(typeof(MauiProgram).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), inherit: false)
                .OfType<System.Reflection.AssemblyMetadataAttribute>()
                .FirstOrDefault(attribute => attribute.Key == SupportReportEndpoint.MetadataKey)?.Value)));
        // Transient, so each resolution creates a new page.
        builder.Services.AddTransient<MainPage>();
        return builder.Build();
    }
}
