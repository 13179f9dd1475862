/*
 * Keeps a TCP port forwarded on a UPnP router. Start launches a background loop that repeatedly
 * calls MapOnceAsync. Each round runs discovery through the injected network when no gateway is
 * cached: an SSDP search, then a device description fetch. It then asks for the external IP and
 * sends AddPortMapping, and sleeps for half the lease, or for RetryDelay after a failure. All
 * mutable fields are guarded by _lock, and Status hands out the current immutable snapshot.
 * DisposeAsync cancels and awaits the loop, then deletes the last mapping without a cancellation
 * token. It disposes the network only if the constructor created it.
 */
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace VelneVel.Origin;

/// <summary>Opens the origin's port on the home router through UPnP IGD:
/// finds the gateway by SSDP, reads its external address, maps ExternalPort
/// (TCP) to this machine for FallbackLease, renews the mapping at half its
/// lease and deletes it when disposed.</summary>
public sealed class UpnpPortMapper : IAsyncDisposable
{
    /// <summary>
    /// Passed to DiscoverAsync so that a router answering for the gateway device or for either
    /// connection service is found.
    /// </summary>
    public static readonly IReadOnlyList<string> SearchTargets =
    [
        "urn:schemas-upnp-org:device:InternetGatewayDevice:1",
        "urn:schemas-upnp-org:service:WANIPConnection:1",
        "urn:schemas-upnp-org:service:WANPPPConnection:1",
    ];
    /// <summary>
    /// Sent as NewPortMappingDescription with every AddPortMapping.
    /// </summary>
    public const string MappingDescription = "VelneVel";
    /// <summary>
    /// Bounds every HTTP request made here: the device description fetch and each SOAP action.
    /// </summary>
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Wait after a failed round or when no gateway answered.
    /// </summary>
    public static readonly TimeSpan RetryDelay = TimeSpan.FromMinutes(5);

    /// <summary>
    /// ControlUrl and ServiceType come from the device description; InternalClient is the LAN
    /// address the mapping forwards to. Cached in _gateway so renewals skip discovery.
    /// </summary>
    private sealed record Gateway(Uri ControlUrl, string ServiceType, string InternalClient);
    /// <summary>
    /// What DisposeAsync needs to delete the mapping: the gateway and the external port it was
    /// added on.
    /// </summary>
    private sealed record Mapping(Gateway Gateway, int ExternalPort);
    /// <summary>
    /// Failures raised here reach the loop's general catch, whose message becomes LastError.
    /// </summary>
    private sealed class UpnpException(string message) : Exception(message);

    private readonly int _internalPort;
    private readonly OriginUpnpOptions _options;
    private readonly IUpnpNetwork _network;
    /// <summary>
    /// True only when the constructor built its own UpnpNetwork; an injected network is never
    /// disposed here.
    /// </summary>
    private readonly bool _ownsNetwork;
    private readonly Action<string>? _log;
    /// <summary>
    /// Guards _run, _loop, _status, _gateway and _mapping, which the loop thread and callers both
    /// touch.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Non-null from Start until DisposeAsync clears it; Start uses this to ignore repeat calls.
    /// </summary>
    private CancellationTokenSource? _run;
    private Task? _loop;
    /// <summary>
    /// Always replaced with a new record, never modified, so readers of Status see one consistent
    /// state.
    /// </summary>
    private UpnpStatus _status = new(UpnpState.Off);
    private Gateway? _gateway;
    private Mapping? _mapping;

    public UpnpPortMapper(int internalPort, OriginUpnpOptions options, IUpnpNetwork? network = null, Action<string>? log = null)
    {
        _internalPort = internalPort;
        _options = options;
        _ownsNetwork = network is null;
        // With no network given, SSDP goes to the configured SsdpEndpoint.
        _network = network ?? new UpnpNetwork(options.SsdpEndpoint);
        _log = log;
    }

    public UpnpStatus Status { get { lock (_lock) return _status; } }

    /// <summary>https URL of the mapped port on the router's external address; null until mapped.</summary>
    public string? PublicEndpoint => Status is { State: UpnpState.Mapped } s ? s.PublicEndpoint : null;

