// STAND-IN: the company's servers, which cannot be had here, in one small ASP.NET Core app on this machine's
// loopback, or on an address given at start, over HTTPS (a certificate it makes at start). By host name it is:
// - the config distribution (config-a/config-b.valvonix.example): serves what is published, signed through Signer
//   with the stand-in's keys (keys/*.pem), which the app's embedded factory data trusts;
// - the portal endpoints (eu/asia.valvonix.example): GET /health answers an AppHealthResponse from its settings;
// - the support endpoint (support.valvonix.example): POST /v1/reports validates a report and answers a receipt,
//   409 for a report id it already has, 400 for an invalid one;
// - the update downloads (downloads.valvonix.example): packages of known size and SHA-256, Windows feeds;
// - the usage-statistics origin (stats.valvonix.example) and each endpoint's /_connect/stats: take the posts the app sends.
// CreateHandler gives the HttpMessageHandler that a client on this machine uses to reach it.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using ValvoNix.Connect.Contracts;
using ValvoNix.Connect.Contracts.Config;
using ValvoNix.Connect.Contracts.Health;
using ValvoNix.Connect.Contracts.Notices;
using ValvoNix.Connect.Contracts.Serialization;
using ValvoNix.Connect.Contracts.Support;
using ValvoNix.Connect.Contracts.Trust;
using ValvoNix.Connect.Contracts.Updates;
using ValvoNix.Connect.Core.Notices;
using ValvoNix.Connect.Core.Support;
using ValvoNix.Connect.Core.Updates;

namespace ValvoNix.Connect.Stubs;

public enum StubHealth { Healthy, Unavailable, NotJson, Silent }

public sealed class StubServer : IAsyncDisposable
{
    public const string Domain = "valvonix.example";
    public static readonly Uri SourceA = new($"https://config-a.{Domain}/connect/config.jws");
    public static readonly Uri SourceB = new($"https://config-b.{Domain}/connect/config.jws");
    public static readonly Uri ReportsEndpoint = new($"https://support.{Domain}/v1/reports");
    public static readonly Uri StatsOrigin = new($"https://stats.{Domain}");
    public static readonly Uri PackageUrl = new($"https://downloads.{Domain}/connect/valvonix-connect-2.0.0.apk");
    /// <summary>The Android package the stand-in's manifest offers.</summary>
    public static readonly byte[] Package = [.. Enumerable.Range(0, 4096).Select(index => (byte)(index * 7))];
    /// <summary>When the factory root the app is built with was issued.</summary>
    public static readonly DateTimeOffset FactoryIssuedAt = new(2026, 12, 1, 0, 0, 0, TimeSpan.Zero);

    private readonly WebApplication _app;
    private readonly IPAddress _address;
    private readonly ConcurrentDictionary<(string Host, string Path), byte[]> _files = new();

    private StubServer(WebApplication app, IPAddress address, X509Certificate2 certificate)
    {
        _app = app;
        _address = address;
        Certificate = certificate;
    }

    public static StubKey[] RootKeys { get; } = [Key("root-a"), Key("root-b"), Key("root-c")];
    public static StubKey SignerKey { get; } = Key("signer-one");

    public static RootPolicy FactoryRoot { get; } =
        Documents.Root(1, FactoryIssuedAt, RootKeys, 2, Documents.Authorize(SignerKey, FactoryIssuedAt));

    public static byte[] FactoryBootstrapJson => Signer.FactoryBootstrap(Documents.AppId, ConfigChannel.Production,
        ConfigProfile.Production, [(SourceA, NetworkScope.Public), (SourceB, NetworkScope.Public)], FactoryRoot);

