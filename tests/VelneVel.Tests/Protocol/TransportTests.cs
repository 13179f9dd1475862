/*
 * Checks the sealed direct transport in both envelope encodings. A request is sealed by the phone
 * to the origin's agreement key; a response is sealed to the phone's key and signed by the
 * origin's identity key. The header signature is checked together with its replay guard. Keys come
 * from PairingTests plus one static phone key, and the constants describe one session between one
 * phone and one origin. ChangeOneByte produces a single-byte corruption that each test expects to
 * be caught.
 */
using System.Text;
using VelneVel.Protocol;
using VelneVel.Protocol.Crypto;

namespace VelneVel.Tests.Protocol;

public sealed class TransportTests
{
    const string Session = "session-1", PhoneID = "phone-1", MacID = "mac-1", Target = "/macasnas/v3/list";
    static readonly byte[] PhoneKey = P256.NewPrivateKey();
    static readonly byte[] Body = "{\"folderID\":\"item-1\",\"limit\":10}"u8.ToArray();

    /// <summary>
    /// Alters one byte of the encoded envelope while keeping it parseable, so the failure comes
    /// from authentication rather than from decoding.
    /// </summary>
    static byte[] ChangeOneByte(byte[] wire, EnvelopeEncoding encoding)
    {
        var copy = wire.ToArray();
        // Binary: the last byte is the AES-GCM tag. JSON: a character inside the sealed box's base64.
        var index = encoding == EnvelopeEncoding.Binary
            ? copy.Length - 1
            : Encoding.ASCII.GetString(copy).IndexOf("\"combinedSealedBox\":\"", StringComparison.Ordinal) + 25;
        // Skip the writer's escaped slashes ("\/"): only a letter or digit stays valid JSON when changed.
        while (encoding == EnvelopeEncoding.Json && !char.IsAsciiLetterOrDigit((char)copy[index])) index++;
        // The searched text is 21 characters, so +25 starts four characters into the base64 value.
        // Swapping A and B keeps the character a valid base64 letter while changing the bytes it
        // encodes.
        copy[index] = (byte)(copy[index] == 'A' ? 'B' : 'A');
        return copy;
    }

    [Theory]
    [InlineData(EnvelopeEncoding.Json)]
    [InlineData(EnvelopeEncoding.Binary)]
    public void RequestIsSealedByThePhoneAndOpenedByTheOrigin(EnvelopeEncoding encoding)
    {
        var macAgreementPublic = P256.PublicKeyRaw(PairingTests.MacAgreement);
        // Sealed with method "post" but opened below with "POST", so the letter case of the method
        // does not affect the context.
        var context = new MessageContext("post", Target, DirectHttp.RequestContextContentType, 7);
        var wire = DirectTransportCrypto.Encode(
            DirectTransportCrypto.Seal(Body, Session, PhoneID, MacID, macAgreementPublic, context), encoding);

        // Opens with the origin's agreement private key, with the same session and device IDs and
        // the phone as sender.
        byte[] Open(byte[] bytes, MessageContext expected) => DirectTransportCrypto.Open(
            DirectTransportCrypto.Decode(bytes, encoding), PairingTests.MacAgreement, Session, PhoneID, MacID, expected);

        Assert.Equal(Body, Open(wire, new MessageContext("POST", Target, DirectHttp.RequestContextContentType, 7)));
        // One changed byte fails authentication under the original context.
        Assert.Throws<AuthenticationFailedException>(() => Open(ChangeOneByte(wire, encoding), context));
        // The context binds method, target and sequence: a replay under another sequence does not open.
        var ex = Assert.ThrowsAny<DirectTransportException>(() => Open(wire, new MessageContext("POST", Target, DirectHttp.RequestContextContentType, 8)));
        // Only the sequence differs, and the message shows the context check refused it, not the
        // cipher.
        Assert.Equal("context mismatch", ex.Message);
    }

