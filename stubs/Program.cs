// STAND-IN: starts the stand-in for the company's servers (StubServer.cs) on this machine's loopback.
//   dotnet run --project stubs [PORT]     serves until Ctrl+C
//   dotnet run --project stubs factory    prints the factory bootstrap JSON that trusts the stand-in's root keys
using ValvoNix.Connect.Stubs;

if (args is ["factory"])
{
    Console.WriteLine(System.Text.Encoding.UTF8.GetString(StubServer.FactoryBootstrapJson));
    return;
}
await using StubServer server = await StubServer.StartAsync(args.Length > 0 ? int.Parse(args[0]) : 0);
File.WriteAllBytes("valvonix-stand-in.cer", server.Certificate.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Cert));
Console.WriteLine($"Stand-in servers on https://127.0.0.1:{server.Port} for *.{StubServer.Domain}, " +
    $"certificate {server.Certificate.GetCertHashString()} written to valvonix-stand-in.cer");
var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
await stopped.Task;
