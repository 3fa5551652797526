using ValvoNix.Connect.App.Services;
using ValvoNix.Connect.Stubs;

namespace ValvoNix.Connect.Tests.Support;

/// <summary>Starts the stand-in server for each test, and the app's HTTP clients that reach it.</summary>
public abstract class StandInTest : IAsyncLifetime
{
    protected StubServer Server { get; private set; } = null!;
    protected NativeHttpClients Clients { get; private set; } = null!;

    public virtual async Task InitializeAsync()
    {
        Server = await StubServer.StartAsync();
        Clients = new NativeHttpClients(Server.CreateHandler);
    }

    public virtual async Task DisposeAsync()
    {
        Clients.Dispose();
        await Server.DisposeAsync();
    }
}