    public X509Certificate2 Certificate { get; }
    public int Port => new Uri(_app.Urls.First()).Port;
    public ConcurrentDictionary<string, StubHealth> Health { get; } = new(StringComparer.Ordinal);
    public ConcurrentDictionary<Guid, SupportReportRequest> Reports { get; } = new();
    public ConcurrentQueue<(string Path, string Body)> UsagePosts { get; } = new();
    /// <summary>Hosts that take the connection and never answer.</summary>
    public ConcurrentDictionary<string, bool> SilentHosts { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The config the stand-in publishes at start: two endpoints, both sources, signed now.</summary>
    public static EndpointConfig Config(int version, DateTimeOffset now) => Documents.Config(version,
        DateTimeOffset.FromUnixTimeSeconds(now.ToUnixTimeSeconds()),
        [Documents.Endpoint("eu", $"https://eu.{Domain}", 1), Documents.Endpoint("asia", $"https://asia.{Domain}", 2)],
        [Documents.Source("a", "one", SourceA), Documents.Source("b", "two", SourceB)]);

    public static async Task<StubServer> StartAsync(int port = 0, IPAddress? address = null)
    {
        address ??= IPAddress.Loopback;
        X509Certificate2 certificate = CreateCertificate();
        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel =>
            kestrel.Listen(address, port, listen => listen.UseHttps(certificate)));
        WebApplication app = builder.Build();
        var server = new StubServer(app, address, certificate);
        app.Run(server.HandleAsync);
        await app.StartAsync().ConfigureAwait(false);
        DateTimeOffset now = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        server.PublishConfig(Signer.Config(Config(1, now), SignerKey));
        server.Publish(AppUpdate.ManifestPath(ConfigChannel.Production), Signer.Manifest(Manifest(now), SignerKey));
        server.Publish(AppNotices.Path(ConfigChannel.Production), Signer.Notice(Notice(now), SignerKey));
        server.Serve(PackageUrl, Package);
        return server;
    }

    /// <summary>The update manifest of the channel: a newer Android package and a Windows feed.</summary>
    public static UpdateManifest Manifest(DateTimeOffset now) => new()
    {
        SchemaVersion = 1, AppId = Documents.AppId, Channel = ConfigChannel.Production, ConfigEpoch = 1,
        IssuedAt = now, ExpiresAt = now.AddDays(30),
        Packages =
        [
            new UpdatePackage
            {
                Platform = UpdatePlatforms.Android, Version = new AppVersion(2, 0, 0), Bytes = Package.Length,
                Sha256 = Convert.ToHexStringLower(SHA256.HashData(Package)), Urls = [PackageUrl],
            },
            new UpdatePackage
            {
                Platform = UpdatePlatforms.WindowsX64, Version = new AppVersion(2, 0, 0),
                Urls = [new Uri($"https://downloads.{Domain}/connect/valvonix-connect.appinstaller")],
            },
        ],
    };

    /// <summary>The notice of the channel, in English and Persian, with an action under the endpoint's origin.</summary>
    public static AppNotice Notice(DateTimeOffset now) => new()
    {
        SchemaVersion = 1, AppId = Documents.AppId, Channel = ConfigChannel.Production, ConfigEpoch = 1,
        NoticeId = "maintenance-window", IssuedAt = now, ExpiresAt = now.AddDays(7),
        Title = new LocalizedText { En = "Planned maintenance", Fa = "نگهداری برنامه‌ریزی‌شده" },
        Body = new LocalizedText { En = "The portal is read-only on Friday.", Fa = "پورتال جمعه فقط خواندنی است." },
        Action = new NoticeAction { Label = new LocalizedText { En = "Details", Fa = "جزئیات" }, Path = "/fa/news" },
    };

    /// <summary>Serves <paramref name="content"/> at <paramref name="address"/>.</summary>
    public void Serve(Uri address, byte[] content) => _files[(address.Host, address.AbsolutePath)] = content;

    /// <summary>Publishes <paramref name="artifact"/> at <paramref name="path"/> on both config sources, or on one.</summary>
    public void Publish(string path, byte[] artifact, Uri? only = null)
    {
        foreach (Uri source in only is null ? [SourceA, SourceB] : new[] { only }) _files[(source.Host, path)] = artifact;
    }

    public void PublishConfig(byte[] artifact) => Publish(SourceA.AbsolutePath, artifact);

