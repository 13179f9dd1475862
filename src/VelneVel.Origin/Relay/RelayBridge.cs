/*
 * Keeps an outbound WebSocket bridge to a relay open and serves HTTP-style requests that the relay
 * multiplexes over it as numbered streams of binary frames. Start launches a background loop that
 * enrolls through the credential manager, gets a bridge token, connects, and reconnects with
 * jittered exponential backoff; Reconnect and token changes cancel whichever attempt or wait is
 * current. Each live socket gets a Connection that reads one frame per message, buffers request
 * bodies per stream under per-request and shared byte limits, and hands each finished request to
 * the origin delegate on the thread pool. Responses go back as a head frame, credit-limited body
 * frames and an end frame.
 */
using System.Globalization;
using System.Net.WebSockets;
using VelneVel.Protocol.Json;

namespace VelneVel.Origin.Relay;

public sealed class RelayBridge : IAsyncDisposable
{
    public const string BridgeAuthorizationHeader = "X-MacAsNas-Relay-Bridge-Authorization";
    /// <summary>
    /// Per-request body cap, 2 MiB; a body frame that would push one stream past it gets a 413
    /// response.
    /// </summary>
    public const int MaxRequestBodyBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Cap on body bytes held across all open streams of one connection, 16 MiB; exceeding it gets
    /// a 503 response.
    /// </summary>
    public const long MaxBufferedRequestBytes = 16 * 1024 * 1024;
    private const string Unreserved = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-._~";
    private const string PathAllowed = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-._~!$&'()*+,;=:@/%";
    private const string QueryAllowed = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-._~!$&'()*+,;=:@/?%";
    private static readonly HashSet<string> Methods = ["GET", "HEAD", "POST", "PUT", "PATCH", "DELETE"];
    private static readonly HashSet<string> RequestHeaders = ["content-type", "range", "if-range", "if-match", "if-none-match"];
    private static readonly HashSet<string> ResponseHeaders = ["content-type", "accept-ranges", "content-range", "etag", "last-modified", "cache-control"];
    /// <summary>
    /// A connection attempt lasting at least this long resets the backoff to the minimum delay.
    /// </summary>
    private static readonly TimeSpan StableConnection = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Interval at which a connected bridge renews its token through the credential manager.
    /// </summary>
    private static readonly TimeSpan MaintenancePeriod = TimeSpan.FromMinutes(10);
    private readonly RelayCredentialManager _credentials;
    private readonly Func<RelayedRequest, CancellationToken, Task<RelayedResponse>> _origin;
    private readonly string _targetDeviceID;
    private readonly OriginRelayOptions _options;
    private readonly Action<string>? _log;
    private readonly object _lock = new();
    /// <summary>
    /// _run spans the whole loop until DisposeAsync; _connection holds the source for the current
    /// attempt or backoff wait, so Reconnect can cancel either.
    /// </summary>
    private CancellationTokenSource? _run, _connection;
    private Task? _loop;
    private RelayState _state = RelayState.Off;
    private string? _lastError;
    private DateTimeOffset? _connectedSince;
    private int _connections;

    public RelayBridge(RelayCredentialManager credentials,
        Func<RelayedRequest, CancellationToken, Task<RelayedResponse>> origin, string targetDeviceID,
        OriginRelayOptions options, Action<string>? log = null)
    {
        _credentials = credentials; _origin = origin; _targetDeviceID = targetDeviceID;
        _options = options; _log = log;
        // A new token only forces a retry while not connected, which cuts short a pending backoff
        // wait; a live bridge keeps running.
        _credentials.BridgeTokenChanged += () => { if (!IsConnected) Reconnect(); };
    }

    public bool IsConnected { get { lock (_lock) return _state == RelayState.Connected; } }
    public int ConnectionCount { get { lock (_lock) return _connections; } }
    /// <summary>
    /// Falls back to the credential manager's error only while not connected.
    /// </summary>
    public RelayStatus Status { get { lock (_lock) return new RelayStatus(_state, _credentials.TunnelID,
        _lastError ?? (_state == RelayState.Connected ? null : _credentials.LastError), _connectedSince); } }

