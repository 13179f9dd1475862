// Stand-in for a home router (UPnP internet gateway device on loopback): runs UpnpGatewayStub until Ctrl+C.
// Usage: dotnet run --project stubs/upnp [-- --refuse 718]
using VelneVel.Stubs.Upnp;

int? refuse = args is ["--refuse", var code] ? int.Parse(code) : null;

await using var gateway = new UpnpGatewayStub { Log = Console.WriteLine };
if (refuse is { } refused) gateway.RefuseAddPortMapping = (refused, "refused by the stand-in");
Console.WriteLine($"SSDP (M-SEARCH, unicast): {gateway.SsdpEndpoint}");
Console.WriteLine($"device description: {gateway.Location}");
Console.WriteLine($"reported external address: {gateway.ExternalAddress}");
Console.WriteLine("Ctrl+C to stop");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
