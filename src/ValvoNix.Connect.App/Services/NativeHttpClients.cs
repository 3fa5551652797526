namespace ValvoNix.Connect.App.Services;

/// <summary>
/// The app's HTTP clients, one a purpose, each over its own native handler so that a slow download never
/// holds a connection that a probe or a config fetch needs.
/// </summary>
public sealed class NativeHttpClients : IDisposable
{
    public NativeHttpClients(Func<HttpMessageHandler> createHandler)
    {
        ArgumentNullException.ThrowIfNull(createHandler);
        // Each client owns its handler and disposes it with itself, so nothing else may hold these
        // handlers.
        Probe = new HttpClient(createHandler(), disposeHandler: true);
        Config = new HttpClient(createHandler(), disposeHandler: true);
        Support = new HttpClient(createHandler(), disposeHandler: true);
        // No client timeout, so a long download is not cut at HttpClient's default; callers bound
        // it through their cancellation token.
        Downloads = new HttpClient(createHandler(), disposeHandler: true) { Timeout = Timeout.InfiniteTimeSpan };
    }

    public HttpClient Probe { get; }
    public HttpClient Config { get; }
    public HttpClient Support { get; }
    public HttpClient Downloads { get; }

    public void Dispose()
    {
        Probe.Dispose();
        Config.Dispose();
        Support.Dispose();
        Downloads.Dispose();
    }
}
