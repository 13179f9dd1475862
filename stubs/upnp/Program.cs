// Stand-in for a home router (UPnP internet gateway device on loopback): runs UpnpGatewayStub until Ctrl+C.
// Usage: dotnet run --project stubs/upnp [-- --external-address 203.0.113.7] [--refuse 718]
using VelneVel.Stubs.Upnp;

string external = "203.0.113.7";
int? refuse = null;
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--external-address") external = args[i + 1];
    else if (args[i] == "--refuse") refuse = int.Parse(args[i + 1]);
}

await using var gateway = new UpnpGatewayStub(external) { Log = Console.WriteLine };
if (refuse is { } code) gateway.RefuseAddPortMapping = (code, "refused by the stand-in");
Console.WriteLine($"SSDP (M-SEARCH, unicast): {gateway.SsdpEndpoint}");
Console.WriteLine($"device description: {gateway.Location}");
Console.WriteLine($"reported external address: {external}");
Console.WriteLine("Ctrl+C to stop");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