    public void Start()
    {
        CancellationToken token;
        lock (_lock)
        {
            // Calling Start again while the loop runs does nothing; after DisposeAsync clears
            // _run, Start launches a fresh loop.
            if (_run is not null) return;
            _run = new CancellationTokenSource();
            _state = RelayState.Enrolling;
            token = _run.Token;
            _loop = Task.Run(() => RunLoopAsync(token));
        }
    }

    public void Reconnect()
    {
        // Cancelling the current linked source ends the running attempt or backoff wait;
        // RunLoopAsync then retries at once with the minimum delay.
        lock (_lock) _connection?.Cancel();
    }

    public async ValueTask DisposeAsync()
    {
        Task? loop;
        lock (_lock) { _run?.Cancel(); loop = _loop; }
        // Waits for the loop so the state is only set to Off after it has stopped.
        if (loop is not null) try { await loop; } catch (OperationCanceledException) { }
        lock (_lock) { _state = RelayState.Off; _run?.Dispose(); _run = null; }
    }

    public static Uri BridgeUrl(Uri relayBaseURL, string tunnelID, string targetDeviceID)
    {
        // http and wss map to wss, http and ws map to ws; any other scheme throws.
        var builder = new UriBuilder(relayBaseURL)
        {
            Scheme = relayBaseURL.Scheme.ToLowerInvariant() switch
            { "https" or "wss" => "wss", "http" or "ws" => "ws", _ => throw new ArgumentException("relay URL must be http(s)") },
        };
        // Trailing slashes are trimmed so a base path of /base/ becomes /base/v2/tunnels/<escaped
        // tunnel ID>/bridge.
        builder.Path = builder.Path.TrimEnd('/') + "/v2/tunnels/" + Uri.EscapeDataString(tunnelID) + "/bridge";
        builder.Query = "targetDeviceID=" + Uri.EscapeDataString(targetDeviceID);
        return builder.Uri;
    }

    private void Set(RelayState state, string? error = null)
    {
        lock (_lock)
        {
            _state = state; _lastError = error;
            // The connected-since time is cleared on every state other than Connected, and the
            // counter counts successful connects.
            _connectedSince = state == RelayState.Connected ? DateTimeOffset.UtcNow : null;
            if (state == RelayState.Connected) _connections++;
        }
    }

