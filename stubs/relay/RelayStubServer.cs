// Stand-in for the real relay service, which can't be had here; written from the origin's
// calls (RelayWorkerClient, RelayBridge). Tunnels live in memory; tokens are signed with a key
// made at start. Surface:
//   POST /v2/enroll {targetDeviceID}                       -> 201 {tunnelID, enrollToken}
//   POST /v2/tunnels/{tunnelID}/tokens {scope, ttlSeconds?} with X-MacAsNas-Relay-Bridge-Authorization:
//        Bearer <enroll token (once, scope bridge) or bridge token (scope bridge or phone)>
//                                                          -> 200 {token, scope, tunnelID, targetDeviceID, issuedAt, expiresAt}
//   GET  /v2/tunnels/{tunnelID}/bridge?targetDeviceID=...  WebSocket for the origin's bridge (bridge token)
//   ANY  /v2/tunnels/{tunnelID}/origin/<origin path>        a phone request carried to the origin, with
//        X-MacAsNas-Relay-Authorization: Bearer <phone token>
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace VelneVel.Stubs.Relay;

public sealed class RelayStubServer : IAsyncDisposable
{
    public const string BridgeAuthorizationHeader = "X-MacAsNas-Relay-Bridge-Authorization";
    public const string PhoneAuthorizationHeader = "X-MacAsNas-Relay-Authorization";
    public const int MaxTtlSeconds = 604800;
    public const int DefaultPhoneTtlSeconds = 86400;
    public const int EnrollTtlSeconds = 86400;

    private sealed class Tunnel(string id, string target)
    {
        public string ID { get; } = id;
        public string TargetDeviceID { get; } = target;
        public bool EnrollUsed { get; set; }
        public StubBridge? Bridge { get; set; }
    }

    private readonly ConcurrentDictionary<string, Tunnel> _tunnels = new(StringComparer.Ordinal);
    private readonly StubTokens _tokens = new();
    private readonly Action<string>? _log;
    private WebApplication? _app;

    private RelayStubServer(Action<string>? log) => _log = log;

    public Uri BaseUrl { get; private set; } = null!;
    public static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(20);
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(60);

