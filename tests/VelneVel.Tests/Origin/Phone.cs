/*
 * Plays the phone side of pairing and the direct transport against a running origin over HTTP.
 * PairAsync comes first, because SendAsync seals and signs with the SessionID it stores. Each
 * SendAsync takes the next sequence number and uses it in the sealed envelope's context, the
 * signed headers and the response binding. It also keeps the exact request so ReplayLastAsync can
 * resend it. SendRawAsync hands back non-2xx answers as raw bytes, but requires every 2xx answer
 * to be an envelope signed by the origin's identity key, which it verifies and then opens with the
 * phone's response keys. Setting Relay routes the same requests through a tunnel URL with a bearer
 * token.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using VelneVel.Protocol;
using VelneVel.Protocol.Crypto;
using VelneVel.Protocol.Json;
using VelneVel.Protocol.Pairing;
using VelneVel.Protocol.V3;

namespace VelneVel.Tests.Origin;

/// <summary>A phone built from the protocol library: pairs from the QR text, signs and seals
/// its requests in the direct transport, verifies the origin's signature on each sealed
/// response and opens it with its own keys.</summary>
internal sealed class Phone : IDisposable
{
    /// <summary>
    /// Status and body of an answer: for 2xx the body is the opened plaintext, otherwise the bytes
    /// as received; the Content-Range is kept for range requests.
    /// </summary>
    public sealed record Reply(int Status, byte[] Body, string? ContentRange = null);

    /// <summary>
    /// One P256 key is used to sign the pair request and each request's headers, and ClientKeys
    /// derives the response-key candidates from it.
    /// </summary>
    readonly byte[] _key = P256.NewPrivateKey();
    readonly HttpClient _http;
    /// <summary>
    /// Pre-incremented from zero, so the first request carries sequence 1 and no sequence repeats
    /// within one Phone.
    /// </summary>
    ulong _sequence;
    (string Method, string Target, Dictionary<string, string> Headers, byte[] Body)? _last;

    public Phone(string qrText, string deviceID = "phone-1")
    {
        // The decoded invitation supplies the certificate pin, the endpoint, the origin's device
        // ID and both origin public keys for every later call.
        Invitation = PairingInvitation.Decode(qrText);
        DeviceID = deviceID;
        // The phone pins the certificate the invitation names.
        var handler = new SocketsHttpHandler();
        // Accepts a server certificate only when the SHA-256 of its raw data equals the
        // invitation's pin; a null certificate is refused, and chain or name errors are not
        // consulted.
        handler.SslOptions.RemoteCertificateValidationCallback = (_, certificate, _, _) =>
            certificate is not null && SHA256.HashData(certificate.GetRawCertData()).AsSpan()
                .SequenceEqual(Invitation.TlsCertificateSha256);
        // Only the first endpoint becomes the base address; a relay replaces it per request with
        // an absolute tunnel URI.
        _http = new HttpClient(handler) { BaseAddress = new Uri(Invitation.Endpoints[0].Url) };
    }

    public PairingInvitation Invitation { get; }
    public string DeviceID { get; }
    /// <summary>
    /// Empty until PairAsync succeeds.
    /// </summary>
    public string SessionID { get; private set; } = "";

    /// <summary>When set, requests go through this relay tunnel with its phone token instead of to the LAN endpoint.</summary>
    public (Uri Tunnel, string Token)? Relay { get; set; }

    /// <summary>POSTs a pair request; a 200 answer is verified and its session kept.</summary>
    public async Task<(int Status, string? Error)> PairAsync(byte[]? code = null)
    {
        // A code override lets a test send a wrong pairing code inside an otherwise valid
        // invitation.
        var request = PairRequest.Make(code is null ? Invitation : Invitation with { PairingCode = code },
            DeviceID, "Test iPhone", "iPhone", _key);
        using var response = await _http.PostAsync("/macasnas/v2/pair",
            new ByteArrayContent(request.Body()) { Headers = { ContentType = new("application/json") } });
        var body = JsonRead.Object(JsonRead.Parse(await response.Content.ReadAsByteArrayAsync()));
        // Any non-200 answer is read as a JSON object with an error field and returned without
        // verification.
        if (response.StatusCode != System.Net.HttpStatusCode.OK) return ((int)response.StatusCode, JsonRead.Str(body, "error"));
        var paired = PairResponse.FromJson(body);
        // Verify checks the origin's signature over this request against the invitation's identity
        // key and throws on mismatch, so the session is kept only after it passes.
        paired.Verify(request, Invitation.MacIdentityPublicKey);
        SessionID = paired.SessionID;
        return (200, null);
    }

    /// <summary>A signed direct-transport request. <paramref name="plaintext"/> travels sealed to
    /// the origin; <paramref name="tamper"/> changes the sealed envelope before it is signed.</summary>
    public Task<Reply> SendAsync(string method, string target, byte[]? plaintext = null,
        string responseType = "application/json", string? range = null, Func<byte[], byte[]>? tamper = null)
    {
        // The sequence is taken once, so the same number goes into the sealed context, the
        // signature and the sequence header.
        ulong sequence = ++_sequence;
        // Without plaintext, the body stays empty: zero bytes are signed and the request goes out
        // with no content.
        byte[] body = [];
        if (plaintext is not null)
        {
            var sealedRequest = DirectTransportCrypto.Seal(plaintext, SessionID, DeviceID, Invitation.MacDeviceID,
                Invitation.MacAgreementPublicKey,
                new MessageContext(method, target, DirectHttp.RequestContextContentType, sequence));
            body = DirectTransportCrypto.Encode(sealedRequest, EnvelopeEncoding.Json);
            // Tampering happens before Sign, so the signature covers the altered bytes and only
            // the envelope's own checks can catch the change.
            if (tamper is not null) body = tamper(body);
        }
        // Signs method, target, body, device ID, sequence and the current Unix time; the transport
        // headers below are added to the returned dictionary afterwards.
        var headers = PairedRequestAuth.Sign(method, target, body, DeviceID, _key, sequence,
            DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        headers[DirectHttp.TransportHeader] = DirectHttp.TransportHeaderValue;
        headers[DirectHttp.SessionIDHeader] = SessionID;
        headers[DirectHttp.SenderDeviceIDHeader] = DeviceID;
        headers[DirectHttp.RecipientDeviceIDHeader] = Invitation.MacDeviceID;
        headers[DirectHttp.SequenceHeader] = sequence.ToString(CultureInfo.InvariantCulture);
        headers[DirectHttp.EnvelopeVersionHeader] = DirectHttp.EnvelopeVersion2;
        if (range is not null) headers["Range"] = range;
        // Keeps the headers dictionary and body as sent, so a replay reuses the same signature,
        // timestamp and sequence.
        _last = (method, target, headers, body);
        return SendRawAsync(method, target, headers, body, sequence, responseType);
    }

    /// <summary>Sends the previous request again, byte for byte.</summary>
    public Task<Reply> ReplayLastAsync()
    {
        // Throws if nothing has been sent yet; the sequence is read back from the stored header,
        // and the response type is fixed to JSON.
        var (method, target, headers, body) = _last!.Value;
        return SendRawAsync(method, target, headers, body, ulong.Parse(headers[DirectHttp.SequenceHeader]), "application/json");
    }

    async Task<Reply> SendRawAsync(string method, string target, Dictionary<string, string> headers, byte[] body,
        ulong sequence, string responseType)
    {
        // With a relay, the leading slash is trimmed so the target resolves under the tunnel path
        // instead of replacing it; otherwise the target stays relative to the LAN base address.
        using var message = new HttpRequestMessage(new HttpMethod(method), Relay is { } relay
            ? new Uri(relay.Tunnel, target.TrimStart('/')) : new Uri(target, UriKind.Relative));
        // TryAddWithoutValidation sends each header value exactly as it was signed.
        foreach (var (name, value) in headers) message.Headers.TryAddWithoutValidation(name, value);
        if (Relay is { } tunnel)
            message.Headers.Add(VelneVel.Stubs.Relay.RelayStubServer.PhoneAuthorizationHeader, "Bearer " + tunnel.Token);
        if (body.Length > 0)
            message.Content = new ByteArrayContent(body)
                { Headers = { ContentType = new MediaTypeHeaderValue(DirectHttp.EnvelopeContentType) } };
        using var response = await _http.SendAsync(message);
        int status = (int)response.StatusCode;
        var bytes = await response.Content.ReadAsByteArrayAsync();
        var contentRange = response.Content.Headers.ContentRange?.ToString();
        // Failures are returned as-is, with no signature check and no opening.
        if (status is < 200 or >= 300) return new Reply(status, bytes, contentRange);

        // Every success answer is sealed to this phone and signed by the origin.
        Assert.Equal(DirectHttp.EnvelopeContentType, response.Content.Headers.ContentType?.MediaType);
        var sealedResponse = DirectTransportCrypto.Decode(bytes, EnvelopeEncoding.Json);
        // The binding is built from lower-cased header names, the form in which the origin looks
        // headers up.
        var lower = headers.ToDictionary(h => h.Key.ToLowerInvariant(), h => h.Value);
        // Ties the answer to this exact request: method, target, sequence, body, headers, session
        // and both device IDs.
        var binding = RequestBinding.Create(method, target, sequence, body, lower, SessionID, DeviceID, Invitation.MacDeviceID);
        // Status, Content-Range and ETag are part of what is verified, so an answer with another
        // status or range fails here.
        ResponseAuth.Verify(sealedResponse, binding,
            ResponseMetadata.Create(status, contentRange, response.Headers.ETag?.ToString()), Invitation.MacIdentityPublicKey);
        // OpenWithAny tries the response keys derived from the phone key; the context uses the
        // caller's responseType, which must match what the origin sealed with.
        var plaintext = DirectTransportCrypto.OpenWithAny(sealedResponse, ClientKeys.ResponseKeyCandidates(_key),
            SessionID, Invitation.MacDeviceID, DeviceID, new MessageContext(method, target, responseType, sequence));
        return new Reply(status, plaintext, contentRange);
    }

    /// <summary>A v3 call: the answer is a result, or its V3Error is thrown.</summary>
    public async Task<T> V3Async<T>(V3Route route, JObject request, Func<JsonElement, T> decode)
    {
        // The JSON request is sealed and POSTed to the route's path, and anything other than 200
        // fails the test before decoding.
        var reply = await SendAsync("POST", route.Path(), V3Protocol.Encode(request));
        Assert.Equal(200, reply.Status);
        // Returns the decoded result, or throws the V3Error carried in the body.
        return V3Response.Decode(reply.Body, decode);
    }

    public static JsonElement Json(byte[] body) => JsonRead.Object(JsonRead.Parse(body));

    public void Dispose() => _http.Dispose();
}