    /// <summary>
    /// A second call while running returns without starting another loop.
    /// </summary>
    public void Start()
    {
        lock (_lock)
        {
            if (_run is not null) return;
            _run = new CancellationTokenSource();
            _status = new UpnpStatus(UpnpState.Discovering);
            // The token is taken inside the lock so the loop never reads _run, which DisposeAsync
            // later disposes and clears.
            var token = _run.Token;
            // Task.Run lets Start return at once while discovery and mapping run on the thread
            // pool.
            _loop = Task.Run(() => RunLoopAsync(token));
        }
    }

    public async ValueTask DisposeAsync()
    {
        Task? loop;
        // Cancel and copy the loop under the lock so this cannot interleave with Start.
        lock (_lock) { _run?.Cancel(); loop = _loop; }
        // Awaiting the loop first ensures no MapOnceAsync is still writing _mapping when it is
        // taken below.
        if (loop is not null) try { await loop; } catch (OperationCanceledException) { }
        Mapping? mapping;
        // Take and clear the mapping so a second DisposeAsync finds nothing to delete.
        lock (_lock) { mapping = _mapping; _mapping = null; }
        if (mapping is not null)
        {
            try
            {
                // CancellationToken.None because _run is already cancelled; RequestTimeout still
                // bounds the call. Empty remote host, port and protocol match what AddPortMapping
                // sent.
                await SoapAsync(mapping.Gateway, "DeletePortMapping",
                    [("NewRemoteHost", ""), ("NewExternalPort", mapping.ExternalPort.ToString()), ("NewProtocol", "TCP")],
                    CancellationToken.None);
                _log?.Invoke($"upnp: deleted mapping of port {mapping.ExternalPort}");
            }
            catch (Exception e)
            {
                // A failed delete is only logged; disposal still resets status and releases the
                // network.
                _log?.Invoke("upnp: deleting the mapping failed: " + e.Message);
            }
        }
        lock (_lock) { _status = new UpnpStatus(UpnpState.Off); _run?.Dispose(); _run = null; _loop = null; }
        if (_ownsNetwork) (_network as IDisposable)?.Dispose();
    }