    /// <summary>Starts listening on url (port 0 picks a free port).</summary>
    public static async Task<RelayStubServer> StartAsync(string url = "http://127.0.0.1:0", Action<string>? log = null,
        CancellationToken cancellationToken = default)
    {
        var relay = new RelayStubServer(log);
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = [] });
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(url);
        var app = builder.Build();
        app.UseWebSockets();
        app.MapPost("/v2/enroll", relay.EnrollAsync);
        app.MapPost("/v2/tunnels/{tunnelID}/tokens", relay.TokensAsync);
        app.MapGet("/v2/tunnels/{tunnelID}/bridge", relay.BridgeAsync);
        app.Map("/v2/tunnels/{tunnelID}/origin/{**path}", relay.OriginAsync);
        await app.StartAsync(cancellationToken);
        relay._app = app;
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        relay.BaseUrl = new Uri(address.Replace("[::]", "127.0.0.1", StringComparison.Ordinal) + "/");
        return relay;
    }

    public Task WaitForShutdownAsync() => _app?.WaitForShutdownAsync() ?? Task.CompletedTask;

    public async ValueTask DisposeAsync()
    {
        foreach (var tunnel in _tunnels.Values) tunnel.Bridge?.Close();
        if (Interlocked.Exchange(ref _app, null) is not { } app) return;
        await app.StopAsync();
        await app.DisposeAsync();
    }

    private static async Task<JsonObject?> ReadObjectAsync(HttpContext context)
    {
        try { return (await JsonNode.ParseAsync(context.Request.Body)) as JsonObject; }
        catch (JsonException) { return null; }
    }

    private static StubClaims? Bearer(HttpContext context, string header, StubTokens tokens)
    {
        var value = context.Request.Headers[header].ToString();
        return value.StartsWith("Bearer ", StringComparison.Ordinal) ? tokens.Verify(value["Bearer ".Length..], DateTimeOffset.UtcNow) : null;
    }

    private async Task EnrollAsync(HttpContext context)
    {
        var body = await ReadObjectAsync(context);
        var target = body?["targetDeviceID"] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
        if (string.IsNullOrEmpty(target))
        {
            await StubBridge.Fail(context, 400, "invalid_target");
            return;
        }
        var tunnel = new Tunnel(StubTokens.NewID(), target);
        _tunnels[tunnel.ID] = tunnel;
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var enroll = _tokens.Mint(new StubClaims("enroll", tunnel.ID, target, now, now + EnrollTtlSeconds, StubTokens.NewID(12)));
        _log?.Invoke($"relay: enrolled tunnel {tunnel.ID} for {target}");
        await StubBridge.Json(context, 201, new JsonObject { ["tunnelID"] = tunnel.ID, ["enrollToken"] = enroll });
    }

    private async Task TokensAsync(HttpContext context, string tunnelID)
    {
        var credential = Bearer(context, BridgeAuthorizationHeader, _tokens);
        if (credential is null || credential.TunnelID != tunnelID || !_tunnels.TryGetValue(tunnelID, out var tunnel)
            || credential.Scope is not ("enroll" or "bridge"))
        {
            await StubBridge.Fail(context, 401, "invalid_credential");
            return;
        }
        var body = await ReadObjectAsync(context);
        var scope = body?["scope"] is JsonValue sv && sv.TryGetValue<string>(out var s) ? s : null;
        long? ttl = body?["ttlSeconds"] is JsonValue tv && tv.TryGetValue<long>(out var t) ? t : null;
        if (scope is not ("bridge" or "phone") || (body?["ttlSeconds"] is not null && ttl is null) || ttl is < 60 or > MaxTtlSeconds)
        {
            await StubBridge.Fail(context, 400, "invalid_request");
            return;
        }
        if (credential.Scope == "enroll")
        {
            // The enrollment token mints the first bridge token, once.
            lock (tunnel)
            {
                if (scope != "bridge" || tunnel.EnrollUsed) scope = null;
                else tunnel.EnrollUsed = true;
            }
            if (scope is null)
            {
                await StubBridge.Fail(context, 401, "invalid_credential");
                return;
            }
        }
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var claims = new StubClaims(scope, tunnelID, tunnel.TargetDeviceID, now,
            now + (ttl ?? (scope == "phone" ? DefaultPhoneTtlSeconds : MaxTtlSeconds)), StubTokens.NewID(12));
        await StubBridge.Json(context, 200, new JsonObject
        {
            ["token"] = _tokens.Mint(claims), ["scope"] = claims.Scope, ["tunnelID"] = claims.TunnelID,
            ["targetDeviceID"] = claims.TargetDeviceID, ["issuedAt"] = claims.IssuedAt, ["expiresAt"] = claims.ExpiresAt,
        });
    }

    private async Task BridgeAsync(HttpContext context, string tunnelID)
    {
        var credential = Bearer(context, BridgeAuthorizationHeader, _tokens);
        if (credential is not { Scope: "bridge" } || credential.TunnelID != tunnelID || !_tunnels.TryGetValue(tunnelID, out var tunnel))
        {
            await StubBridge.Fail(context, 401, "invalid_credential");
            return;
        }
        if (context.Request.Query["targetDeviceID"].ToString() != tunnel.TargetDeviceID)
        {
            await StubBridge.Fail(context, 403, "wrong_target");
            return;
        }
        if (!context.WebSockets.IsWebSocketRequest)
        {
            await StubBridge.Fail(context, 400, "websocket_required");
            return;
        }
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        var bridge = new StubBridge(socket);
        StubBridge? previous;
        lock (tunnel) { previous = tunnel.Bridge; tunnel.Bridge = bridge; }
        previous?.Close(); // a new bridge replaces the old one
        _log?.Invoke($"relay: bridge connected to tunnel {tunnelID}");
        try { await bridge.RunAsync(PingInterval, context.RequestAborted); }
        finally
        {
            lock (tunnel) if (tunnel.Bridge == bridge) tunnel.Bridge = null;
            _log?.Invoke($"relay: bridge left tunnel {tunnelID}");
        }
    }

    private async Task OriginAsync(HttpContext context, string tunnelID)
    {
        var credential = Bearer(context, PhoneAuthorizationHeader, _tokens);
        if (credential is not { Scope: "phone" } || credential.TunnelID != tunnelID || !_tunnels.TryGetValue(tunnelID, out var tunnel))
        {
            await StubBridge.Fail(context, 401, "invalid_credential");
            return;
        }
        if (tunnel.Bridge is not { IsOpen: true } bridge)
        {
            await StubBridge.Fail(context, 503, "origin_offline");
            return;
        }
        // The origin sees the phone's own target after the tunnel prefix, as sent.
        var raw = context.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpRequestFeature>()!.RawTarget;
        var prefix = $"/v2/tunnels/{tunnelID}/origin";
        var target = raw.StartsWith(prefix + "/", StringComparison.Ordinal) ? raw[prefix.Length..] : "/" + context.Request.RouteValues["path"];
        byte[] body;
        try
        {
            using var buffer = new MemoryStream();
            await context.Request.Body.CopyToAsync(buffer, context.RequestAborted);
            body = buffer.ToArray();
        }
        catch (BadHttpRequestException)
        {
            await StubBridge.Fail(context, 413, "payload_too_large");
            return;
        }
        await bridge.ForwardAsync(context, target, body, RequestTimeout);
    }
}
