using System.Net;
using VelneVel.Origin;
using VelneVel.Origin.Relay;
using VelneVel.Protocol.Json;
using VelneVel.Protocol.V3;
using VelneVel.Stubs.Relay;
using VelneVel.Tests.Origin;

namespace VelneVel.Tests.Relay;

/// <summary>An origin whose settings turn the relay on, against the stand-in relay, and a phone
/// that pairs on the LAN, fetches its relay credentials, then reaches the origin through the relay.</summary>
public sealed class RelayEndToEndTests : IAsyncLifetime
{
    readonly string _temp = Directory.CreateTempSubdirectory("velnevel-relay-").FullName;
    RelayStubServer _relay = null!;
    OriginHost _host = null!;

    /// <summary>
    /// Polls every 50 ms for up to 600 tries, about 30 s, then asserts the condition, so a timeout
    /// fails the test instead of letting it run on.
    /// </summary>
    internal static async Task WaitUntil(Func<bool> condition)
    {
        for (int i = 0; i < 600 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    public async Task InitializeAsync()
    {
        var root = Directory.CreateDirectory(Path.Combine(_temp, "share")).FullName;
        File.WriteAllText(Path.Combine(root, "a.txt"), "relayed");
        _relay = await RelayStubServer.StartAsync();
        _host = new OriginHost(Path.Combine(_temp, "state"), bind: IPAddress.Loopback);
        // Port 0 lets the system choose a free port, and the relay URL is stored as its absolute
        // text form.
        await _host.UpdateSettingsAsync(s => s with
            { Folders = [root], Port = 0, RelayEnabled = true, RelayUrl = _relay.BaseUrl.AbsoluteUri });
        await _host.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await _host.DisposeAsync();
        await _relay.DisposeAsync();
        Directory.Delete(_temp, recursive: true);
    }

    [Fact]
    public async Task OriginEnrollsConnectsAndAnswersThroughTheRelayAsItDoesDirectly()
    {
        // Pairing waits until the host reports its relay as connected, because the tunnel ID is
        // read from that status.
        await WaitUntil(() => _host.Status()!.Relay.State == RelayState.Connected);
        var status = _host.Status()!;

        using var phone = new Phone(_host.CreatePairingInvite().QrText);
        Assert.Equal((200, (string?)null), await phone.PairAsync());
        var reply = await phone.SendAsync("GET", RelayPhoneCredentials.Path);
        Assert.Equal(200, reply.Status);
        var credentials = Phone.Json(reply.Body);
        // The credentials must name this host's tunnel and device, and the relay base URL without
        // its trailing slash.
        Assert.Equal((status.Relay.TunnelID, status.DeviceID, _relay.BaseUrl.AbsoluteUri.TrimEnd('/')),
            (JsonRead.Str(credentials, "tunnelID"), JsonRead.Str(credentials, "targetDeviceID"), JsonRead.Str(credentials, "relayBaseURL")));

        var hello = new V3HelloRequest(1, "test").ToJson();
        var direct = await phone.V3Async(V3Route.Hello, hello, V3HelloResponse.FromJson);
        // Setting Relay sends the phone's later requests to the tunnel's origin path, authorized
        // with the fetched relay token.
        phone.Relay = (new Uri(_relay.BaseUrl, $"v2/tunnels/{status.Relay.TunnelID}/origin/"), JsonRead.Str(credentials, "relayToken"));
        var relayed = await phone.V3Async(V3Route.Hello, hello, V3HelloResponse.FromJson);
        // Relayed and direct answers must list the same roots, compared by ID and display name.
        Assert.Equal(direct.Roots.Select(r => (r.RootItemID, r.DisplayName)), relayed.Roots.Select(r => (r.RootItemID, r.DisplayName)));
    }
}
