// Runs the origin the way the tray does: an OriginHost over a state folder,
// serving the folders named on the command line, until Ctrl+C.
//
//   dotnet run --project examples/OriginHost -- [--state DIR] [--port N] [--bind ADDRESS] FOLDER...
using System.Net;
using VelneVel.Origin;

string? state = null;
int? port = null;
IPAddress? bind = null;
var folders = new List<string>();
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--state" when i + 1 < args.Length: state = args[++i]; break;
        case "--port" when i + 1 < args.Length: port = int.Parse(args[++i]); break;
        case "--bind" when i + 1 < args.Length: bind = IPAddress.Parse(args[++i]); break;
        default: folders.Add(Path.GetFullPath(args[i])); break;
    }
}
if (folders.Count == 0)
{
    Console.Error.WriteLine("usage: OriginHost [--state DIR] [--port N] [--bind ADDRESS] FOLDER...");
    return 2;
}

await using var host = new OriginHost(state, log: line => Console.WriteLine("origin: " + line), bind: bind);
await host.UpdateSettingsAsync(s => s with { Folders = folders, Port = port ?? s.Port });
await host.StartAsync();

var status = host.Status()!;
var invite = host.CreatePairingInvite();
Console.WriteLine($"state folder: {host.StateDirectory}");
Console.WriteLine($"serving {string.Join(", ", status.Roots)} on port {status.Port}");
Console.WriteLine($"certificate SHA-256: {status.CertificateSha256Hex}");
Console.WriteLine($"pairing text (valid until {DateTimeOffset.FromUnixTimeSeconds(invite.ExpiresAtUnix):u}):");
Console.WriteLine(invite.QrText);
Console.WriteLine("Ctrl+C stops the origin.");

await host.Server!.WaitForShutdownAsync();
return 0;
