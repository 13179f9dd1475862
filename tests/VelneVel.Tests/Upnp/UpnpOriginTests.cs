/*
 * Starts an OriginServer with UPnP pointed at a gateway stub. It checks the mapping's fields, the
 * lease renewal, the public endpoint carried in the invitation and in the endpoints reply, and the
 * mapping's removal once the server is disposed.
 */
using System.Net;
using VelneVel.Index;
using VelneVel.Origin;
using VelneVel.Protocol.Pairing;
using VelneVel.Stubs.Upnp;
using VelneVel.Tests.Origin;

namespace VelneVel.Tests.Upnp;

public sealed class UpnpOriginTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("velnevel-upnp-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task An_origin_with_upnp_on_maps_renews_and_publishes_its_port_and_unmaps_it_when_stopped()
    {
        await using var gateway = new UpnpGatewayStub();
        var share = Directory.CreateDirectory(Path.Combine(_dir, "share")).FullName;
        // Watching is off, and the short fallback lease makes renewal happen within the wait.
        var server = await OriginServer.StartAsync(new OriginOptions
        {
            Roots = [new IndexRoot(share)],
            StateDirectory = Path.Combine(_dir, "state"),
            Port = 0,
            Bind = IPAddress.Loopback,
            Watch = false,
            Upnp = new OriginUpnpOptions
            {
                SsdpEndpoint = gateway.SsdpEndpoint,
                DiscoveryTimeout = TimeSpan.FromMilliseconds(300),
                FallbackLease = TimeSpan.FromSeconds(2),
            },
        });
        try
        {
            await UpnpPortMapperTests.WaitUntilAsync(() => server.UpnpStatus.State == UpnpState.Mapped);
            // The public endpoint is the gateway's external address with the origin's own port.
            var endpoint = $"https://{gateway.ExternalAddress}:{server.Port}";
            Assert.Equal(endpoint, server.UpnpStatus.PublicEndpoint);
            // The external port defaults to the origin's, the internal client to the address facing the gateway.
            var mapping = Assert.Single(gateway.Mappings);
            // The lease asked for is 2 seconds, the FallbackLease set above.
            Assert.Equal(("TCP", server.Port, "127.0.0.1", server.Port, 2), (mapping.Protocol, mapping.ExternalPort,
                mapping.InternalClient, mapping.InternalPort, mapping.LeaseSeconds));
            // The lease is renewed.
            await UpnpPortMapperTests.WaitUntilAsync(() => gateway.Mappings.Single().ExpiresAt > mapping.ExpiresAt);
            Assert.True(gateway.Mappings.Single().ExpiresAt > mapping.ExpiresAt);

            // The phone talks to the loopback endpoint only; the public one is just carried.
            var qrText = server.IssueInvitation().QrText;
            Assert.Contains(PairingInvitation.Decode(qrText).Endpoints, e => e.Kind == EndpointKind.Public && e.Url == endpoint);
            using var phone = new Phone(qrText);
            Assert.Equal(200, (await phone.PairAsync()).Status);
            var reply = await phone.SendAsync("GET", OriginServer.EndpointsPath);
            Assert.Equal(200, reply.Status);
            Assert.Contains(endpoint, Phone.Json(reply.Body).GetProperty("endpoints").EnumerateArray()
                .Select(e => e.GetProperty("url").GetString()));
        }
        finally
        {
            // Disposing in finally lets the check after the block see whether the mapping was
            // removed even when an assertion fails.
            await server.DisposeAsync();
        }
        // Stopping the server must remove its mapping from the gateway.
        Assert.Empty(gateway.Mappings);
    }
}
