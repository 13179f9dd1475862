// Stand-in for the real relay service, which can't be had here. Not part of VelneVel.
// Run: dotnet run --project stubs/relay -- --urls http://127.0.0.1:PORT
namespace VelneVel.Stubs.Relay;

public static class Program
{
    public static async Task Main(string[] args)
    {
        var url = "http://127.0.0.1:8787";
        for (int i = 0; i + 1 < args.Length; i++)
            if (args[i] == "--urls") url = args[i + 1].Split(';')[0];
        await using var relay = await RelayStubServer.StartAsync(url, Console.WriteLine);
        Console.WriteLine($"relay stand-in listening on {relay.BaseUrl}");
        await relay.WaitForShutdownAsync();
    }
}
