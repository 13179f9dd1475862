using System.Net;
using System.Net.Sockets;
using System.Text;

namespace VelneVel.Origin;

/// <summary>The default <see cref="IUpnpNetwork"/>: SSDP M-SEARCH over UDP to
/// the SSDP endpoint (the standard multicast group unless given), HTTP through
/// HttpClient without a proxy (the gateway is on the local link).</summary>
public sealed class UpnpNetwork : IUpnpNetwork, IDisposable
{
    public static readonly IPEndPoint DefaultSsdpEndpoint = new(IPAddress.Parse("239.255.255.250"), 1900);

    private readonly IPEndPoint _ssdp;
    /// <summary>
    /// No redirects are followed, so only the address the gateway named is contacted.
    /// </summary>
    private readonly HttpClient _http = new(new SocketsHttpHandler { UseProxy = false, AllowAutoRedirect = false });

    public UpnpNetwork(IPEndPoint? ssdpEndpoint = null) => _ssdp = ssdpEndpoint ?? DefaultSsdpEndpoint;

    /// <summary>Sends one M-SEARCH per target and collects the distinct
    /// LOCATION URLs answered within the timeout.</summary>
    public async Task<IReadOnlyList<Uri>> DiscoverAsync(IReadOnlyList<string> searchTargets, TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.Bind(new IPEndPoint(IPAddress.Any, 0));
        // A TTL of 2 keeps the multicast search within the local network and one router beyond.
        socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 2);
        // MX is the number of seconds a device may delay its answer. The timeout is rounded up and
        // kept within 1 to 5, e.g. 2.5 s gives 3 and 10 s gives 5.
        int mx = Math.Clamp((int)Math.Ceiling(timeout.TotalSeconds), 1, 5);
        foreach (var target in searchTargets)
        {
            var message = $"M-SEARCH * HTTP/1.1\r\nHOST: {_ssdp}\r\nMAN: \"ssdp:discover\"\r\nMX: {mx}\r\nST: {target}\r\n\r\n";
            // No route to the group (no network) means no gateway answers.
            try { await socket.SendToAsync(Encoding.ASCII.GetBytes(message), SocketFlags.None, _ssdp, cancellationToken); }
            catch (SocketException) { }
        }

        var found = new List<Uri>();
        using var window = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        window.CancelAfter(timeout);
        var buffer = new byte[8192];
        EndPoint any = new IPEndPoint(IPAddress.Any, 0);
        // Answers are read until the timeout window ends; a caller cancellation propagates instead
        // of ending the loop.
        while (true)
        {
            SocketReceiveFromResult received;
            try { received = await socket.ReceiveFromAsync(buffer, SocketFlags.None, any, window.Token); }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { break; }
            // An ICMP "port unreachable" from a target with no listener.
            catch (SocketException e) when (e.SocketErrorCode is SocketError.ConnectionReset or SocketError.ConnectionRefused) { continue; }
            // Duplicates are dropped, since one device may answer once per search target.
            if (Location(Encoding.ASCII.GetString(buffer, 0, received.ReceivedBytes)) is { } location && !found.Contains(location))
                found.Add(location);
        }
        return found;
    }

    /// <summary>The LOCATION header of an SSDP "200 OK" answer.</summary>
    private static Uri? Location(string answer)
    {
        // Splitting on LF and trimming each piece also handles CRLF line ends.
        var lines = answer.Split('\n');
        if (!lines[0].StartsWith("HTTP/1.1 200", StringComparison.OrdinalIgnoreCase)) return null;
        foreach (var line in lines.Skip(1))
        {
            int colon = line.IndexOf(':');
            if (colon <= 0 || !line[..colon].Trim().Equals("LOCATION", StringComparison.OrdinalIgnoreCase)) continue;
            // The first LOCATION header decides. One that is not an absolute http or https URL
            // drops the whole answer.
            return Uri.TryCreate(line[(colon + 1)..].Trim(), UriKind.Absolute, out var uri) &&
                   (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) ? uri : null;
        }
        return null;
    }

    public async Task<(int statusCode, byte[] body)> RequestAsync(Uri url, HttpMethod method,
        IReadOnlyDictionary<string, string> headers, byte[]? body, TimeSpan timeout, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, url);
        if (body is not null) request.Content = new ByteArrayContent(body);
        // Headers the request refuses, such as Content-Type, go on the content. Without a body
        // they are dropped.
        foreach (var (name, value) in headers)
            if (!request.Headers.TryAddWithoutValidation(name, value))
                request.Content?.Headers.TryAddWithoutValidation(name, value);
        using var window = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        window.CancelAfter(timeout);
        try
        {
            using var response = await _http.SendAsync(request, window.Token);
            return ((int)response.StatusCode, await response.Content.ReadAsByteArrayAsync(window.Token));
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Only the timeout window becomes a TimeoutException; a caller cancellation propagates
            // as is.
            throw new TimeoutException($"{url.Authority} did not answer within {timeout.TotalSeconds:0.#} s");
        }
    }

    public void Dispose() => _http.Dispose();
}
