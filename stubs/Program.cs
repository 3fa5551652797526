// STAND-IN: starts the stand-in for the company's servers (StubServer.cs) on this machine's loopback, or on ADDRESS.
//   dotnet run --project stubs [PORT [ADDRESS]]     serves until Ctrl+C
//   dotnet run --project stubs factory    prints the factory bootstrap JSON that trusts the stand-in's root keys
using ValvoNix.Connect.Stubs;

if (args is ["factory"])
{
    Console.WriteLine(System.Text.Encoding.UTF8.GetString(StubServer.FactoryBootstrapJson));
    return;
}
var address = args.Length > 1 ? System.Net.IPAddress.Parse(args[1]) : System.Net.IPAddress.Loopback;
await using StubServer server = await StubServer.StartAsync(args.Length > 0 ? int.Parse(args[0]) : 0, address);
File.WriteAllBytes("valvonix-stand-in.cer", server.Certificate.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Cert));
Console.WriteLine($"Stand-in servers on https://{new System.Net.IPEndPoint(address, server.Port)} for *.{StubServer.Domain}, " +
    $"certificate {server.Certificate.GetCertHashString()} written to valvonix-stand-in.cer");
var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
await stopped.Task;
