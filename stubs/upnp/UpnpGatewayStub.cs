// Stand-in for a home router: a UPnP internet gateway device on loopback, for tests and local runs.
// It answers SSDP M-SEARCH (unicast, on a free UDP port of 127.0.0.1) with a LOCATION, serves a device
// description naming a WANIPConnection service, and answers the SOAP actions GetExternalIPAddress,
// AddPortMapping and DeletePortMapping from its own mapping table. It forwards nothing: the external
// address it reports is only a value (a documentation address) that nothing connects to.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace VelneVel.Stubs.Upnp;

/// <summary>
/// Plays an internet gateway device on loopback. An SSDP search on the UDP socket gets a reply
/// whose LOCATION points at the TCP listener. That listener serves the device description and SOAP
/// control calls, one request per connection. The constructor binds both sockets and starts their
/// loops, which run until DisposeAsync cancels the shared token and closes the sockets. Port
/// mappings live in a table keyed by protocol and external port, exposed through Mappings.
/// </summary>
public sealed record PortMapping(string Protocol, int ExternalPort, string InternalClient, int InternalPort,
    string Description, int LeaseSeconds, DateTimeOffset? ExpiresAt);

public sealed class UpnpGatewayStub : IAsyncDisposable
{
    public const string DeviceType = "urn:schemas-upnp-org:device:InternetGatewayDevice:1";
    public const string ServiceType = "urn:schemas-upnp-org:service:WANIPConnection:1";
    public const string DescriptionPath = "/rootDesc.xml";
    public const string ControlPath = "/ctl/IPConn";

    private readonly Socket _ssdp = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    private readonly TcpListener _http = new(IPAddress.Loopback, 0);
    private readonly ConcurrentDictionary<(string, int), PortMapping> _table = new();
    private readonly string _uuid = Guid.NewGuid().ToString();
    private readonly CancellationTokenSource _stop = new();
    private readonly List<Task> _loops = [];

    public UpnpGatewayStub()
    {
        _ssdp.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        _http.Start();
        _loops.Add(Task.Run(SsdpLoopAsync));
        _loops.Add(Task.Run(HttpLoopAsync));
    }

    /// <summary>The WAN address reported by GetExternalIPAddress (never contacted).</summary>
    public string ExternalAddress => "203.0.113.7";
    /// <summary>Where M-SEARCH requests go (127.0.0.1, a free port).</summary>
    public IPEndPoint SsdpEndpoint => (IPEndPoint)_ssdp.LocalEndPoint!;
    public Uri Location => new($"http://127.0.0.1:{((IPEndPoint)_http.LocalEndpoint).Port}{DescriptionPath}");
    /// <summary>When set, every AddPortMapping is refused with this UPnP error.</summary>
    public (int Code, string Description)? RefuseAddPortMapping { get; set; }
    public Action<string>? Log { get; set; }

