using System.Net.Http.Headers;
using VelneVel.Origin;
using VelneVel.Origin.Relay;
using VelneVel.Stubs.Relay;

namespace VelneVel.Tests.Relay;

/// <summary>The bridge between the stand-in relay and an origin that records what reaches it.</summary>
public sealed class RelayBridgeTests : IAsyncLifetime
{
    readonly string _temp = Directory.CreateTempSubdirectory("velnevel-relay-").FullName;
    /// <summary>
    /// The handler fills this list and may run on another thread than the test, so every add takes
    /// a lock on the list.
    /// </summary>
    readonly List<RelayedRequest> _reached = [];
    RelayStubServer _relay = null!;
    RelayCredentialManager _credentials = null!;
    RelayBridge _bridge = null!;

    public async Task InitializeAsync()
    {
        _relay = await RelayStubServer.StartAsync();
        _credentials = new RelayCredentialManager(new StateDirectory(_temp), _relay.BaseUrl, "origin-1");
        // The reply includes an X-Internal header so the test can check that it is kept from the
        // phone.
        _bridge = new RelayBridge(_credentials, (request, _) =>
        {
            lock (_reached) _reached.Add(request);
            return Task.FromResult(new RelayedResponse(200, [new("Content-Type", "text/plain"), new("X-Internal", "no")],
                [.. request.Body, .. "!"u8]));
        }, "origin-1", new OriginRelayOptions { RelayUrl = _relay.BaseUrl });
        _bridge.Start();
        // The shared helper polls for up to about 30 s and fails the test if the bridge never
        // connects.
        await RelayEndToEndTests.WaitUntil(() => _bridge.IsConnected);
    }

    public async Task DisposeAsync()
    {
        await _bridge.DisposeAsync();
        _credentials.Dispose();
        await _relay.DisposeAsync();
        Directory.Delete(_temp, recursive: true);
    }

    /// <summary>
    /// Cases: small and empty bodies pass, a query string is carried, one byte over
    /// MaxRequestBodyBytes gets 413, and targets outside the expected prefix, with an unknown
    /// version segment, or with an encoded slash get 502.
    /// </summary>
    [Theory]
    [InlineData("macasnas/v3/hello", 5, 200)]
    [InlineData("macasnas/v3/hello?a=1", 0, 200)]
    [InlineData("macasnas/v3/hello", RelayBridge.MaxRequestBodyBytes + 1, 413)]
    [InlineData("etc/passwd", 0, 502)]
    [InlineData("macasnas/vx/hello", 0, 502)]
    [InlineData("macasnas/v3/a%2Fb", 0, 502)]
    public async Task BridgeCarriesValidRequestsAndRefusesInvalidTargetsAndLargeBodies(string path, int bodyBytes, int status)
    {
        // Phone credentials supply the tunnel ID that goes into the URL and the relay token sent
        // in the phone authorization header.
        var phone = await _credentials.PhoneCredentialsAsync();
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        var body = new byte[bodyBytes];
        Random.Shared.NextBytes(body);
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_relay.BaseUrl, $"v2/tunnels/{phone.TunnelID}/origin/{path}"))
        {
            Content = new ByteArrayContent(body) { Headers = { ContentType = new("application/octet-stream") } },
        };
        // This device credential sits in Authorization so the header check below can show it does
        // not reach the origin.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", "device-credential");
        request.Headers.Add(RelayStubServer.PhoneAuthorizationHeader, "Bearer " + phone.RelayToken);
        request.Headers.Add("X-MacAsNas-Sequence", "7");
        using var response = await http.SendAsync(request);
        var answer = await response.Content.ReadAsByteArrayAsync();

        Assert.Equal(status, (int)response.StatusCode);
        // A refused request must never reach the handler, and a 502 body carries the
        // invalid_request code.
        if (status != 200)
        {
            Assert.Empty(_reached);
            if (status == 502) Assert.Contains("invalid_request", System.Text.Encoding.UTF8.GetString(answer));
            return;
        }
        var reached = Assert.Single(_reached);
        // The raw target keeps the query, so the second case expects "/macasnas/v3/hello?a=1".
        Assert.Equal(("POST", "/" + path), (reached.Method, reached.RawTarget));
        Assert.Equal(body, reached.Body);
        // Only the origin's own headers cross, never the phone's Authorization.
        Assert.Equal(["content-type", "x-macasnas-sequence"], reached.Headers.Keys.Select(k => k.ToLowerInvariant()).Order());
        // The handler's echo comes back unchanged: the random body followed by the bytes of "!".
        Assert.Equal([.. body, .. "!"u8], answer);
        Assert.False(response.Headers.Contains("X-Internal"));
    }
}
