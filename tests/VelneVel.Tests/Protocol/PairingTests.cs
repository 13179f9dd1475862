/*
 * Exercises the pairing data formats without an origin: the QR invitation text, its binary layout,
 * and the pair request and signed response exchanged through it. Invitation builds a fixed, fully
 * populated invitation from two shared P256 keys, which TransportTests reuses as the origin's
 * agreement and identity keys. The tests pass values through encode and decode steps the way phone
 * and origin would. They then change single fields or bytes to check that each change is refused,
 * either by a PairingFormatException or by a failed proof or signature.
 */
using System.Text;
using VelneVel.Protocol;
using VelneVel.Protocol.Crypto;
using VelneVel.Protocol.Json;
using VelneVel.Protocol.Pairing;

namespace VelneVel.Tests.Protocol;

public sealed class PairingTests
{
    /// <summary>
    /// Generated once per test run and shared as internal statics, so TransportTests seals to and
    /// verifies against the same origin keys.
    /// </summary>
    internal static readonly byte[] MacAgreement = P256.NewPrivateKey(), MacIdentity = P256.NewPrivateKey();

    /// <summary>
    /// The default expiry is a fixed Unix time rather than one tied to the clock, so each test
    /// chooses the instant it validates at.
    /// </summary>
    internal static PairingInvitation Invitation(long expiresAt = 2_000_000_000) => new()
    {
        MacDeviceID = "mac-1",
        MacDisplayName = "Office PC",
        Endpoints = [new(EndpointKind.Lan, "https://127.0.0.1:8443"), new(EndpointKind.Public, "https://example.net:443")],
        TlsCertificateSha256 = Enc.Sha256("cert"u8),
        MacAgreementPublicKey = P256.PublicKeyRaw(MacAgreement),
        MacIdentityPublicKey = P256.PublicKeyRaw(MacIdentity),
        PairingCode = PairingCode.Generate(),
        ExpiresAtUnix = expiresAt,
    };

    [Fact]
    public void InvitationRoundTripsThroughTheQrText()
    {
        var invitation = Invitation();
        var text = invitation.EncodedString();

        // A trailing newline after the QR text is accepted by Decode.
        var decoded = PairingInvitation.Decode(text + "\n");

        Assert.True(decoded.SameAs(invitation));
        // Validate accepts one second before ExpiresAtUnix and throws at it, so the expiry instant
        // itself is already expired.
        decoded.Validate(invitation.ExpiresAtUnix - 1);
        Assert.Throws<PairingFormatException>(() => decoded.Validate(invitation.ExpiresAtUnix));
    }

    [Theory]
    [InlineData("prefix")]
    [InlineData("version")]
    [InlineData("truncated")]
    [InlineData("trailing")]
    [InlineData("agreementKey")]
    [InlineData("endpointKind")]
    [InlineData("httpEndpoint")]
    public void TamperedInvitationIsRefused(string tamper)
    {
        var invitation = Invitation();
        var binary = invitation.EncodeBinary();
        // Layout: "MNP", version, expiry(4), code(16), tls(32), agreement(33), identity(33), strings, endpoints.
        var firstEndpointKind = 4 + 4 + 16 + 32 + 33 + 33 + 1 + 5 + 1 + 9 + 1;
        // Works on a copy, so each case alters only its own byte of the shared encoding.
        byte[] Changed(int index, byte value) { var copy = binary.ToArray(); copy[index] = value; return copy; }
        // Changed(3, 3) rewrites the version byte that follows the three-letter magic. Changed(56,
        // 5) rewrites the first byte of the agreement key, which starts at 4 + 4 + 16 + 32 = 56.
        // firstEndpointKind sums to 139: 122 bytes of fixed fields, then the two names with one
        // length byte each (5 for mac-1, 9 for Office PC), then one more byte before the first
        // endpoint's kind.
        string text = tamper switch
        {
            "prefix" => "macasnas-pairing-v3:" + Enc.Base64Url(binary),
            "version" => PairingInvitation.Prefix + Enc.Base64Url(Changed(3, 3)),
            "truncated" => PairingInvitation.Prefix + Enc.Base64Url(binary[..^1]),
            "trailing" => PairingInvitation.Prefix + Enc.Base64Url([.. binary, 0]),
            "agreementKey" => PairingInvitation.Prefix + Enc.Base64Url(Changed(56, 5)),
            "endpointKind" => PairingInvitation.Prefix + Enc.Base64Url(Changed(firstEndpointKind, 9)),
            // Same length, so only the scheme changes.
            _ => PairingInvitation.Prefix + Enc.Base64Url(Encoding.Latin1.GetBytes(
                Encoding.Latin1.GetString(binary).Replace("https://127.0.0.1:8443", "http://127.0.0.1:18443"))),
        };

        // Each variant is refused by Decode alone, before any expiry check.
        Assert.Throws<PairingFormatException>(() => PairingInvitation.Decode(text));
    }

    [Fact]
    public void PairRequestIsProvenAndItsSignedResponseVerifies()
    {
        var invitation = Invitation();
        var phoneKey = P256.NewPrivateKey();
        // Phone: builds the request from the scanned invitation.
        var sent = PairRequest.Make(invitation, "phone-1", "Test iPhone", "iPhone", phoneKey);

        // Origin: reads the body, checks it, and answers with a signed response.
        var received = PairRequest.FromJson(JsonRead.Object(JsonRead.Parse(sent.Body())));
        // The origin side parses the body again, so the checks run on what crossed the wire rather
        // than on the phone's object.
        received.ValidateFields();
        Assert.True(received.HasValidProof(invitation.PairingCode));
        Assert.False(received.HasValidProof(PairingCode.Generate()));
        Assert.True(received.HasValidDeviceSignature());
        // A field changed after signing, here the display name, breaks the device signature.
        Assert.False((received with { DisplayName = "Other" }).HasValidDeviceSignature());
        // Signed takes the received request, the origin's ID and name, the session ID, a Unix time
        // and the identity private key.
        var answer = PairResponse.Signed(received, "mac-1", "Office PC", "session-1", 1_700_000_000, MacIdentity).Body();

        // Phone: verifies the answer against its own request and the invitation's identity key.
        var response = PairResponse.FromJson(JsonRead.Object(JsonRead.Parse(answer)));
        // Verify binds the response to the request the phone actually sent.
        response.Verify(sent, invitation.MacIdentityPublicKey);
        Assert.Equal("session-1", response.SessionID);
        // The request carries the phone's agreement public key as base64 of the raw key that
        // ClientKeys derives from the phone key.
        Assert.Equal(Enc.Base64(ClientKeys.AgreementPublicKeyRaw(phoneKey)), received.AgreementPublicKey);

        // Same key and invitation but another device ID, so a response signed for phone-1 must not
        // verify against it.
        var other = PairRequest.Make(invitation, "phone-2", "Test iPhone", "iPhone", phoneKey);
        Assert.Throws<PairingFormatException>(() => response.Verify(other, invitation.MacIdentityPublicKey));
        // A changed session ID, or an identity key other than the invitation's, also makes Verify
        // throw.
        Assert.Throws<PairingFormatException>(() => (response with { SessionID = "session-2" }).Verify(sent, invitation.MacIdentityPublicKey));
        Assert.Throws<PairingFormatException>(() => response.Verify(sent, P256.PublicKeyRaw(P256.NewPrivateKey())));
    }
}
