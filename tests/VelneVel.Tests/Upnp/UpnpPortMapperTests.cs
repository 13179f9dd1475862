/*
 * Checks the port mapper's status and error text in two cases: no gateway answers, or the gateway
 * refuses AddPortMapping. WaitUntilAsync is the polling helper shared with the origin test.
 */
using System.Net;
using System.Net.Sockets;
using VelneVel.Origin;
using VelneVel.Stubs.Upnp;

namespace VelneVel.Tests.Upnp;

public sealed class UpnpPortMapperTests
{
    /// <summary>Polls until <paramref name="done"/> holds, for at most 30 s.</summary>
    internal static async Task WaitUntilAsync(Func<bool> done)
    {
        // Unlike the relay tests' helper, this one never asserts on timeout; callers assert after
        // it returns.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!done() && DateTime.UtcNow < deadline) await Task.Delay(50);
    }

    [Theory]
    [InlineData(false, UpnpState.Unavailable, "no UPnP gateway answered")]
    [InlineData(true, UpnpState.Failed, "AddPortMapping: UPnP error 718 ConflictInMappingEntry")]
    public async Task Reports_why_the_port_is_not_mapped(bool gatewayAnswers, UpnpState expected, string error)
    {
        // The stub always refuses with error 718, but in the silent case it is never contacted.
        await using var gateway = new UpnpGatewayStub { RefuseAddPortMapping = (718, "ConflictInMappingEntry") };
        // A UDP port that holds still and never answers stands for a network without a gateway.
        using var silent = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        silent.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        // The mapper asks for port 18784 and sends discovery to either the stub or the silent
        // socket.
        await using var mapper = new UpnpPortMapper(18784, new OriginUpnpOptions
        {
            SsdpEndpoint = gatewayAnswers ? gateway.SsdpEndpoint : (IPEndPoint)silent.LocalEndPoint!,
            DiscoveryTimeout = TimeSpan.FromMilliseconds(300),
        });
        mapper.Start();

        await WaitUntilAsync(() => mapper.Status.State == expected);
        Assert.Equal((expected, error), (mapper.Status.State, mapper.Status.LastError));
        // Neither outcome yields a public endpoint or leaves a mapping on the gateway.
        Assert.Null(mapper.PublicEndpoint);
        Assert.Empty(gateway.Mappings);
    }
}
