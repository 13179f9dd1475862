using System.Net;
using System.Net.Sockets;
using VelneVel.Origin;
using VelneVel.Stubs.Upnp;

namespace VelneVel.Tests.Upnp;

public sealed class UpnpPortMapperTests
{
    internal static async Task<UpnpStatus> WaitForAsync(Func<UpnpStatus> status, UpnpState state)
    {
        for (int i = 0; i < 200 && status().State != state; i++) await Task.Delay(50);
        return status();
    }

    [Fact]
    public async Task Maps_the_port_on_the_gateway_renews_it_and_deletes_it_when_disposed()
    {
        await using var gateway = new UpnpGatewayStub();
        var mapper = new UpnpPortMapper(18784, new OriginUpnpOptions
        {
            SsdpEndpoint = gateway.SsdpEndpoint,
            DiscoveryTimeout = TimeSpan.FromMilliseconds(300),
            FallbackLease = TimeSpan.FromSeconds(2),
        });
        mapper.Start();

        var status = await WaitForAsync(() => mapper.Status, UpnpState.Mapped);
        Assert.Equal(UpnpState.Mapped, status.State);
        Assert.Equal(gateway.ExternalAddress, status.ExternalAddress);
        Assert.Equal(18784, status.ExternalPort);
        Assert.Equal($"https://{gateway.ExternalAddress}:18784", mapper.PublicEndpoint);
        var mapping = Assert.Single(gateway.Mappings);
        Assert.Equal(("TCP", 18784, "127.0.0.1", 18784, 2), (mapping.Protocol, mapping.ExternalPort,
            mapping.InternalClient, mapping.InternalPort, mapping.LeaseSeconds));

        // The stand-in drops a lease that runs out; a renewed one outlives its first expiry.
        await Task.Delay(TimeSpan.FromSeconds(2.5));
        Assert.Single(gateway.Mappings);

        await mapper.DisposeAsync();
        Assert.Empty(gateway.Mappings);
        Assert.Equal(UpnpState.Off, mapper.Status.State);
        Assert.Null(mapper.PublicEndpoint);
    }

    [Theory]
    [InlineData(false, UpnpState.Unavailable, "no UPnP gateway answered")]
    [InlineData(true, UpnpState.Failed, "AddPortMapping: UPnP error 718 ConflictInMappingEntry")]
    public async Task Reports_why_the_port_is_not_mapped(bool gatewayAnswers, UpnpState expected, string error)
    {
        await using var gateway = new UpnpGatewayStub { RefuseAddPortMapping = (718, "ConflictInMappingEntry") };
        // A UDP port that holds still and never answers stands for a network without a gateway.
        using var silent = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        silent.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        await using var mapper = new UpnpPortMapper(18784, new OriginUpnpOptions
        {
            SsdpEndpoint = gatewayAnswers ? gateway.SsdpEndpoint : (IPEndPoint)silent.LocalEndPoint!,
            DiscoveryTimeout = TimeSpan.FromMilliseconds(300),
        });
        mapper.Start();

        var status = await WaitForAsync(() => mapper.Status, expected);
        Assert.Equal(expected, status.State);
        Assert.Equal(error, status.LastError);
        Assert.Null(mapper.PublicEndpoint);
        Assert.Empty(gateway.Mappings);
    }
}