    /// <summary>
    /// Each round maps once, then sleeps for the returned wait. After a success, the next round
    /// repeats AddPortMapping on the cached gateway, which renews the lease.
    /// </summary>
    private async Task RunLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            TimeSpan wait;
            // Only cancellation of this loop's own token ends it; any other
            // OperationCanceledException is handled as a failed round.
            try { wait = await MapOnceAsync(cancellationToken); }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { return; }
            catch (Exception e)
            {
                // Forgetting the gateway makes the next round run discovery again instead of
                // reusing one that just failed.
                lock (_lock) { _gateway = null; _status = new UpnpStatus(UpnpState.Failed, LastError: e.Message); }
                _log?.Invoke("upnp: " + e.Message);
                wait = RetryDelay;
            }
            // An infinite wait, used for a permanent lease, parks the loop until cancellation.
            try { await Task.Delay(wait, cancellationToken); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>One discovery (when no gateway is known) and one AddPortMapping;
    /// returns how long to wait before the next attempt.</summary>
    private async Task<TimeSpan> MapOnceAsync(CancellationToken cancellationToken)
    {
        Gateway? gateway;
        lock (_lock) gateway = _gateway;
        // Discovery runs only when no gateway is cached.
        gateway ??= await FindGatewayAsync(cancellationToken);
        // Null means no location yielded a usable service and none raised an error, so the state
        // is Unavailable rather than Failed.
        if (gateway is null)
        {
            lock (_lock) _status = new UpnpStatus(UpnpState.Unavailable, LastError: "no UPnP gateway answered");
            _log?.Invoke("upnp: no gateway answered");
            return RetryDelay;
        }
        // Cached before mapping succeeds; if a later step throws, the loop's catch clears it
        // again.
        lock (_lock) _gateway = gateway;

        var reply = await SoapAsync(gateway, "GetExternalIPAddress", [], cancellationToken);
        // A missing, empty or unparsable address throws and marks the round Failed.
        if (!reply.TryGetValue("NewExternalIPAddress", out var external) || !IPAddress.TryParse(external, out var address))
            throw new UpnpException("GetExternalIPAddress: the gateway reported no external address");

        // Without a configured external port, the internal port is used on the router too.
        int externalPort = _options.ExternalPort ?? _internalPort;
        // Sent as whole seconds, truncated. For example, a 2 h lease sends "7200" and is renewed
        // after 1 h. A zero lease asks for a permanent mapping.
        var lease = _options.FallbackLease;
        // Only the status matters here: SoapAsync throws on non-200, and the reply values are
        // ignored.
        await SoapAsync(gateway, "AddPortMapping",
        [
            ("NewRemoteHost", ""),
            ("NewExternalPort", externalPort.ToString()),
            ("NewProtocol", "TCP"),
            ("NewInternalPort", _internalPort.ToString()),
            ("NewInternalClient", gateway.InternalClient),
            ("NewEnabled", "1"),
            ("NewPortMappingDescription", MappingDescription),
            ("NewLeaseDuration", ((long)lease.TotalSeconds).ToString()),
        ], cancellationToken);

        // A zero lease is permanent: nothing to renew.
        var renewIn = lease > TimeSpan.Zero ? lease / 2 : Timeout.InfiniteTimeSpan;
        // IPv6 literals are bracketed for the URL, e.g. 2001:db8::1 becomes [2001:db8::1].
        var host = address.AddressFamily == AddressFamily.InterNetworkV6 ? $"[{address}]" : address.ToString();
        lock (_lock)
        {
            _mapping = new Mapping(gateway, externalPort);
            // The renewal time is null for a permanent lease.
            _status = new UpnpStatus(UpnpState.Mapped, $"https://{host}:{externalPort}", address.ToString(), externalPort,
                lease > TimeSpan.Zero ? DateTimeOffset.UtcNow + renewIn : null);
        }
        _log?.Invoke($"upnp: mapped {host}:{externalPort} to {gateway.InternalClient}:{_internalPort}");
        return renewIn;
    }

    /// <summary>
    /// Tries each discovered location in order, and the first with a WAN connection service wins.
    /// Listed exception types are remembered and the next location is tried. If none succeeds, the
    /// last remembered error throws; with no error, the result is null.
    /// </summary>
    private async Task<Gateway?> FindGatewayAsync(CancellationToken cancellationToken)
    {
        var locations = await _network.DiscoverAsync(SearchTargets, _options.DiscoveryTimeout, cancellationToken);
        string? error = null;
        foreach (var location in locations)
        {
            try
            {
                var (status, body) = await _network.RequestAsync(location, HttpMethod.Get,
                    new Dictionary<string, string>(), null, RequestTimeout, cancellationToken);
                // A failing description fetch is recorded as the error, and the next location is
                // tried.
                if (status != 200) { error = $"device description: HTTP {status}"; continue; }
                // A description without a WAN service is skipped without recording an error.
                if (FindService(body, location) is not { } service) continue;
                // A configured InternalClient overrides detection of the local address.
                var client = _options.InternalClient ?? await LocalAddressTowardAsync(location, cancellationToken);
                return new Gateway(service.ControlUrl, service.ServiceType, client);
            }
            catch (Exception e) when (e is HttpRequestException or TimeoutException or XmlException or SocketException or UriFormatException)
            {
                error = e.Message;
            }
        }
        // Reached only when no location returned a gateway; the message is from the last failure.
        if (error is not null) throw new UpnpException(error);
        return null;
    }

    /// <summary>The WANIPConnection (else WANPPPConnection) service of a device description.</summary>
    private static (Uri ControlUrl, string ServiceType)? FindService(byte[] description, Uri location)
    {
        var document = XDocument.Load(new MemoryStream(description));
        var services = document.Descendants().Where(e => e.Name.LocalName == "service")
            .Select(e => (Type: Child(e, "serviceType"), Control: Child(e, "controlURL")))
            .Where(s => s.Type is not null && s.Control is not null)
            .ToList();
        // Matching ":WANIPConnection:" accepts any version suffix, e.g. both ...:WANIPConnection:1
        // and :2.
        var chosen = services.FirstOrDefault(s => s.Type!.Contains(":WANIPConnection:", StringComparison.Ordinal));
        if (chosen.Type is null) chosen = services.FirstOrDefault(s => s.Type!.Contains(":WANPPPConnection:", StringComparison.Ordinal));
        // A default tuple has a null Type, which means neither service was found.
        if (chosen.Type is null) return null;
        var urlBase = document.Descendants().FirstOrDefault(e => e.Name.LocalName == "URLBase")?.Value.Trim();
        var baseUri = !string.IsNullOrEmpty(urlBase) && Uri.TryCreate(urlBase, UriKind.Absolute, out var b) ? b : location;
        return (new Uri(baseUri, chosen.Control!), chosen.Type!);
    }

    /// <summary>
    /// First direct child with that local name, trimmed; null when absent.
    /// </summary>
    private static string? Child(XElement element, string localName) =>
        element.Elements().FirstOrDefault(e => e.Name.LocalName == localName)?.Value.Trim();

    /// <summary>The local address the system would use to reach the gateway
    /// (a connected UDP socket sends nothing).</summary>
    private static async Task<string> LocalAddressTowardAsync(Uri location, CancellationToken cancellationToken)
    {
        var addresses = await Dns.GetHostAddressesAsync(location.DnsSafeHost, cancellationToken);
        // Prefers an IPv4 address of the gateway host, and falls back to the first one returned.
        var target = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses.First();
        using var socket = new Socket(target.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        socket.Connect(new IPEndPoint(target, location.Port));
        return ((IPEndPoint)socket.LocalEndPoint!).Address.ToString();
    }

    /// <summary>One SOAP action on the gateway's control URL; the leaf elements
    /// of the answer by name. A SOAP fault throws with its UPnP error.</summary>
    private async Task<Dictionary<string, string>> SoapAsync(Gateway gateway, string action,
        (string Name, string Value)[] arguments, CancellationToken cancellationToken)
    {
        var xml = new StringBuilder()
            .Append("<?xml version=\"1.0\"?>\r\n<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" ")
            .Append("s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body>")
            .Append("<u:").Append(action).Append(" xmlns:u=\"").Append(SecurityElement.Escape(gateway.ServiceType)).Append("\">");
        foreach (var (name, value) in arguments)
            xml.Append('<').Append(name).Append('>').Append(SecurityElement.Escape(value)).Append("</").Append(name).Append('>');
        xml.Append("</u:").Append(action).Append("></s:Body></s:Envelope>");
        var headers = new Dictionary<string, string>
        {
            ["Content-Type"] = "text/xml; charset=\"utf-8\"",
            ["SOAPAction"] = $"\"{gateway.ServiceType}#{action}\"",
        };
        var (status, body) = await _network.RequestAsync(gateway.ControlUrl, HttpMethod.Post, headers,
            Encoding.UTF8.GetBytes(xml.ToString()), RequestTimeout, cancellationToken);
        // Parsed before the status check so a fault body yields errorCode and errorDescription.
        var values = Leaves(body);
        if (status != 200)
        {
            values.TryGetValue("errorCode", out var code);
            values.TryGetValue("errorDescription", out var description);
            // For example, status 500 with errorCode 718 and no description gives "AddPortMapping:
            // UPnP error 718"; TrimEnd drops the trailing space. Without errorCode, only the HTTP
            // status is reported.
            throw new UpnpException(code is null
                ? $"{action}: HTTP {status}"
                : $"{action}: UPnP error {code} {description}".TrimEnd());
        }
        return values;
    }

    /// <summary>
    /// Maps the local name of each element without children to its trimmed text, keeping the first
    /// of duplicate names. An empty or malformed body gives an empty dictionary, so the caller
    /// falls back to reporting the HTTP status.
    /// </summary>
    private static Dictionary<string, string> Leaves(byte[] body)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        if (body.Length == 0) return values;
        try
        {
            foreach (var e in XDocument.Load(new MemoryStream(body)).Descendants().Where(e => !e.HasElements))
                values.TryAdd(e.Name.LocalName, e.Value.Trim());
        }
        catch (XmlException) { }
        return values;
    }
}