    private async Task RunLoopAsync(CancellationToken stop)
    {
        TimeSpan delay = _options.MinReconnectDelay;
        while (!stop.IsCancellationRequested)
        {
            var started = DateTimeOffset.UtcNow;
            // A fresh source linked to the stop token per attempt, so Reconnect cancels only this
            // attempt and the using disposes it each iteration.
            using var connection = CancellationTokenSource.CreateLinkedTokenSource(stop);
            lock (_lock) _connection = connection;
            try
            {
                var tunnelID = await _credentials.EnsureEnrollmentAsync(connection.Token);
                // No tunnel ID means enrollment failed; retries then wait the maximum delay.
                if (tunnelID is null)
                {
                    Set(RelayState.Retrying, _credentials.LastError ?? "relay unreachable");
                    delay = _options.MaxReconnectDelay;
                }
                else
                {
                    await _credentials.MaintainBridgeTokenAsync(connection.Token);
                    var token = _credentials.CurrentBridgeToken();
                    if (token is null)
                    {
                        Set(RelayState.Retrying, _credentials.LastError ?? "no relay bridge token yet");
                        delay = _options.MaxReconnectDelay;
                    }
                    else
                    {
                        Set(RelayState.Connecting);
                        await RunConnectionAsync(tunnelID, token, connection.Token);
                    }
                }
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { break; }
            catch (OperationCanceledException) { delay = _options.MinReconnectDelay; continue; }
            catch (Exception error)
            {
                var status = (error as WebSocketHandshakeException)?.Status;
                Set(RelayState.Retrying, status is null ? $"relay bridge: {error.Message}" : $"relay bridge handshake rejected with HTTP {status.Value}");
                _log?.Invoke(_lastError!);
                // Rejected credentials (401 or 403) are retried slowly at the maximum delay rather
                // than the growing one.
                if (status is 401 or 403) delay = _options.MaxReconnectDelay;
            }
            finally { lock (_lock) _connection = null; }

            if (stop.IsCancellationRequested) break;
            if (DateTimeOffset.UtcNow - started >= StableConnection) delay = _options.MinReconnectDelay;
            // Delay times 0.8 to 1.2, at least 50 ms; a 1 s delay waits between 800 and 1200 ms.
            var jitter = TimeSpan.FromMilliseconds(Math.Max(50, delay.TotalMilliseconds * Random.Shared.NextDouble() * .4 + delay.TotalMilliseconds * .8));
            using var backoff = CancellationTokenSource.CreateLinkedTokenSource(stop);
            // The backoff wait is registered like a connection so Reconnect can cut it short.
            lock (_lock) _connection = backoff;
            try { await Task.Delay(jitter, backoff.Token); }
            catch (OperationCanceledException) when (!stop.IsCancellationRequested) { delay = _options.MinReconnectDelay; continue; }
            catch (OperationCanceledException) { break; }
            finally { lock (_lock) _connection = null; }
            // Doubles after each failed attempt up to the maximum, for example 1 s, 2 s, 4 s and
            // so on.
            delay = TimeSpan.FromTicks(Math.Min(_options.MaxReconnectDelay.Ticks, delay.Ticks * 2));
        }
        // Reached only after stop is cancelled.
        Set(RelayState.Off);
    }

    private async Task RunConnectionAsync(string tunnelID, string bridgeToken, CancellationToken cancellationToken)
    {
        using var socket = new ClientWebSocket();
        socket.Options.SetRequestHeader(BridgeAuthorizationHeader, "Bearer " + bridgeToken);
        socket.Options.KeepAliveInterval = _options.PingInterval;
        socket.Options.KeepAliveTimeout = _options.PongTimeout;
        // Needed so HttpStatusCode is filled in when the upgrade fails.
        socket.Options.CollectHttpResponseDetails = true;
        try
        {
            await socket.ConnectAsync(BridgeUrl(_credentials.RelayBaseURL, tunnelID, _targetDeviceID), cancellationToken);
        }
        catch (WebSocketException) when ((int)socket.HttpStatusCode is not 0 and not 101)
        {
            throw new WebSocketHandshakeException((int)socket.HttpStatusCode);
        }
        Set(RelayState.Connected);
        // Logs only the first six characters of the tunnel ID.
        _log?.Invoke("relay: bridge connected (tunnel " + tunnelID[..Math.Min(6, tunnelID.Length)] + "…)");
        var connection = new Connection(socket, this);
        using var maintenance = new PeriodicTimer(MaintenancePeriod);
        var renew = Task.Run(async () =>
        {
            // Disposing the timer in the finally makes this wait return false, which ends the
            // renewal loop.
            while (await maintenance.WaitForNextTickAsync(cancellationToken))
                await _credentials.MaintainBridgeTokenAsync(cancellationToken);
        }, cancellationToken);
        // Returns only by throwing, because RunAsync loops until the socket closes or fails.
        try { await connection.RunAsync(cancellationToken); }
        finally
        {
            // Cancels every in-flight stream before the socket is disposed.
            connection.CancelAll();
            maintenance.Dispose();
            try { await renew; } catch (OperationCanceledException) { }
        }
    }

    /// <summary>
    /// Per-socket state: open streams keyed by stream ID, a send lock, and the count of request
    /// body bytes buffered across all streams.
    /// </summary>
    private sealed class Connection(ClientWebSocket socket, RelayBridge bridge)
    {
        private readonly SemaphoreSlim _send = new(1, 1);
        private readonly Dictionary<uint, BridgeStream> _streams = [];
        private readonly object _lock = new();
        private long _buffered;

        // Binary frames over a message-oriented reader.
        public async Task RunAsync(CancellationToken cancellationToken)
        {
            // Room for the largest frame plus 64 KiB; a message that fills it without ending is
            // closed with MessageTooBig.
            var buffer = new byte[RelayFrame.MaxPayloadBytes + 64 * 1024 + RelayFrame.HeaderBytes];
            while (true)
            {
                int offset = 0; ValueWebSocketReceiveResult result;
                do
                {
                    if (offset == buffer.Length)
                    {
                        await socket.CloseOutputAsync(WebSocketCloseStatus.MessageTooBig, null, CancellationToken.None);
                        throw new WebSocketException("relay message too large");
                    }
                    result = await socket.ReceiveAsync(buffer.AsMemory(offset), cancellationToken);
                    // A close from the relay ends the connection by throwing, which RunLoopAsync
                    // treats as a failed attempt and retries.
                    if (result.MessageType == WebSocketMessageType.Close)
                        throw new WebSocketException($"relay closed the bridge ({(int?)socket.CloseStatus})");
                    offset += result.Count;
                } while (!result.EndOfMessage);
                if (result.MessageType is WebSocketMessageType.Text)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.InvalidMessageType, null, CancellationToken.None);
                    throw new WebSocketException("text message from the relay");
                }
                RelayFrame frame;
                try { frame = RelayFrame.Decode(buffer.AsSpan(0, offset)); }
                catch (RelayFrameException)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.ProtocolError, null, CancellationToken.None);
                    throw;
                }
                // Frames are handled one at a time; a slow send inside HandleAsync holds up
                // reading.
                await HandleAsync(frame, cancellationToken);
            }
        }

        private async Task SendAsync(RelayFrame frame, CancellationToken cancellationToken)
        {
            var bytes = frame.Encode();
            // ClientWebSocket allows only one send at a time, and ServeAsync tasks send
            // concurrently with the read loop, so sends are serialized here.
            await _send.WaitAsync(cancellationToken);
            try { await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Binary, true, cancellationToken); }
            finally { _send.Release(); }
        }

        private Task SendErrorAsync(uint streamID, string code, CancellationToken cancellationToken) =>
            SendAsync(new RelayFrame(RelayFrameType.Error, streamID, 0,
                JsonWriter.Write(new JObject().Add("code", code))), cancellationToken);

        private BridgeStream? Stream(uint id) { lock (_lock) return _streams.GetValueOrDefault(id); }
        private BridgeStream? Remove(uint id)
        {
            BridgeStream? stream; lock (_lock) stream = _streams.Remove(id, out var value) ? value : null;
            if (stream is not null) Release(stream);
            return stream;
        }
        private void Release(BridgeStream stream)
        {
            // Exchange to zero makes release run once per buffered amount, so ServeAsync and the
            // later Remove cannot subtract the same bytes twice.
            long n = Interlocked.Exchange(ref stream.Accounted, 0);
            if (n is not 0) Interlocked.Add(ref _buffered, -n);
        }

        /// <summary>
        /// Answers the request with an empty plain-text response carrying the status instead of an
        /// Error frame, using sequence 0 for the head and 1 for the end.
        /// </summary>
        private async Task RejectAsync(BridgeStream stream, int status, CancellationToken cancellationToken)
        {
            Remove(stream.ID); stream.Cancel.Cancel(); bridge._log?.Invoke($"relay stream refused with {status}");
            var head = new JObject().Add("status", status).Add("headers", new JObject().Add("content-type", "text/plain")).Add("contentLength", 0);
            await SendAsync(new RelayFrame(RelayFrameType.ResponseHead, stream.ID, 0, JsonWriter.Write(head)), cancellationToken);
            await SendAsync(new RelayFrame(RelayFrameType.ResponseEnd, stream.ID, 1, []), cancellationToken);
        }

        private async Task HandleAsync(RelayFrame frame, CancellationToken cancellationToken)
        {
            switch (frame.Type)
            {
                case RelayFrameType.Ping:
                    // Echoes the ping with the same stream, sequence and payload.
                    await SendAsync(frame with { Type = RelayFrameType.Pong }, cancellationToken);
                    break;
                case RelayFrameType.RequestHead:
                    await OpenAsync(frame, cancellationToken);
                    break;
                case RelayFrameType.RequestBody:
                    {
                        // Body frames for unknown or already removed streams are dropped silently.
                        if (Stream(frame.StreamID) is not { } stream) return;
                        // Body frames must arrive in order, starting at sequence 1; a gap or
                        // repeat fails the stream.
                        if (frame.Seq != stream.NextRequestSeq)
                        {
                            await FailAsync(stream, "invalid_request", cancellationToken);
                            return;
                        }
                        if (stream.Body.Length + frame.Payload.Length > MaxRequestBodyBytes)
                        {
                            await RejectAsync(stream, 413, cancellationToken);
                            return;
                        }
                        // The shared budget counts bytes of all streams not yet handed to the
                        // origin.
                        if (Interlocked.Read(ref _buffered) + frame.Payload.Length > MaxBufferedRequestBytes)
                        {
                            await RejectAsync(stream, 503, cancellationToken);
                            return;
                        }
                        stream.NextRequestSeq++;
                        stream.Body.Write(frame.Payload);
                        Interlocked.Add(ref stream.Accounted, frame.Payload.Length);
                        Interlocked.Add(ref _buffered, frame.Payload.Length);
                        // Each accepted chunk is granted back as window credit of its own size so
                        // the relay can send more.
                        await SendAsync(RelayFrame.Window(frame.StreamID, (uint)frame.Payload.Length), cancellationToken);
                        break;
                    }
                case RelayFrameType.RequestEnd:
                    {
                        if (Stream(frame.StreamID) is not { } stream) return;
                        if (frame.Seq != stream.NextRequestSeq)
                        {
                            await FailAsync(stream, "invalid_request", cancellationToken);
                            return;
                        }
                        // Served on the thread pool so the read loop keeps handling frames; the
                        // stream stays registered until ServeAsync finishes.
                        _ = Task.Run(() => ServeAsync(stream, cancellationToken));
                        break;
                    }
                case RelayFrameType.Window:
                    if (Stream(frame.StreamID) is { } window && frame.WindowIncrement is { } increment)
                    {
                        // Releasing the signal wakes a ServeAsync waiting for credit.
                        Interlocked.Add(ref window.Credit, increment); window.CreditSignal.Release();
                    }
                    break;
                case RelayFrameType.Error:
                    // A relay error on a stream cancels and removes it; stream 0 is left alone.
                    if (frame.StreamID != 0) Remove(frame.StreamID)?.Cancel.Cancel();
                    break;
                case RelayFrameType.Pong:
                    break;
                default:
                    // Any other frame type on a known stream fails that stream; on an unknown
                    // stream it is ignored.
                    if (Stream(frame.StreamID) is { } unexpected)
                        await FailAsync(unexpected, "protocol_unexpected_frame", cancellationToken);
                    break;
            }
        }

        private async Task OpenAsync(RelayFrame frame, CancellationToken cancellationToken)
        {
            Dictionary<string, JNode>? value;
            string? method, target;
            JObject? fields;
            try
            {
                value = JsonReader.Parse(frame.Payload).As<JObject>()?.AsObject();
                method = value?.GetValueOrDefault("method")?.AsString();
                target = value?.GetValueOrDefault("target")?.AsString();
                fields = value?.GetValueOrDefault("headers")?.As<JObject>();
                // Any parse or shape error, including missing headers, ends up in the catch below
                // as invalid_request.
                if (fields is null) throw new FormatException("missing headers");
            }
            catch
            {
                await SendErrorAsync(frame.StreamID, "invalid_request", cancellationToken);
                return;
            }
            // Splits the target at the first question mark into path and query; without one the
            // query is empty.
            var query = target?.IndexOf('?') ?? -1;
            // Stream ID 0 is not accepted for a request, and only the listed methods are.
            if (method is null || !Methods.Contains(method) || frame.StreamID == 0
                || target is null || value is null
                || !IsValidOriginTarget(query < 0 ? target : target[..query], query < 0 ? "" : target[(query + 1)..]))
            {
                await SendErrorAsync(frame.StreamID, "invalid_request", cancellationToken);
                return;
            }
            bool lengthOk = true, methodOk = true;
            long? length = null;
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in fields.AsObject())
            {
                var name = entry.Key.ToLowerInvariant();
                // Headers outside the forwarding allowlist are dropped rather than rejected.
                if (!IsForwardableRequestHeader(entry.Key)) continue;
                // A forwardable header repeated in a different letter case rejects the whole
                // request.
                if (!headers.TryAdd(name, entry.Value.AsString() ?? "")) { lengthOk = false; break; }
                // Range is only accepted on GET, and content-type only on POST, PUT or PATCH.
                if (name == "range" && method != "GET") methodOk = false;
                if (name == "content-type" && method is not ("POST" or "PUT" or "PATCH")) methodOk = false;
                if (name == "content-length" && (!long.TryParse(entry.Value.AsString(), NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) || parsed is < 0 or > MaxRequestBodyBytes)) lengthOk = false;
            }
            long credit;
            // A contentLength that fails to read as an integer is treated as absent.
            if (lengthOk) try { length = value.GetValueOrDefault("contentLength")?.AsInteger(); } catch { length = null; }
            if (!lengthOk || !methodOk || (long.TryParse(headers.GetValueOrDefault("content-length"), NumberStyles.None, CultureInfo.InvariantCulture, out var declared) && declared != length) || length is < 0 || headers.ContainsKey("transfer-encoding") || headers.ContainsKey("expect"))
            { await SendErrorAsync(frame.StreamID, "invalid_request", cancellationToken); return; }
            BridgeStream stream;
            lock (_lock)
            {
                // Refuses the stream when the connection already holds the concurrent stream
                // limit.
                if (_streams.Count >= RelayLimits.ServerMaxConcurrentStreams)
                { _ = SendErrorAsync(frame.StreamID, "stream_limit", cancellationToken); return; }
                credit = RelayLimits.InitialStreamCredit;
                stream = new BridgeStream(frame.StreamID, method, target, headers, credit);
                // A stream ID still in use is refused rather than replacing the open stream.
                if (!_streams.TryAdd(frame.StreamID, stream))
                { _ = SendErrorAsync(frame.StreamID, "remote_stream_exhausted", cancellationToken); return; }
            }
            // Grants the initial credit so the relay may start sending body frames.
            await SendAsync(RelayFrame.Window(frame.StreamID, (uint)credit), cancellationToken);
        }

        private async Task ServeAsync(BridgeStream stream, CancellationToken connectionToken)
        {
            // Cancelled by the connection ending or by the stream being failed, rejected or
            // errored by the relay.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(connectionToken, stream.Cancel.Token);
            var token = linked.Token;
            try
            {
                var requestBody = stream.Body.ToArray();
                // The buffered body is copied out and its bytes returned to the shared budget
                // before the origin runs, so slow origins do not hold it.
                stream.Body.SetLength(0); Release(stream);
                var response = await bridge._origin(new RelayedRequest(stream.Method, stream.RawTarget,
                    stream.Headers, requestBody), token);
                var headerObject = new JObject();
                foreach (var (key, value) in response.Headers.Where(h => IsForwardableResponseHeader(h.Key)))
                    headerObject.Add(key, value);
                var head = new JObject().Add("status", response.Status).Add("headers", headerObject)
                    .Add("contentLength", response.Body.Length);
                uint seq = 0;
                await SendAsync(new RelayFrame(RelayFrameType.ResponseHead, stream.ID, seq++,
                    JsonWriter.Write(head)), token);
                int offset = 0;
                // HEAD responses still report the origin's body length in the head but send no
                // body frames.
                byte[] body = stream.Method == "HEAD" ? [] : response.Body;
                while (offset < body.Length)
                {
                    long credit = Interlocked.Read(ref stream.Credit);
                    // The signal can hold extra releases from several window frames, so credit is
                    // read again after every wake.
                    if (credit <= 0) { await stream.CreditSignal.WaitAsync(token); continue; }
                    // Each chunk is the smallest of credit, frame payload limit and bytes left;
                    // with credit 100000 and 30000 bytes left it sends 30000 and leaves 70000
                    // credit.
                    int count = (int)Math.Min(Math.Min(credit, RelayFrame.MaxPayloadBytes), body.Length - offset);
                    Interlocked.Add(ref stream.Credit, -count);
                    await SendAsync(new RelayFrame(RelayFrameType.ResponseBody, stream.ID, seq++,
                        body[offset..(offset + count)]), token);
                    offset += count;
                }
                await SendAsync(new RelayFrame(RelayFrameType.ResponseEnd, stream.ID, seq, []), token);
            }
            catch (OperationCanceledException) { }
            catch (Exception error) when (error is WebSocketException or IOException or ObjectDisposedException)
            { bridge._log?.Invoke("relay stream failed: " + error.GetType().Name); }
            catch (Exception error)
            {
                bridge._log?.Invoke("relay stream failed in the origin: " + error.GetType().Name);
                // Failures from the origin are reported to the relay as a failed stream.
                try { await SendErrorAsync(stream.ID, "failed", connectionToken); }
                catch (Exception sendError) when (sendError is WebSocketException or IOException or ObjectDisposedException or OperationCanceledException) { }
            }
            finally { Remove(stream.ID); }
        }

        private async Task FailAsync(BridgeStream stream, string code, CancellationToken cancellationToken)
        {
            Remove(stream.ID); stream.Cancel.Cancel();
            await SendErrorAsync(stream.ID, code, cancellationToken);
        }

        public void CancelAll()
        {
            List<BridgeStream> values;
            // Takes a snapshot and clears the map under the lock, then releases and cancels
            // outside it.
            lock (_lock) { values = [.. _streams.Values]; _streams.Clear(); }
            foreach (var stream in values) { Release(stream); stream.Cancel.Cancel(); }
        }
    }

    private sealed class BridgeStream(uint id, string method, string rawTarget,
        Dictionary<string, string> headers, long credit)
    {
        public uint ID { get; } = id;
        public string Method { get; } = method;
        public string RawTarget { get; } = rawTarget;
        public Dictionary<string, string> Headers { get; } = headers;
        public MemoryStream Body { get; } = new();
        /// <summary>
        /// Starts at 1, so the first body or end frame must carry sequence 1.
        /// </summary>
        public uint NextRequestSeq { get; set; } = 1;
        /// <summary>
        /// Public fields so Interlocked can update them by reference; Credit is the response bytes
        /// the relay still allows.
        /// </summary>
        public long Credit = credit;
        /// <summary>
        /// Body bytes of this stream currently counted in the connection's shared total.
        /// </summary>
        public long Accounted;
        public SemaphoreSlim CreditSignal { get; } = new(0);
        public CancellationTokenSource Cancel { get; } = new();
    }

    /// <summary>
    /// Carries the HTTP status of a refused upgrade so RunLoopAsync can choose the retry delay.
    /// </summary>
    private sealed class WebSocketHandshakeException(int status) : Exception($"bridge handshake rejected with HTTP {status}") { public int Status { get; } = status; }

    public static bool IsForwardableRequestHeader(string name)
    {
        var header = name.ToLowerInvariant();
        // The authorization header, relay-prefixed headers and the local token header are never
        // forwarded, even though they match the custom prefix.
        if (header is "authorization" || header.StartsWith("x-macasnas-relay-", StringComparison.Ordinal) || header == "x-macasnas-local-token") return false;
        // Allowed headers are the fixed list plus any with the custom prefix.
        return RequestHeaders.Contains(header) || header.StartsWith("x-macasnas-", StringComparison.Ordinal);
    }

    public static bool IsForwardableResponseHeader(string name)
    {
        var header = name.ToLowerInvariant();
        // Custom-prefixed response headers pass unless they carry the relay prefix.
        return ResponseHeaders.Contains(header) || (header.StartsWith("x-macasnas-", StringComparison.Ordinal) && !header.StartsWith("x-macasnas-relay-", StringComparison.Ordinal));
    }

    public static bool IsValidOriginTarget(string path, string query)
    {
        // The path must be the fixed API prefix followed by digits and a slash; prefix plus
        // v2/files passes, while prefix plus v2 or vx/ fails.
        if (!path.StartsWith("/macasnas/v", StringComparison.Ordinal)) return false;
        var version = path["/macasnas/v".Length..];
        var digits = new string(version.TakeWhile(char.IsAsciiDigit).ToArray());
        if (digits.Length == 0 || version.Length <= digits.Length || version[digits.Length] != '/') return false;
        // Checks raw characters and percent-escape shape before decoding anything.
        if (!IsPercentEncoded(path, PathAllowed) || (query.Length > 0 && !IsPercentEncoded(query, QueryAllowed))) return false;
        foreach (var segment in path[1..].Split('/'))
        {
            string decoded;
            try { decoded = Uri.UnescapeDataString(segment); } catch (UriFormatException) { return false; }
            // Catches escaped traversal: %2e%2e decodes to .. and %2F to a slash, and both reject
            // the target.
            if (decoded is "." or ".." || decoded.Contains('/') || decoded.Contains('\\') || decoded.Contains('\0')) return false;
        }
        return true;
    }

    private static bool IsPercentEncoded(string value, string allowed)
    {
        for (int i = 0; i < value.Length; i++)
        {
            // Any character outside the allowed set fails the check.
            if (!allowed.Contains(value[i])) return false;
            if (value[i] is '%')
            {
                // Each percent sign must be followed by two hex digits; a trailing % or %4 fails.
                if (i + 2 >= value.Length || !char.IsAsciiHexDigit(value[i + 1]) || !char.IsAsciiHexDigit(value[i + 2])) return false;
            }
        }
        return true;
    }
}