    public IReadOnlyList<PortMapping> Mappings => [.. _table.Values];

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _ssdp.Dispose();
        _http.Stop();
        try { await Task.WhenAll(_loops); } catch (Exception) { }
        _stop.Dispose();
    }

    // -- SSDP ---------------------------------------------------------------------

    private async Task SsdpLoopAsync()
    {
        var buffer = new byte[8192];
        while (!_stop.IsCancellationRequested)
        {
            SocketReceiveFromResult received;
            try { received = await _ssdp.ReceiveFromAsync(buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), _stop.Token); }
            catch (SocketException e) when (e.SocketErrorCode is SocketError.ConnectionReset or SocketError.ConnectionRefused) { continue; }
            catch (Exception) { return; }
            var lines = Encoding.ASCII.GetString(buffer, 0, received.ReceivedBytes).Split("\r\n");
            if (!lines[0].StartsWith("M-SEARCH * HTTP/1.1", StringComparison.OrdinalIgnoreCase)) continue;
            var headers = Headers(lines.Skip(1));
            if (headers.GetValueOrDefault("MAN") != "\"ssdp:discover\"" || headers.GetValueOrDefault("ST") is not { } st) continue;
            if (st is not (DeviceType or ServiceType)) continue;
            var answer = $"HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=1800\r\nEXT:\r\nLOCATION: {Location}\r\n" +
                         $"SERVER: VelneVel-UpnpStub/1.0 UPnP/1.1\r\nST: {st}\r\nUSN: uuid:{_uuid}::{st}\r\n\r\n";
            try { await _ssdp.SendToAsync(Encoding.ASCII.GetBytes(answer), SocketFlags.None, received.RemoteEndPoint, _stop.Token); }
            catch (SocketException) { }
            catch (Exception) { return; }
        }
    }

    private static Dictionary<string, string> Headers(IEnumerable<string> lines)
    {
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines)
        {
            int colon = line.IndexOf(':');
            if (colon > 0) headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
        }
        return headers;
    }

    // -- HTTP ---------------------------------------------------------------------

    private async Task HttpLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _http.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception) { return; }
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    /// <summary>One request per connection (Connection: close).</summary>
    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        try
        {
            var stream = client.GetStream();
            var head = new List<byte>();
            var one = new byte[1];
            while (head.Count < 16384 && !(head.Count >= 4 && head[^4] == '\r' && head[^3] == '\n' && head[^2] == '\r' && head[^1] == '\n'))
            {
                if (await stream.ReadAsync(one, _stop.Token) == 0) return;
                head.Add(one[0]);
            }
            var lines = Encoding.ASCII.GetString([.. head]).Split("\r\n");
            var requestLine = lines[0].Split(' ');
            if (requestLine.Length < 3) return;
            var headers = Headers(lines.Skip(1));
            var body = new byte[int.TryParse(headers.GetValueOrDefault("Content-Length"), out var length) ? Math.Clamp(length, 0, 1 << 20) : 0];
            await stream.ReadExactlyAsync(body, _stop.Token);

            var (status, content) = (requestLine[0], requestLine[1]) switch
            {
                ("GET", DescriptionPath) => (200, Description()),
                ("POST", ControlPath) => Control(headers.GetValueOrDefault("SOAPAction") ?? "", body),
                _ => (404, ""),
            };
            var bytes = Encoding.UTF8.GetBytes(content);
            var reason = status switch { 200 => "OK", 404 => "Not Found", _ => "Internal Server Error" };
            var response = $"HTTP/1.1 {status} {reason}\r\nContent-Type: text/xml; charset=\"utf-8\"\r\n" +
                           $"Content-Length: {bytes.Length}\r\nConnection: close\r\n\r\n";
            await stream.WriteAsync(Encoding.ASCII.GetBytes(response), _stop.Token);
            await stream.WriteAsync(bytes, _stop.Token);
        }
        catch (Exception e) when (e is IOException or SocketException or OperationCanceledException or EndOfStreamException) { }
    }

    /// <summary>
    /// The description names /WANIPCn.xml and /evt/IPConn, but ServeAsync answers both with 404,
    /// where a real device serves the service description and event subscriptions.
    /// </summary>
    private string Description() =>
        $"""
        <?xml version="1.0"?>
        <root xmlns="urn:schemas-upnp-org:device-1-0">
          <specVersion><major>1</major><minor>0</minor></specVersion>
          <device>
            <deviceType>{DeviceType}</deviceType>
            <friendlyName>VelneVel stand-in router</friendlyName>
            <UDN>uuid:{_uuid}</UDN>
            <deviceList><device>
              <deviceType>urn:schemas-upnp-org:device:WANDevice:1</deviceType>
              <deviceList><device>
                <deviceType>urn:schemas-upnp-org:device:WANConnectionDevice:1</deviceType>
                <serviceList><service>
                  <serviceType>{ServiceType}</serviceType>
                  <serviceId>urn:upnp-org:serviceId:WANIPConn1</serviceId>
                  <controlURL>{ControlPath}</controlURL>
                  <eventSubURL>/evt/IPConn</eventSubURL>
                  <SCPDURL>/WANIPCn.xml</SCPDURL>
                </service></serviceList>
              </device></deviceList>
            </device></deviceList>
          </device>
        </root>
        """;

    // -- SOAP ---------------------------------------------------------------------

    private (int, string) Control(string soapAction, byte[] body)
    {
        var action = soapAction.Trim('"');
        int hash = action.IndexOf('#');
        if (hash < 0 || action[..hash] != ServiceType) return Fault(401, "Invalid Action");
        action = action[(hash + 1)..];
        Dictionary<string, string> args;
        try
        {
            var call = XDocument.Load(new MemoryStream(body)).Descendants().FirstOrDefault(e => e.Name.LocalName == action);
            if (call is null) return Fault(401, "Invalid Action");
            args = call.Elements().ToDictionary(e => e.Name.LocalName, e => e.Value.Trim());
        }
        catch (XmlException) { return Fault(402, "Invalid Args"); }
        Log?.Invoke($"upnp stub: {action} {string.Join(' ', args.Select(a => $"{a.Key}={a.Value}"))}");
        return action switch
        {
            "GetExternalIPAddress" => Answer(action, ("NewExternalIPAddress", ExternalAddress)),
            "AddPortMapping" => AddPortMapping(args),
            "DeletePortMapping" => DeletePortMapping(args),
            _ => Fault(401, "Invalid Action"),
        };
    }

    private (int, string) AddPortMapping(Dictionary<string, string> args)
    {
        if (RefuseAddPortMapping is { } refusal) return Fault(refusal.Code, refusal.Description);
        if (!Port(args, "NewExternalPort", out var externalPort) || !Port(args, "NewInternalPort", out var internalPort) ||
            args.GetValueOrDefault("NewProtocol") is not ("TCP" or "UDP") ||
            !IPAddress.TryParse(args.GetValueOrDefault("NewInternalClient"), out _) ||
            !int.TryParse(args.GetValueOrDefault("NewLeaseDuration"), out var lease) || lease < 0)
            return Fault(402, "Invalid Args");
        // A renewal replaces the entry with a new lease.
        var key = (args["NewProtocol"], externalPort);
        // Unlike a real gateway, the stub never refuses an external port already mapped to another
        // client and never removes an entry once ExpiresAt passes: the entry is overwritten and
        // stays until deleted.
        _table[key] = new PortMapping(key.Item1, externalPort, args["NewInternalClient"], internalPort,
            args.GetValueOrDefault("NewPortMappingDescription") ?? "", lease,
            lease == 0 ? null : DateTimeOffset.UtcNow.AddSeconds(lease));
        return Answer("AddPortMapping");
    }

    private (int, string) DeletePortMapping(Dictionary<string, string> args)
    {
        if (!Port(args, "NewExternalPort", out var externalPort) || args.GetValueOrDefault("NewProtocol") is not { } protocol)
            return Fault(402, "Invalid Args");
        // Removing a mapping that does not exist still answers success here, while a real gateway
        // returns UPnP error 714.
        _table.TryRemove((protocol, externalPort), out _);
        return Answer("DeletePortMapping");
    }

    private static bool Port(Dictionary<string, string> args, string name, out int port) =>
        int.TryParse(args.GetValueOrDefault(name), out port) && port is > 0 and <= 65535;

    private static (int, string) Answer(string action, params (string Name, string Value)[] values) =>
        (200, Envelope($"<u:{action}Response xmlns:u=\"{ServiceType}\">" +
            string.Concat(values.Select(v => $"<{v.Name}>{SecurityElement.Escape(v.Value)}</{v.Name}>")) +
            $"</u:{action}Response>"));

    private static (int, string) Fault(int code, string description) =>
        (500, Envelope("<s:Fault><faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring><detail>" +
            "<UPnPError xmlns=\"urn:schemas-upnp-org:control-1-0\">" +
            $"<errorCode>{code}</errorCode><errorDescription>{SecurityElement.Escape(description)}</errorDescription>" +
            "</UPnPError></detail></s:Fault>"));

    private static string Envelope(string body) =>
        "<?xml version=\"1.0\"?>\r\n<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
        "s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body>" + body + "</s:Body></s:Envelope>";
}
