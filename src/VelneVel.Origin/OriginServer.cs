/*
 * Runs the origin's HTTPS listener and its relay entry point, and sends both through one pipeline:
 * ProcessAsync routes a Request, then Seal encrypts successful direct-transport answers for the
 * paired device and, for envelope v2, signs them. The constructor builds the shared state from one
 * StateDirectory: identity, device registry, replay guard, item index, and the writer and v3
 * dispatcher that both work on that same index. StartAsync must finish before anything reads Port,
 * because the real port is only known once Kestrel has started; relay and UPnP start after that
 * and are torn down first in DisposeAsync. Routing answers pairing and legacy paths before any
 * authorization, gives v3 paths their own authorization and 426 rules, and requires a signed
 * direct-transport request from an active paired device for the status, endpoints, content and
 * mutation routes.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Runtime.InteropServices;
using VelneVel.Index;
using VelneVel.Origin.Relay;
using VelneVel.Protocol;
using VelneVel.Protocol.Crypto;
using VelneVel.Protocol.Json;
using VelneVel.Protocol.Pairing;
using VelneVel.Protocol.V3;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace VelneVel.Origin;

/// <summary>The origin's HTTPS surface: HTTP/1.1 only, 2 MiB request bodies.
/// Pairing answers without prior authorization; everything else requires
/// valid pairing headers. v3 calls must travel in the encrypted direct
/// transport, whose responses are sealed and, for envelope v2, signed by
/// the origin.</summary>
public sealed class OriginServer : IAsyncDisposable
{
    public const string StatusPath = "/macasnas/v2/status";
    public const string EndpointsPath = "/macasnas/v2/endpoints";
    /// <summary>
    /// Content and item routes carry a percent-encoded item ID after these prefixes (and, for
    /// content, before the suffix); ContentItemID and ItemPathID cut it out and unescape it.
    /// </summary>
    private const string ContentPrefix = "/macasnas/v1/files/";
    private const string ContentSuffix = "/content";
    private const string ItemPrefix = "/macasnas/v1/items/";
    /// <summary>
    /// Enforced in three places: by Kestrel's request limit, by ReadBodyAsync's own loop, and by
    /// HandleRelayedAsync for tunnel bodies that never pass through Kestrel.
    /// </summary>
    public const int MaxBodyBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Caps one content response; a larger file or range is clipped to this many bytes and answered
    /// 206, so the client fetches the rest with further ranges.
    /// </summary>
    public const int MaxContentResponseBytes = 16 * 1024 * 1024;

    private readonly OriginOptions _options;
    public OriginIdentity Identity { get; }
    public ItemIndex Index { get; }
    public DeviceRegistry Registry { get; }
    public PairingCoordinator Pairing { get; }
    public OriginWriter Writer { get; }
    public int Port { get; private set; }
    private readonly V3Dispatcher _dispatcher;
    /// <summary>
    /// File name, inside the state directory, that is handed to the replay guard.
    /// </summary>
    public const string ReplayStateFile = "paired-request-replay";
    private readonly ReplayGuard _replayGuard;
    private readonly StateDirectory _state;
    /// <summary>
    /// Relay and UPnP members stay null unless the matching option is set, and every reader of them
    /// checks for null.
    /// </summary>
    private RelayCredentialManager? _relayCredentials;
    private RelayBridge? _relayBridge;
    private UpnpPortMapper? _upnp;
    /// <summary>
    /// Set only after StartAsync has started the app; WaitForShutdownAsync and DisposeAsync treat
    /// null as not started.
    /// </summary>
    private WebApplication? _app;
    private IndexWatcher? _watcher;

    /// <summary>
    /// Loads or creates the identity first because the pairing coordinator needs it, then builds
    /// the registry, replay guard and index over the same state directory; the index is created
    /// here but not scanned until StartAsync.
    /// </summary>
    private OriginServer(OriginOptions options)
    {
        _options = options;
        var state = _state = new StateDirectory(options.StateDirectory);
        Identity = OriginIdentity.LoadOrCreate(state, SecretProtector.Current, options.DisplayName);
        Registry = new DeviceRegistry(state);
        _replayGuard = new ReplayGuard(100_000, state.File(ReplayStateFile));
        Index = new ItemIndex(new IndexOptions { Roots = options.Roots, StateDirectory = state.Path });
        Pairing = new PairingCoordinator(Identity, Registry, log: options.Log);
        // Trash falls back from the option to the Windows recycle bin on Windows, otherwise to
        // IOriginTrash.Current; disk space likewise falls back to IDiskSpace.Current.
        Writer = new OriginWriter(Index, state.File("uploads"),
            options.Trash ?? (OperatingSystem.IsWindows() ? new WindowsRecycleBin(options.Log) : IOriginTrash.Current), options.DiskSpace ?? IDiskSpace.Current);
        _dispatcher = new V3Dispatcher(Index, Writer);
    }

    /// <summary>
    /// Order matters: the index rescan returns before Kestrel starts listening, and relay and UPnP
    /// are started only after the real port has been read back.
    /// </summary>
    public static async Task<OriginServer> StartAsync(OriginOptions options, CancellationToken cancellationToken = default)
    {
        var server = new OriginServer(options);
        var scan = server.Index.Rescan();
        options.Log?.Invoke($"index ready: {scan.Created} new, {scan.Updated} updated, {scan.Moved} moved, {scan.Deleted} deleted");
        // The watcher exists only when Watch is set; DisposeAsync disposes it if present.
        if (options.Watch) server._watcher = new IndexWatcher(server.Index, rescanPeriod: options.RescanPeriod, log: options.Log);

        // Empty Args keeps the process command line out of the host configuration, and clearing
        // the providers leaves the framework with no log output, so the server reports only
        // through options.Log.
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = [] });
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.AddServerHeader = false;
            k.Limits.MaxRequestBodySize = MaxBodyBytes;
            k.Listen(options.Bind, options.Port, listen =>
            {
                // HTTP/1.1 only, over TLS with the identity's certificate, whose fingerprint
                // StatusJson reports as tlsCertificateSHA256.
                listen.Protocols = HttpProtocols.Http1;
                listen.UseHttps(server.Identity.Certificate);
            });
        });

        var app = builder.Build();
        // Every request, whatever its path, goes to HandleAsync; there is no ASP.NET endpoint
        // routing.
        app.Run(server.HandleAsync);
        await app.StartAsync(cancellationToken);
        server._app = app;
        // ":0" binds ephemeral; Kestrel resolves the real port on StartAsync.
        var address = app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
            .Features.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>()!.Addresses.First();
        server.Port = new Uri(address.Replace("*", "localhost", StringComparison.Ordinal)
            .Replace("[::]", "localhost", StringComparison.Ordinal)).Port;

        // Relay and UPnP start once the origin is listening.
        if (options.Relay is { } relay)
        {
            // The bridge uses the credential manager and feeds tunnel requests into
            // HandleRelayedAsync, so relayed traffic goes through the same pipeline as direct
            // traffic.
            server._relayCredentials = new RelayCredentialManager(
                server._state, relay.RelayUrl, server.Identity.DeviceID, relay.HttpHandler, log: options.Log);
            server._relayBridge = new RelayBridge(
                server._relayCredentials, server.HandleRelayedAsync, server.Identity.DeviceID, relay, options.Log);
            server._relayBridge.Start();
        }
        if (options.Upnp is { } upnpOptions)
        {
            // The mapper needs the resolved port, which is why it is built only after the app has
            // started; its public endpoint later joins InviteEndpoints.
            server._upnp = new UpnpPortMapper(server.Port, upnpOptions, log: options.Log);
            server._upnp.Start();
        }
        return server;
    }

    /// <summary>Endpoints an invitation can carry. Loopback binds only get
    /// the loopback itself — offering a concrete LAN IP for a 127.0.0.1
    /// listener would let pairing "succeed" against a port nothing listens on.</summary>
    public List<PairingEndpoint> InviteEndpoints()
    {
        List<PairingEndpoint> endpoints;
        if (IPAddress.IsLoopback(_options.Bind))
        {
            var host = _options.Bind.Equals(IPAddress.IPv6Loopback) ? "[::1]" : "127.0.0.1";
            endpoints = [new(EndpointKind.Lan, $"https://{host}:{Port}")];
        }
        else endpoints = PairingCoordinator.LanEndpoints(Port);
        // Configured public URLs are appended as given, and the UPnP endpoint is added only when
        // no endpoint already listed has exactly that URL.
        endpoints.AddRange(_options.PublicEndpoints.Select(u => new PairingEndpoint(EndpointKind.Public, u)));
        var mapped = _upnp?.PublicEndpoint;
        if (mapped is not null && endpoints.All(e => e.Url != mapped))
            endpoints.Add(new PairingEndpoint(EndpointKind.Public, mapped));
        // Keeps the list non-empty when LanEndpoints returns nothing and there is no public URL,
        // falling back to the IPv4 loopback.
        if (endpoints.Count == 0) endpoints.Add(new PairingEndpoint(EndpointKind.Lan, $"https://127.0.0.1:{Port}"));
        return endpoints;
    }

    /// <summary>
    /// The endpoint list is rebuilt for each invitation, so a UPnP mapping obtained after start
    /// appears in invitations issued after it.
    /// </summary>
    public IssuedInvitation IssueInvitation() => Pairing.Issue(InviteEndpoints());

    /// <summary>
    /// Without a relay, reports the Off state with null details instead of returning null.
    /// </summary>
    public RelayStatus RelayStatus => _relayBridge?.Status ?? new RelayStatus(RelayState.Off, null, null, null);

    public RelayCredentialManager? RelayCredentials => _relayCredentials;

    public UpnpStatus UpnpStatus => _upnp?.Status ?? new UpnpStatus(UpnpState.Off, null, null, null, null, null);

    public OriginStatus Status()
    {
        var v3 = Index.CurrentStatus();
        var selected = _options.Roots.Select(r => r.Path).ToList();
        // Active devices are registry records with no RevokedAt; revoked records are still stored
        // but are not counted.
        var active = Registry.All().Count(d => d.RevokedAt is null);
        return new OriginStatus(Identity.DeviceID, Identity.DisplayName, Port, Identity.CertificateSha256Hex, selected,
            Index.InitialScanDone, v3.ItemCount, active, DiskLow, RelayStatus, UpnpStatus);
    }

    public bool DiskLow
    {
        get
        {
            var disk = _options.DiskSpace ?? IDiskSpace.Current;
            // True when any selected root has known free space below the threshold; a root whose
            // free space reads as null never triggers it. Recomputed on every read.
            return _options.Roots.Any(r => disk.FreeBytes(r.Path) is { } free && free < _options.DiskLowThresholdBytes);
        }
    }

    public Task WaitForShutdownAsync(CancellationToken token = default) =>
        _app?.WaitForShutdownAsync(token) ?? Task.CompletedTask;

    /// <summary>
    /// Stops the inbound sources first: the relay bridge before the credential manager it uses,
    /// then UPnP and the watcher, then the web app, and the index last because request handling
    /// uses it.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_relayBridge is not null) await _relayBridge.DisposeAsync();
        if (_upnp is not null) await _upnp.DisposeAsync();
        _relayCredentials?.Dispose();
        _watcher?.Dispose();
        if (_app is not null)
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
        }
        Index.Dispose();
    }

    // -- direct entry -----------------------------------------------------------

    private async Task HandleAsync(HttpContext context)
    {
        // RawTarget is the path and query exactly as sent, undecoded; signatures and message
        // contexts are bound to it, so it is kept alongside the derived Path.
        var raw = context.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpRequestFeature>()!.RawTarget;
        var headers = new Dictionary<string, string>(StringComparer.Ordinal);
        // Header names are lowercased so Request.Header can look them up case-insensitively; for a
        // repeated header only the last value is kept, trimmed.
        foreach (var (name, values) in context.Request.Headers)
            headers[name.ToLowerInvariant()] = (values.LastOrDefault() ?? "").Trim();
        byte[]? body;
        try { body = await ReadBodyAsync(context.Request); }
        catch (InvalidDataException)
        {
            // An oversized body is answered with a plain 413 before any routing or authorization
            // runs.
            await WriteAsync(context, Response.Plain(413, "payload too large"), false);
            return;
        }
        // Path is the raw target up to the first '?', still percent-encoded; the route helpers
        // unescape the ID segment themselves.
        var request = new Request(
            context.Request.Method.ToUpperInvariant(), raw, raw.Split('?', 2)[0],
            headers, body, context.Request.IsHttps, context.Connection.RemoteIpAddress?.ToString());

        var response = await ProcessAsync(request);
        // Keep-alive is only advertised when the client sends X-MacAsNas-Keep-Alive: 1 and has not
        // asked to close the connection.
        await WriteAsync(context, response,
            request.Header("X-MacAsNas-Keep-Alive") == "1" && request.Header("connection").ToLowerInvariant() != "close");
    }

    private async Task<Response> ProcessAsync(Request request)
    {
        try
        {
            // Every routed response passes through Seal, which returns it unchanged for requests
            // that did not ask for direct transport.
            return Seal(request, await RouteAsync(request));
        }
        catch (Exception e)
        {
            // Only the exception type name is logged, never its message.
            _options.Log?.Invoke("request failed: " + e.GetType().Name);
            // A direct-transport request never gets a plaintext 5xx.
            return request.RequestsDirectTransport
                ? new Response(500, GenericErrorBody(500), "application/json")
                : Response.Plain(500, "internal error");
        }
    }

    // -- relay entry --------------------------------------------------------------

    /// <summary>An HTTP/1.1 request carried over the relay tunnel, answered
    /// through the same pipeline as a direct request.</summary>
    public async Task<RelayedResponse> HandleRelayedAsync(RelayedRequest relayed, CancellationToken cancellationToken)
    {
        // A tunnel body never meets Kestrel's limit, so the size check is repeated here and
        // answered before any routing.
        if (relayed.Body.Length > MaxBodyBytes)
            return new RelayedResponse(413, [new("Content-Type", "text/plain")], Enc.Utf8Bytes("payload too large"));
        var headers = relayed.Headers.ToDictionary(h => h.Key.ToLowerInvariant(), h => h.Value, StringComparer.Ordinal);
        // Relayed requests are marked as not HTTPS and get the fixed remote address "relay", and
        // both values reach Pairing.Handle. Header names are lowercased as in HandleAsync, but the
        // values are not trimmed.
        var request = new Request(relayed.Method, relayed.RawTarget, relayed.RawTarget.Split('?', 2)[0],
            headers, relayed.Body, IsHttps: false, "relay");
        var response = await ProcessAsync(request);
        // Content-Type goes first, followed by the response's own headers, so a sealed answer
        // carries the envelope content type that Seal chose.
        List<KeyValuePair<string, string>> responseHeaders = [new("Content-Type", response.ContentType)];
        responseHeaders.AddRange((response.Headers ?? []).Select(h => new KeyValuePair<string, string>(h.Item1, h.Item2)));
        return new RelayedResponse(response.Status, responseHeaders, response.Body);
    }

    // -- HTTP surface -----------------------------------------------------------

    private static async Task<byte[]?> ReadBodyAsync(HttpRequest request)
    {
        // Kestrel enforces MaxBodyBytes as well; this loop refuses an
        // oversized body on its own.
        using var buffer = new MemoryStream();
        // The size check runs after each chunk is appended, so a body of exactly MaxBodyBytes is
        // accepted and one byte more throws. An empty body yields an empty array, never null.
        var chunk = new byte[64 * 1024];
        int read;
        while ((read = await request.Body.ReadAsync(chunk)) > 0)
        {
            buffer.Write(chunk, 0, read);
            if (buffer.Length > MaxBodyBytes) throw new InvalidDataException("body too large");
        }
        return buffer.ToArray();
    }

    private static async Task WriteAsync(HttpContext context, Response response, bool keepAlive)
    {
        context.Response.StatusCode = response.Status;
        context.Response.ContentType = response.ContentType;
        foreach (var (name, value) in response.Headers ?? [])
            context.Response.Headers[name] = value;
        if (keepAlive) context.Response.Headers.Connection = "keep-alive";
        // Content-Length is always set from the complete in-memory body; responses are never
        // streamed.
        context.Response.ContentLength = response.Body.Length;
        await context.Response.Body.WriteAsync(response.Body);
    }

    private async Task<Response> RouteAsync(Request request)
    {
        // This is the only asynchronous route. It is served only to a request that Authorize
        // accepts with transport required; any other request on this path falls through to Route.
        if (request.Method == "GET" && request.Path == "/macasnas/v2/relay-credentials" &&
            Authorize(request, requireTransport: true) == Authorization.Authorized)
        {
            if (_relayCredentials is null) return Response.Plain(404, "relay is not configured\n");
            try
            {
                var credentials = await _relayCredentials.PhoneCredentialsAsync();
                return new Response(200, JsonWriter.Write(credentials.ToJson(), JsonWriteOptions.Canonical),
                    "application/json");
            }
            catch (Exception e) when (e is RelayWorkerException or HttpRequestException or TaskCanceledException or InvalidOperationException)
            {
                // Relay and network failures listed here map to 503; any other exception reaches
                // ProcessAsync and becomes a 500.
                return Response.Plain(503, "relay credentials unavailable\n");
            }
        }
        return Route(request);
    }

    private Response Route(Request request)
    {
        // Order of checks: pairing is answered without authorization, legacy routes get 426
        // without authorization, v3 paths go to V3 with its own checks, and only after that is
        // authorization required.
        if (request.Path == "/macasnas/v2/pair")
        {
            if (request.Method != "POST") return Response.Plain(405, "method not allowed");
            // Pairing.Handle decides the status and JSON body itself; the result still passes
            // through Seal, which only changes it when a direct-transport header was sent.
            var result = Pairing.Handle(request.Body, request.IsHttps, request.RemoteAddress);
            return new Response(result.Status, result.Body, "application/json");
        }
        // Pre-v3 routes are gone, not missing: a phone that still has them
        // must be told to update, not 404 into a dead end (protocol v3).
        if (IsLegacyGone(request.Method, request.Path)) return Response.Plain(426, "update the MacAsNas app");
        if (request.Path.StartsWith("/macasnas/v3/", StringComparison.Ordinal) || request.Path == "/macasnas/v3")
            return V3(request);
        // This Authorize call requires transport headers, so every request that passes is a
        // direct-transport request and its response goes through Seal; the plain-text failures
        // below therefore reach such clients as generic JSON, except 405.
        var authorization = Authorize(request);
        if (authorization == Authorization.Unauthorized) return Response.Plain(401, "unauthorized\n");
        if (authorization == Authorization.Replayed) return Response.Plain(401, "replayed request\n");

        if (request.Method == "GET" && request.Path == StatusPath)
            return new Response(200, StatusJson(), "application/json");
        if (request.Method == "GET" && request.Path == EndpointsPath)
            return new Response(200, EndpointsJson(), "application/json");
        // Once a path matches the content pattern, any method other than GET is answered 405
        // rather than 404.
        if (ContentItemID(request.Path) is { } id)
        {
            if (request.Method != "GET") return Response.Plain(405, "method not allowed");
            return Content(id, request);
        }
        // Only PATCH and DELETE reach item mutation; any other method on an item path falls
        // through to 404.
        if (request.Method is "PATCH" or "DELETE" && ItemPathID(request.Path) is { } mutationID)
            return ItemMutation(request, mutationID);
        return Response.Plain(404, "not found\n");
    }

    /// <summary>v3 endpoints: every call must be an authorized POST whose body
    /// travels as an envelope-v2 direct-transport message; anything else is
    /// answered with 426.</summary>
    private Response V3(Request request)
    {
        // requireTransport is false, so a signed request without transport headers still counts as
        // authorized and is then told to upgrade with 426 instead of being refused with 401.
        var authorization = Authorize(request, requireTransport: false);
        bool authorized = authorization != Authorization.Unauthorized;
        bool replayed = authorization == Authorization.Replayed;
        byte[]? envelope = null;
        // The body is decrypted only for an authorized, non-replayed direct-transport request that
        // has content; a failed decrypt leaves envelope null, which ends in 426.
        if (authorized && !replayed && request.RequestsDirectTransport && request.Body.Length > 0)
            envelope = OpenRequestBody(request);
        // For an unknown v3 target the authorization checks still come before 404, so an
        // unauthenticated caller gets 401 whether or not the target exists.
        if (V3Routes.FromTarget(request.RawTarget) is not { } route)
        {
            if (!authorized) return Response.Plain(401, "unauthorized");
            if (replayed) return Response.Plain(401, "replayed request");
            return Response.Plain(404, "not found");
        }
        if (!authorized) return Response.Plain(401, "unauthorized");
        if (replayed) return Response.Plain(401, "replayed request");
        // 426 covers every request that is not an opened envelope-v2 direct-transport message,
        // including one with an empty body; the method is checked only after that.
        if (!request.RequestsDirectTransport || envelope is null || !request.RequestsEnvelopeV2)
            return Response.Plain(426, "upgrade required");
        if (request.Method != "POST") return Response.Plain(405, "method not allowed");
        // The dispatcher receives the sender's device ID, and the disk-low flag is passed only for
        // routes that are not reads, so read routes are never flagged as disk-low.
        return new Response(200,
            _dispatcher.Respond(route, envelope, request.Transport()!.Value.DeviceID,
                !V3Routes.IsRead(route) && DiskLow), "application/json");
    }

    /// <summary>Decrypt a direct-transport request body for the paired
    /// session; <see cref="MessageContext"/> binds method and target so
    /// neither is mutable in transit. Null = fail closed.</summary>
    private byte[]? OpenRequestBody(Request request)
    {
        // Needs both a live session and parsable transport headers. Any decode or crypto failure
        // below returns null instead of throwing, and callers turn that null into 426 or 400.
        if (Session(request) is not { } device || request.Transport() is not { } t) return null;
        try
        {
            // An unrecognized content type falls back to the enum's default value instead of
            // failing here.
            var encoding = EnvelopeEncodings.FromContentType(request.Header("content-type")).GetValueOrDefault();
            var message = DirectTransportCrypto.Decode(request.Body, encoding);
            return DirectTransportCrypto.Open(message, Identity.AgreementPrivateKey, device.SessionID,
                expectedSender: device.DeviceID, expectedRecipient: Identity.DeviceID,
                new MessageContext(request.Method, request.RawTarget, "application/octet-stream", t.Sequence));
        }
        catch (Exception e) when (e is DirectTransportException or System.Security.Cryptography.CryptographicException or FormatException)
        {
            return null;
        }
    }

    // -- transport encode per request ---------------------------------------------

    /// <summary>Seal a direct-transport response. Envelope-v2 clients get the
    /// envelope signed by the origin as well. Non-direct-transport responses
    /// pass through.</summary>
    private Response Seal(Request request, Response response)
    {
        // Only 2xx answers are encrypted; the block below decides what a failed direct-transport
        // answer looks like.
        if (!request.RequestsDirectTransport) return response;
        // Failure bodies on the direct path never echo request input: 401,
        // 405 and 426 pass through as they are, every other failure becomes
        // a fixed generic JSON error.
        if (response.Status is < 200 or >= 300)
            return response.Status is 401 or 405 or 426
                ? response
                : new Response(response.Status, GenericErrorBody(response.Status), "application/json");
        // A 2xx answer whose session is missing, rotated or revoked, or whose envelope is
        // addressed to another recipient, becomes a generic 400 instead of going out unencrypted.
        if (Session(request) is not { } device || request.Transport() is not { } t)
            return new Response(400, GenericErrorBody(400), "application/json");
        // Encrypted to the device's response key under its current session, with the response
        // content type and the request sequence in the context.
        var message = DirectTransportCrypto.Seal(response.Body, device.SessionID, sender: Identity.DeviceID,
            recipient: device.DeviceID, recipientPublicKey: device.ResponseKey,
            new MessageContext(request.Method, request.RawTarget, response.ContentType, t.Sequence));
        if (request.RequestsEnvelopeV2)
        {
            // Envelope v2 signs a binding of the original request (method, target, sequence, raw
            // body, headers and transport IDs) together with the status, Content-Range and ETag of
            // the response.
            var binding = RequestBinding.Create(request.Method, request.RawTarget, t.Sequence, request.Body,
                request.Headers, t.SessionID, t.DeviceID, t.RecipientDeviceID);
            var metadata = ResponseMetadata.Create(response.Status,
                response.Header("Content-Range"), response.Header("ETag"));
            message = ResponseAuth.Sign(message, binding, metadata, Identity.IdentityPrivateKey);
        }
        // The record copy keeps status and headers and replaces only the body and content type
        // with the encoded envelope, in the encoding the client asked for.
        return response with
        {
            Body = DirectTransportCrypto.Encode(message, request.Encoding),
            ContentType = EnvelopeEncodings.ContentType(request.Encoding),
        };
    }

    /// <summary>Sanitized JSON error body for a failed direct-transport
    /// response: fixed vocabulary, no request input, no RawTarget, no ID.</summary>
    private static byte[] GenericErrorBody(int status)
    {
        // Examples: 503 gives {"error":"unavailable"}, 507 falls into the 5xx arm and gives
        // internal_error, and an unlisted 4xx such as 410 gives error.
        string slug = status switch
        {
            400 => "bad_request", 403 => "forbidden", 404 => "not_found", 409 => "conflict",
            413 => "payload_too_large", 416 => "range_not_satisfiable", 429 => "too_many_requests",
            >= 500 and < 600 => status == 503 ? "unavailable" : "internal_error",
            _ => "error",
        };
        return Enc.Utf8Bytes($"{{\"error\":\"{slug}\"}}");
    }

    /// <summary>Relay section of the status document: whether the relay is
    /// configured and connected, with tunnel id, token expiry and last error
    /// when known.</summary>
    private JObject RelayStatusJson()
    {
        // Without a relay, both flags are still present and false; with a relay, the optional
        // fields appear only when they are known.
        if (_relayCredentials is null)
            return new JObject().Add("configured", false).Add("connected", false);
        var status = RelayStatus;
        return new JObject()
            .Add("configured", true)
            .Add("connected", status.State == RelayState.Connected)
            .AddIf("tunnelID", status.TunnelID)
            .AddIf("bridgeTokenExpiresAt", _relayCredentials.BridgeTokenExpiresAt is { } e
                ? Enc.Iso8601(DateTimeOffset.FromUnixTimeSeconds(e)) : null)
            .AddIf("lastError", status.LastError);
    }

    private JObject UpnpStatusJson()
    {
        var status = UpnpStatus;
        return new JObject()
            .Add("enabled", _upnp is not null)
            .Add("state", status.State.ToString().ToLowerInvariant())
            .AddIf("externalIP", status.ExternalAddress)
            .AddIf("externalPort", status.ExternalPort)
            .AddIf("publicEndpoint", status.PublicEndpoint)
            .AddIf("lastError", status.LastError);
    }

    /// <summary>Authenticated GET /macasnas/v2/endpoints — the current LAN and
    /// saved-public origin URLs the phone's reconnect controller tries before
    /// re-entering pairing.</summary>
    private byte[] EndpointsJson()
    {
        // Uses the same list as invitations, so a reconnecting phone sees the same loopback, LAN,
        // public and UPnP entries, stamped with the current Unix time in seconds.
        var endpoints = InviteEndpoints().Select(e => new JObject().Add("kind", e.KindRaw).Add("url", e.Url));
        return JsonWriter.Write(
            new JObject().Add("endpoints", new JArray(endpoints)).Add("generatedAt", DateTimeOffset.UtcNow.ToUnixTimeSeconds()),
            JsonWriteOptions.Canonical);
    }

    private byte[] StatusJson()
    {
        var v3 = Index.CurrentStatus();
        // Most capability and agent fields are constants. The values that change at run time are
        // the item and root counts, port, certificate fingerprint, identity key ID,
        // relayOriginBridge, diskLow, and the relay and UPnP sections.
        var root = new JObject()
            .Add("apiVersion", "v2")
            .Add("schemaVersion", 1L)
            .Add("status", "ok")
            .Add("itemCount", v3.ItemCount)
            .Add("selectedRootCount", _options.Roots.Count)
            .Add("transport", new JObject()
                .Add("httpEnabled", false)
                .Add("httpsPort", Port)
                .Add("httpsRunning", true)
                .Add("tlsCertificateSHA256", Identity.CertificateSha256Hex)
                .Add("requiresEncryptedTransport", true)
                .Add("macIdentityKeyID", Identity.IdentityKeyID))
            .Add("capabilities", new JObject()
                .Add("changesEndpoint", false)
                .Add("journalBackedChanges", true)
                .Add("rangeRequests", true)
                .Add("mutations", true)
                .Add("resumableUploads", false)
                .Add("pairedClientAuth", true)
                .Add("relayOriginBridge", _options.Relay is not null)
                .Add("diskSpaceGuard", true)
                .Add("sleepWakeStatus", false)
                .Add("envelopeV2", true)
                .Add("requestLog", false)
                .Add("lazyEnumeration", 1L))
            .Add("diskLow", DiskLow)
            .Add("relay", RelayStatusJson())
            .Add("upnp", UpnpStatusJson())
            .Add("agent", new JObject().Add("version", "0.2.0-p1").Add("build", "velnevel-windows-origin"))
            .Add("origin", new JObject()
                .Add("platform", OperatingSystem.IsWindows() ? "windows" : "dotnet")
                .Add("readOnly", false));
        return JsonWriter.Write(root, JsonWriteOptions.SortedEscapingSlashes);
    }

    // -- item mutations -----------------------------------------------------------

    private static string? ItemPathID(string path)
    {
        // Everything after the prefix must unescape to one non-empty segment; an encoded slash
        // such as a%2Fb decodes to a/b and is refused.
        if (!path.StartsWith(ItemPrefix, StringComparison.Ordinal)) return null;
        string id;
        try { id = Uri.UnescapeDataString(path[ItemPrefix.Length..]); }
        catch (UriFormatException) { return null; }
        return id.Length > 0 && !id.Contains('/') ? id : null;
    }

    /// <summary>PATCH renames or moves an item, DELETE removes it. The
    /// response names the authorizing device when the request carried
    /// one.</summary>
    private Response ItemMutation(Request request, string itemID)
    {
        var body = request.Body;
        // A body that is present is decrypted first and a failed open answers 400; an empty body
        // is passed on as it is.
        if (request.RequestsDirectTransport && request.Body.Length > 0)
        {
            if (OpenRequestBody(request) is not { } opened) return Response.Plain(400, "bad request\n");
            body = opened;
        }
        // The sender ID from the transport headers; the authorizedDeviceID field is left out when
        // there is none.
        var actor = request.Transport()?.DeviceID;
        var now = Enc.Iso8601(DateTimeOffset.UtcNow);
        try
        {
            JObject payload;
            if (request.Method == "PATCH")
            {
                string parentID, name;
                try { var o = JsonRead.Object(JsonRead.Parse(body)); parentID = JsonRead.Str(o, "parentID"); name = JsonRead.Str(o, "name"); }
                catch (Exception e) when (e is System.Text.Json.JsonException or JsonShapeException) { return Response.Plain(400, "invalid json body\n"); }
                // An empty parentID is answered as a missing parent before the writer is called.
                if (parentID.Length == 0) return Response.Plain(404, "parent not found\n");
                // The writer returns the name it actually used, and that name, not the requested
                // one, is what the response reports.
                var (movedName, effect) = Writer.Move(itemID, parentID, name);
                payload = new JObject().Add("status", "moved").Add("itemID", itemID).Add("parentID", parentID)
                    .Add("name", movedName).Add("updatedAt", now).AddIf("authorizedDeviceID", actor)
                    .AddIf("effect", effect?.ToJson());
            }
            else
            {
                // Delete always reports a disposition and an effect, while PATCH adds its effect
                // only when the writer returned one.
                var (disposition, effect) = Writer.Delete(itemID);
                payload = new JObject().Add("status", "deleted").Add("itemID", itemID).Add("deletedAt", now)
                    .AddIf("authorizedDeviceID", actor).Add("disposition", disposition).Add("effect", effect.ToJson());
            }
            return new Response(200, JsonWriter.Write(payload, JsonWriteOptions.Canonical), "application/json");
        }
        catch (V3Error e) { return e.Code switch
        {
            V3ErrorCode.NotFound => Response.Plain(404, "item not found\n"),
            V3ErrorCode.NameExists => Response.Plain(409, "item already exists\n"),
            V3ErrorCode.DiskLow => Response.Plain(507, "disk space is low\n"),
            V3ErrorCode.RootUnavailable => Response.Plain(503, "index unavailable\n"),
            _ => Response.Plain(400, "request refused by the index\n"),
        }; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _options.Log?.Invoke("item mutation failed: " + e.GetType().Name);
            return Response.Plain(500, "internal error\n");
        }
    }

    private static string? ContentItemID(string path)
    {
        // The on-wire route remains /macasnas/v1/files/{id}/content (frozen).
        if (!path.StartsWith(ContentPrefix, StringComparison.Ordinal) ||
            !path.EndsWith(ContentSuffix, StringComparison.Ordinal)) return null;
        // For /macasnas/v1/files/abc%20d/content the encoded part is abc%20d and the returned ID
        // is "abc d".
        var encoded = path[ContentPrefix.Length..^ContentSuffix.Length];
        string id;
        try { id = Uri.UnescapeDataString(encoded); }
        catch (UriFormatException) { return null; }
        return id.Length > 0 && !id.Contains('/') ? id : null;
    }

    /// <summary>Serve one content body: ranged or whole, bounded per response,
    /// with a weak validator so a phone cache can revalidate. Missing or
    /// unservable items answer 404.</summary>
    private Response Content(string itemID, Request request)
    {
        (V3ItemRecord item, string path, string root) located;
        // An unknown ID, an item that is not a file, and a path that fails IsServable all get the
        // same 404.
        try { located = Index.Locate(itemID); }
        catch (V3Error) { return Response.Plain(404, "not found\n"); }
        if (located.item.Kind != V3ItemKind.File || !IsServable(located.path, located.root))
            return Response.Plain(404, "not found\n");

        var info = new FileInfo(located.path);
        long length = info.Length;
        // The validator combines size and last-write second: a 1000-byte file last written at Unix
        // second 1234 gets "weak-v1:1000:1234".
        var etag = $"\"weak-v1:{length}:{new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero).ToUnixTimeSeconds()}\"";

        var headers = new List<(string, string)> { ("Accept-Ranges", "bytes"), ("ETag", etag) };
        (long from, long to)? range = null;
        var rangeHeader = request.Header("range");
        if (rangeHeader.Length > 0)
        {
            // An If-Range that does not match the current validator answers
            // the whole representation instead of the range.
            if (request.Header("if-range").Length == 0 || request.Header("if-range") == etag)
            {
                if (ParseRange(rangeHeader, length) is not { } parsed)
                {
                    headers.Add(("Content-Range", $"bytes */{length}"));
                    return new Response(416, [], "application/octet-stream", headers);
                }
                range = parsed;
            }
        }
        // A whole-file request over the cap becomes a range from zero, so it is clipped and
        // answered 206: a 40 MiB file with no Range header returns bytes 0-16777215/41943040.
        if (range is null && length > MaxContentResponseBytes) range = (0, length);
        if (range is { } r)
        {
            // Range ends are exclusive here, while Content-Range prints the inclusive last byte,
            // hence the minus one.
            range = (r.from, Math.Min(r.to, r.from + MaxContentResponseBytes));
            headers.Add(("Content-Range", $"bytes {range.Value.from}-{range.Value.to - 1}/{length}"));
        }

        // Shared read: other writers may hold the file open.
        try
        {
            using var stream = new FileStream(located.path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            long offset = range?.from ?? 0;
            // The whole slice is read into memory; if the file shrank after it was measured,
            // ReadExactly throws an end-of-stream IOException and the answer is 403.
            long count = (range?.to ?? length) - offset;
            stream.Seek(offset, SeekOrigin.Begin);
            var buffer = new byte[count];
            stream.ReadExactly(buffer);
            return new Response(range is null ? 200 : 206, buffer, "application/octet-stream", headers);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // I/O and permission failures both become 403, which on the direct path Seal turns
            // into a generic forbidden error.
            return Response.Plain(403, "forbidden\n");
        }
    }

    /// <summary>Re-validate at serve time: the catalog may lag the disk, and a
    /// symlink or junction swapped in after the stat must not escape the root.
    /// Every path component down to the item is checked, not just the last.</summary>
    private static bool IsServable(string path, string rootPath)
    {
        var full = Path.GetFullPath(path);
        var root = Path.GetFullPath(rootPath).TrimEnd(Path.DirectorySeparatorChar);
        // The root is compared with a trailing separator so that a sibling such as C:\Data2 does
        // not count as inside C:\Data.
        if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal)) return false;
        var cursor = root;
        // Each component from the root down is rebuilt and checked, so a link anywhere on the way,
        // not only at the file itself, makes the item unservable.
        foreach (var component in full[(root.Length + 1)..].Split(Path.DirectorySeparatorChar))
        {
            cursor = Path.Combine(cursor, component);
            // File.Exists picks the info type; a component that is neither a file nor a directory
            // ends up as a non-existent DirectoryInfo and fails the check.
            FileSystemInfo info = File.Exists(cursor) ? new FileInfo(cursor) : new DirectoryInfo(cursor);
            if (!info.Exists || info.LinkTarget is not null ||
                (info.Attributes & FileAttributes.ReparsePoint) != 0) return false;
        }
        // The final check requires a file, so a path that now names a directory is refused.
        return File.Exists(full);
    }

    /// <summary>Result: (from, to) exclusive byte range, or null when
    /// unsatisfiable or unsupported. Multiple ranges are unsupported — a
    /// mobile client issues single-range reads.</summary>
    private static (long from, long to)? ParseRange(string value, long size)
    {
        // For size 1000: bytes=-500 gives (500,1000), bytes=200- gives (200,1000), bytes=900-5000
        // is clamped to (900,1000), and bytes=1000- or bytes=5-2 gives null.
        if (!value.StartsWith("bytes=", StringComparison.Ordinal) || value.Contains(',')) return null;
        var parts = value["bytes=".Length..].Split('-', 2);
        if (parts.Length != 2) return null;
        long from, to;
        if (parts[0].Length == 0)
        {
            // NumberStyles.None rejects signs and whitespace; a zero suffix or an empty file
            // counts as unsatisfiable.
            if (!long.TryParse(parts[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var suffix) ||
                suffix <= 0 || size <= 0) return null;
            from = Math.Max(0, size - suffix);
            to = size - 1;
        }
        else
        {
            if (!long.TryParse(parts[0], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out from) || from >= size) return null;
            if (parts[1].Length == 0) to = size - 1;
            else
            {
                if (!long.TryParse(parts[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var end) || end < from) return null;
                to = Math.Min(end, size - 1);
            }
        }
        // to is turned into an exclusive end for the caller.
        return from > to ? null : (from, to + 1);
    }

    // -- authorization ------------------------------------------------------------

    private enum Authorization { Authorized, Unauthorized, Replayed }

    /// <summary>Checks the request's signature against the active paired
    /// device named in its headers. A direct-transport request, or any
    /// request when transport is required, must also name that device as
    /// its sender.</summary>
    private Authorization Authorize(Request request, bool requireTransport = true)
    {
        // The cheap header checks run before the signature verification. With requireTransport
        // true, a request without direct-transport headers is always refused, because Transport()
        // is null without them.
        if (!request.HasSignature) return Authorization.Unauthorized;
        if (Registry.Active(request.Header("X-MacAsNas-Auth-Device-ID")) is not { } device)
            return Authorization.Unauthorized;
        if ((request.RequestsDirectTransport || requireTransport) &&
            (request.Transport() is not { } transport || transport.DeviceID != device.DeviceID))
            return Authorization.Unauthorized;
        try
        {
            // Verify receives the current time and the replay guard; a repeated request raises
            // ReplayedRequestException, which is reported as its own outcome so callers can answer
            // "replayed request".
            return PairedRequestAuth.Verify(request.Method, request.RawTarget, request.Body,
                request.Headers, device.DeviceID, device.SigningPublicKey, DateTimeOffset.UtcNow, _replayGuard) is not null
                ? Authorization.Authorized : Authorization.Unauthorized;
        }
        catch (ReplayedRequestException) { return Authorization.Replayed; }
        catch (Exception e) when (e is PairedRequestAuthException or System.Security.Cryptography.CryptographicException)
        { return Authorization.Unauthorized; }
    }

    /// <summary>The paired session named by a direct-transport request, or null
    /// when there is none, the session is gone or revoked, or the envelope's
    /// recipient was never this Origin.</summary>
    private DeviceRecord? Session(Request request)
    {
        if (request.Transport() is not { } transport) return null;
        if (Registry.Active(transport.DeviceID) is not { } device) return null;
        // The session must equal the registry's current session ID, so an older session stops
        // working, and the envelope must name this origin as its recipient.
        if (transport.SessionID != device.SessionID) return null;
        if (transport.RecipientDeviceID != Identity.DeviceID) return null;
        return device;
    }

    /// <summary>The pre-v3 surface is gone, not missing (protocol v3): its
    /// routes answer 426 so an old phone is told to update.</summary>
    private static bool IsLegacyGone(string method, string path) =>
        (method == "GET" && path is "/macasnas/v1/snapshot" or "/macasnas/v2/changes") ||
        (method == "POST" && path == "/macasnas/v1/snapshot/refresh") ||
        path.Split('/') is ["", "macasnas", "v1", "items", _, "children", _, ..];

    /// <summary>
    /// Header keys are lowercase from both entry points, which Header and HasSignature rely on.
    /// </summary>
    private sealed record Request(string Method, string RawTarget, string Path,
        Dictionary<string, string> Headers, byte[]? Body, bool IsHttps, string? RemoteAddress)
    {
        /// <summary>
        /// A missing header reads as an empty string, never as null.
        /// </summary>
        public string Header(string name) => Headers.TryGetValue(name.ToLowerInvariant(), out var v) ? v : "";

        /// <summary>The request asks for the encrypted direct transport.</summary>
        public bool RequestsDirectTransport => Header("X-MacAsNas-Transport") == "direct-v1";

        /// <summary>
        /// Both flags compare the exact, case-sensitive header value.
        /// </summary>
        public bool RequestsEnvelopeV2 => Header("X-MacAsNas-Envelope") == "2";

        /// <summary>
        /// Any value other than "binary", after trimming and lowercasing, selects JSON.
        /// </summary>
        public EnvelopeEncoding Encoding => Header("X-MacAsNas-Envelope-Encoding").Trim().ToLowerInvariant() == "binary"
            ? EnvelopeEncoding.Binary : EnvelopeEncoding.Json;

        public bool HasSignature => Headers.ContainsKey("X-MacAsNas-Auth".ToLowerInvariant());

        /// <summary>Signed per-request envelope fields, or null when absent
        /// or the sequence is not an unsigned integer.</summary>
        public (string SessionID, string DeviceID, string RecipientDeviceID, ulong Sequence)? Transport()
        {
            // All three IDs must be non-empty and the sequence must be a plain unsigned decimal;
            // otherwise the request has no transport.
            if (!RequestsDirectTransport) return null;
            var session = Header("X-MacAsNas-Session-ID");
            var sender = Header("X-MacAsNas-Sender-Device-ID");
            var recipient = Header("X-MacAsNas-Recipient-Device-ID");
            if (session.Length == 0 || sender.Length == 0 || recipient.Length == 0 ||
                !ulong.TryParse(Header("X-MacAsNas-Sequence"), System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var sequence)) return null;
            return (session, sender, recipient, sequence);
        }
    }

    /// <summary>
    /// A null Headers list means the response has no extra headers.
    /// </summary>
    private sealed record Response(int Status, byte[] Body, string ContentType, List<(string, string)>? Headers = null)
    {
        public static Response Plain(int status, string body) =>
            new(status, Enc.Utf8Bytes(body), "text/plain", null);

        /// <summary>
        /// Returns null when the header is absent, because the default tuple's second item is null.
        /// </summary>
        public string? Header(string name) => Headers?
            .FirstOrDefault(h => h.Item1.Equals(name, StringComparison.OrdinalIgnoreCase)).Item2;
    }
}