    /// <summary>A client handler that reaches every host name through this server and trusts only its certificate.</summary>
    public HttpMessageHandler CreateHandler() => new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        ConnectCallback = async (context, cancellationToken) =>
        {
            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                await socket.ConnectAsync(new IPEndPoint(_address, Port), cancellationToken).ConfigureAwait(false);
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        },
        SslOptions = new SslClientAuthenticationOptions
        {
            RemoteCertificateValidationCallback = (_, presented, _, _) =>
                presented is not null && presented.GetCertHashString() == Certificate.GetCertHashString(),
        },
    };

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync().ConfigureAwait(false);
        await _app.DisposeAsync().ConfigureAwait(false);
        Certificate.Dispose();
    }

    private async Task HandleAsync(HttpContext context)
    {
        string host = context.Request.Host.Host;
        string path = context.Request.Path.Value ?? "/";
        if (SilentHosts.ContainsKey(host))
        {
            await Task.Delay(Timeout.Infinite, context.RequestAborted).ContinueWith(_ => { }).ConfigureAwait(false);
            return;
        }
        if (host == ReportsEndpoint.Host && HttpMethods.IsPost(context.Request.Method) && path == ReportsEndpoint.AbsolutePath)
        {
            await ReceiveReportAsync(context).ConfigureAwait(false);
        }
        else if (HttpMethods.IsPost(context.Request.Method) && (host == StatsOrigin.Host || path.StartsWith("/_connect/stats", StringComparison.Ordinal)))
        {
            using var reader = new StreamReader(context.Request.Body);
            UsagePosts.Enqueue((path, await reader.ReadToEndAsync().ConfigureAwait(false)));
            context.Response.StatusCode = StatusCodes.Status204NoContent;
        }
        else if (_files.TryGetValue((host, path), out byte[]? file))
        {
            context.Response.ContentType = "application/jose";
            await context.Response.Body.WriteAsync(file).ConfigureAwait(false);
        }
        else if (path == "/health" && host.EndsWith("." + Domain, StringComparison.Ordinal) && !host.StartsWith("config-", StringComparison.Ordinal))
        {
            await AnswerHealthAsync(context, host[..^(Domain.Length + 1)]).ConfigureAwait(false);
        }
        else
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
        }
    }

    private async Task AnswerHealthAsync(HttpContext context, string endpointId)
    {
        switch (Health.GetValueOrDefault(endpointId))
        {
            case StubHealth.Unavailable:
                context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                return;
            case StubHealth.NotJson:
                context.Response.ContentType = "text/html";
                await context.Response.WriteAsync("<html><body>maintenance</body></html>").ConfigureAwait(false);
                return;
            case StubHealth.Silent:
                await Task.Delay(Timeout.Infinite, context.RequestAborted).ContinueWith(_ => { }).ConfigureAwait(false);
                return;
        }
        var health = new AppHealthResponse
        {
            SchemaVersion = 1, AppId = Documents.AppId, EnvironmentId = "prod", DataRealmId = "main",
            DeploymentId = endpointId, Ready = true, Mode = ServiceMode.Normal, DataAsOfUtc = DateTimeOffset.UtcNow,
            AuthReady = true, WriteAuthorityHealthy = true, ApiContractVersion = 1,
        };
        context.Response.ContentType = "application/json";
        await context.Response.Body.WriteAsync(Signer.Json(health, ContractsJsonContext.Default.AppHealthResponse)).ConfigureAwait(false);
    }

    private async Task ReceiveReportAsync(HttpContext context)
    {
        SupportReportRequest? report;
        try
        {
            report = await JsonSerializer.DeserializeAsync(context.Request.Body, ContractsJsonContext.Default.SupportReportRequest)
                .ConfigureAwait(false);
        }
        catch (JsonException)
        {
            report = null;
        }
        if (report is null || SupportReportValidation.Validate(report, true).Count != 0)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }
        if (!Reports.TryAdd(report.ReportId, report))
        {
            context.Response.StatusCode = StatusCodes.Status409Conflict;
            return;
        }
        context.Response.ContentType = "application/json";
        await context.Response.Body.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(
            new SupportReportReceipt { ReportId = report.ReportId, ReceivedAtUtc = DateTimeOffset.UtcNow },
            ContractsJsonContext.Default.SupportReportReceipt)).ConfigureAwait(false);
    }

    private static StubKey Key(string kid)
    {
        using Stream pem = Assembly.GetExecutingAssembly().GetManifestResourceStream($"keys/{kid}.pem")!;
        return StubKey.FromPem(kid, new StreamReader(pem).ReadToEnd());
    }

    private static X509Certificate2 CreateCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest($"CN={Domain}", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("*." + Domain);
        request.CertificateExtensions.Add(names.Build());
        // Apple's TLS accepts a server certificate only for server authentication.
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }
}