    [Theory]
    [InlineData(EnvelopeEncoding.Json)]
    [InlineData(EnvelopeEncoding.Binary)]
    public void ResponseIsSignedByTheOriginAndVerifiedByThePhone(EnvelopeEncoding encoding)
    {
        // Lower-case names as the origin reads them; the range value is part of the binding, as
        // otherRange shows.
        var headers = new Dictionary<string, string> { ["range"] = "bytes=0-9", ["x-macasnas-auth-timestamp"] = "1700000000" };
        var binding = RequestBinding.Create("POST", Target, 7, Body, headers, Session, PhoneID, MacID);
        // Metadata is the answer's status, Content-Range and ETag; changing the status to 206
        // below breaks verification.
        var metadata = ResponseMetadata.Create(200, null, "\"etag-1\"");
        var reply = "{\"result\":{}}"u8.ToArray();
        // Origin: seals to the phone's agreement key (its response key) and signs.
        var context = new MessageContext("POST", Target, "application/json", 7);
        // Sender and receiver are reversed compared with a request: MacID seals to the phone's
        // agreement public key.
        var sealedReply = DirectTransportCrypto.Seal(reply, Session, MacID, PhoneID, ClientKeys.AgreementPublicKeyRaw(PhoneKey), context);
        // Sign wraps the sealed envelope with the origin's signature over the binding and
        // metadata, and the wrapped envelope is what gets encoded.
        var wire = DirectTransportCrypto.Encode(ResponseAuth.Sign(sealedReply, binding, metadata, PairingTests.MacIdentity), encoding);

        // Phone: verifies the origin's signature over what it asked, then opens with its keys.
        var received = DirectTransportCrypto.Decode(wire, encoding);
        var identity = P256.PublicKeyRaw(PairingTests.MacIdentity);
        ResponseAuth.Verify(received, binding, metadata, identity);
        // OpenWithAny tries the response-key candidates derived from the phone key, and one of
        // them must open the reply.
        Assert.Equal(reply, DirectTransportCrypto.OpenWithAny(received, ClientKeys.ResponseKeyCandidates(PhoneKey), Session, MacID, PhoneID, context));

        // Only the range header differs from the original binding.
        var otherRange = RequestBinding.Create("POST", Target, 7, Body,
            new Dictionary<string, string>(headers) { ["range"] = "bytes=0-99" }, Session, PhoneID, MacID);
        Assert.Throws<DirectTransportException>(() => ResponseAuth.Verify(received, otherRange, metadata, identity));
        // A 206 status, a corrupted envelope, or the phone's own public key in place of the origin
        // identity each fail verification.
        Assert.Throws<DirectTransportException>(() => ResponseAuth.Verify(received, binding, ResponseMetadata.Create(206, null, "\"etag-1\""), identity));
        Assert.Throws<DirectTransportException>(() => ResponseAuth.Verify(DirectTransportCrypto.Decode(ChangeOneByte(wire, encoding), encoding), binding, metadata, identity));
        Assert.Throws<DirectTransportException>(() => ResponseAuth.Verify(received, binding, metadata, P256.PublicKeyRaw(PhoneKey)));
    }

    [Fact]
    public void PairedRequestVerifiesOnceAndTheReplayGuardRefusesItsRepeat()
    {
        var now = DateTimeOffset.FromUnixTimeSeconds(1_700_000_000);
        // Signs headers for the given sequence and time, sets the sequence header beside them,
        // then lower-cases every name.
        Dictionary<string, string> Headers(ulong sequence, long timestamp)
        {
            var signed = PairedRequestAuth.Sign("POST", Target, Body, PhoneID, PhoneKey, sequence, timestamp);
            signed[DirectHttp.SequenceHeader] = sequence.ToString();
            // The origin looks headers up by their lower-case names.
            return signed.ToDictionary(h => h.Key.ToLowerInvariant(), h => h.Value);
        }
        // One guard is shared by every Verify call, so a repeated sequence is seen across calls.
        var guard = new ReplayGuard();
        var publicKey = P256.PublicKeyRaw(PhoneKey);
        // now is fixed at 1_700_000_000, so each timestamp is judged against that instant.
        PairedRequestAuth.Verified? Verify(Dictionary<string, string> headers, byte[]? body = null, string target = Target) =>
            PairedRequestAuth.Verify("POST", target, body ?? Body, headers, PhoneID, publicKey, now, guard);

        var headers = Headers(1, now.ToUnixTimeSeconds());
        // The first verification returns sequence 1; the identical headers a second time throw
        // ReplayedRequestException.
        Assert.Equal(1UL, Verify(headers)!.Sequence);
        Assert.Throws<ReplayedRequestException>(() => Verify(headers));
        // A new sequence with the same timestamp passes.
        Assert.NotNull(Verify(Headers(2, now.ToUnixTimeSeconds())));

        // A different body, a different target, or a timestamp 301 seconds behind now is each
        // refused as an auth failure.
        Assert.Throws<PairedRequestAuthException>(() => Verify(Headers(3, now.ToUnixTimeSeconds()), "{}"u8.ToArray()));
        Assert.Throws<PairedRequestAuthException>(() => Verify(Headers(4, now.ToUnixTimeSeconds()), target: "/macasnas/v3/create"));
        Assert.Throws<PairedRequestAuthException>(() => Verify(Headers(5, now.ToUnixTimeSeconds() - 301)));
        // The sequence header is changed to 7 after signing, so it no longer matches the signed
        // sequence 6.
        var resequenced = Headers(6, now.ToUnixTimeSeconds());
        resequenced[DirectHttp.SequenceHeader.ToLowerInvariant()] = "7";
        Assert.Throws<PairedRequestAuthException>(() => Verify(resequenced));
        // With no auth headers at all, Verify returns null instead of throwing.
        Assert.Null(Verify(new Dictionary<string, string>()));
    }
}
