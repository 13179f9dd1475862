using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using VelneVel.Origin;
using VelneVel.Origin.Relay;
using VelneVel.Protocol;
using VelneVel.Protocol.Crypto;
using VelneVel.Protocol.Json;
using VelneVel.Protocol.Pairing;
using VelneVel.Protocol.V3;
using VelneVel.Stubs.Relay;

namespace VelneVel.Tests.Relay;

/// <summary>An origin whose settings turn the relay on, against the stand-in relay, and a phone
/// that pairs on the LAN, fetches its relay credentials, then reaches the origin through the relay.</summary>
public sealed class RelayEndToEndTests : IAsyncLifetime
{
    readonly string _temp = Directory.CreateTempSubdirectory("velnevel-relay-").FullName;
    RelayStubServer _relay = null!;
    OriginHost _host = null!;

    internal static async Task WaitUntil(Func<bool> condition)
    {
        for (int i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    public async Task InitializeAsync()
    {
        var root = Directory.CreateDirectory(Path.Combine(_temp, "share")).FullName;
        File.WriteAllText(Path.Combine(root, "a.txt"), "relayed");
        _relay = await RelayStubServer.StartAsync();
        _host = new OriginHost(Path.Combine(_temp, "state"), bind: IPAddress.Loopback);
        await _host.UpdateSettingsAsync(s => s with
            { Folders = [root], Port = 0, RelayEnabled = true, RelayUrl = _relay.BaseUrl.AbsoluteUri });
        await _host.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await _host.DisposeAsync();
        await _relay.DisposeAsync();
        Directory.Delete(_temp, recursive: true);
    }

    [Fact]
    public async Task OriginEnrollsConnectsAndAnswersThroughTheRelayAsItDoesDirectly()
    {
        await WaitUntil(() => _host.Status()!.Relay.State == RelayState.Connected);
        var status = _host.Status()!;
        Assert.True(_relay.IsBridged(status.Relay.TunnelID!));

        using var phone = new TunnelPhone(_host.CreatePairingInvite().QrText);
        await phone.PairAsync();
        var (code, body) = await phone.SendAsync("GET", RelayPhoneCredentials.Path);
        Assert.Equal(200, code);
        var credentials = JsonRead.Object(JsonRead.Parse(body));
        Assert.Equal((status.Relay.TunnelID, status.DeviceID, _relay.BaseUrl.AbsoluteUri.TrimEnd('/')),
            (JsonRead.Str(credentials, "tunnelID"), JsonRead.Str(credentials, "targetDeviceID"), JsonRead.Str(credentials, "relayBaseURL")));

        var hello = V3Protocol.Encode(new V3HelloRequest(1, "test").ToJson());
        var direct = await phone.SendAsync("POST", V3Route.Hello.Path(), hello);
        var relayed = await phone.SendAsync("POST", V3Route.Hello.Path(), hello,
            new Uri(_relay.BaseUrl, $"v2/tunnels/{status.Relay.TunnelID}/origin/"), JsonRead.Str(credentials, "relayToken"));
        Assert.Equal(200, relayed.Status);
        var roots = (byte[] b) => V3Response.Decode(b, V3HelloResponse.FromJson).Roots.Select(r => (r.RootItemID, r.DisplayName));
        Assert.Equal(roots(direct.Body), roots(relayed.Body));
    }

    /// <summary>A phone from the protocol library that sends its signed, sealed requests either
    /// to the origin's LAN endpoint or through a relay tunnel, and opens the sealed answers.</summary>
    sealed class TunnelPhone : IDisposable
    {
        const string DeviceID = "relay-phone";
        readonly byte[] _key = P256.NewPrivateKey();
        readonly PairingInvitation _invitation;
        readonly HttpClient _http;
        string _session = "";
        ulong _sequence;

        public TunnelPhone(string qrText)
        {
            _invitation = PairingInvitation.Decode(qrText);
            var handler = new SocketsHttpHandler();
            handler.SslOptions.RemoteCertificateValidationCallback = (_, certificate, _, _) => certificate is not null
                && SHA256.HashData(certificate.GetRawCertData()).AsSpan().SequenceEqual(_invitation.TlsCertificateSha256);
            _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
        }

        Uri Direct(string target) => new(new Uri(_invitation.Endpoints[0].Url), target);

        public async Task PairAsync()
        {
            var request = PairRequest.Make(_invitation, DeviceID, "Test iPhone", "iPhone", _key);
            using var response = await _http.PostAsync(Direct("/macasnas/v2/pair"),
                new ByteArrayContent(request.Body()) { Headers = { ContentType = new("application/json") } });
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var paired = PairResponse.FromJson(JsonRead.Object(JsonRead.Parse(await response.Content.ReadAsByteArrayAsync())));
            paired.Verify(request, _invitation.MacIdentityPublicKey);
            _session = paired.SessionID;
        }

        public async Task<(int Status, byte[] Body)> SendAsync(string method, string target, byte[]? plaintext = null,
            Uri? tunnel = null, string? relayToken = null)
        {
            var sequence = ++_sequence;
            byte[] body = plaintext is null ? [] : DirectTransportCrypto.Encode(DirectTransportCrypto.Seal(plaintext, _session,
                DeviceID, _invitation.MacDeviceID, _invitation.MacAgreementPublicKey,
                new MessageContext(method, target, DirectHttp.RequestContextContentType, sequence)), EnvelopeEncoding.Json);
            var headers = PairedRequestAuth.Sign(method, target, body, DeviceID, _key, sequence, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            headers[DirectHttp.TransportHeader] = DirectHttp.TransportHeaderValue;
            headers[DirectHttp.SessionIDHeader] = _session;
            headers[DirectHttp.SenderDeviceIDHeader] = DeviceID;
            headers[DirectHttp.RecipientDeviceIDHeader] = _invitation.MacDeviceID;
            headers[DirectHttp.SequenceHeader] = sequence.ToString(CultureInfo.InvariantCulture);
            headers[DirectHttp.EnvelopeVersionHeader] = DirectHttp.EnvelopeVersion2;
            using var message = new HttpRequestMessage(new HttpMethod(method),
                tunnel is null ? Direct(target) : new Uri(tunnel, target.TrimStart('/')));
            foreach (var (name, value) in headers) message.Headers.TryAddWithoutValidation(name, value);
            if (relayToken is not null) message.Headers.Add(RelayStubServer.PhoneAuthorizationHeader, "Bearer " + relayToken);
            if (body.Length > 0)
                message.Content = new ByteArrayContent(body) { Headers = { ContentType = new MediaTypeHeaderValue(DirectHttp.EnvelopeContentType) } };
            using var response = await _http.SendAsync(message);
            var bytes = await response.Content.ReadAsByteArrayAsync();
            if (!response.IsSuccessStatusCode) return ((int)response.StatusCode, bytes);
            // Sealed to this phone and signed by the origin, whichever way it came.
            var sealedResponse = DirectTransportCrypto.Decode(bytes, EnvelopeEncoding.Json);
            var binding = RequestBinding.Create(method, target, sequence, body,
                headers.ToDictionary(h => h.Key.ToLowerInvariant(), h => h.Value), _session, DeviceID, _invitation.MacDeviceID);
            ResponseAuth.Verify(sealedResponse, binding, ResponseMetadata.Create((int)response.StatusCode, null,
                response.Headers.ETag?.ToString()), _invitation.MacIdentityPublicKey);
            return ((int)response.StatusCode, DirectTransportCrypto.OpenWithAny(sealedResponse, ClientKeys.ResponseKeyCandidates(_key),
                _session, _invitation.MacDeviceID, DeviceID, new MessageContext(method, target, "application/json", sequence)));
        }

        public void Dispose() => _http.Dispose();
    }
}
