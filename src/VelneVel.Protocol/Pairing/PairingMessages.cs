/*
 * Builds, checks and serializes the signed bodies of a two-step device pairing exchange, plus the
 * error bodies that answer a failed attempt. The requesting side calls PairRequest.Make with an
 * invitation and its P-256 private key. Make joins the identity fields into one newline-separated
 * canonical string, proves knowledge of the pairing code with an HMAC over it, and signs it. The
 * receiving side parses with FromJson and can check ValidateFields, HasValidProof and
 * HasValidDeviceSignature. PairResponse.Signed then answers with a signature that covers the
 * request's SHA-256 digest, and PairResponse.Verify checks that signature and that link. Body()
 * serializes any of these with sorted keys.
 */
using System.Security.Cryptography;
using System.Text.Json;
using VelneVel.Protocol.Crypto;
using VelneVel.Protocol.Json;

namespace VelneVel.Protocol.Pairing;

/// <summary>The pair-request body exchanged on the pairing path.</summary>
public sealed record PairRequest
{
    /// <summary>Request type identifier.</summary>
    public const string TypeValue = "macasnas-pair-request-v2";

    /// <summary>
    /// Starts the canonical request string and differs from the response tag, so signed request
    /// bytes never match signed response bytes.
    /// </summary>
    private const string Tag = "MacAsNas-Pair-Request-v2";

    /// <summary>Maximum accepted request body.</summary>
    public const int MaximumBodyBytes = 16 * 1024;

    /// <summary>
    /// Type is not part of CanonicalRequest, so neither the proof nor the signature covers it;
    /// ValidateFields checks it on its own.
    /// </summary>
    public required string Type { get; init; }
    /// <summary>
    /// Holds the base64url form of the invitation code. It is not in the canonical string, but its
    /// raw bytes are the HMAC key for Proof.
    /// </summary>
    public required string PairingCode { get; init; }
    public required string MacDeviceID { get; init; }
    public required string DeviceID { get; init; }
    public required string DisplayName { get; init; }
    public required string Platform { get; init; }

    /// <summary>P-256 device identity public key</summary>
    public required string SigningPublicKey { get; init; }

    /// <summary>P-256 agreement public key</summary>
    public required string AgreementPublicKey { get; init; }

    /// <summary>
    /// Proof is base64 HMAC-SHA256 over the canonical bytes, and Signature is a base64 DER
    /// signature over the same bytes. Neither is in the canonical string, so each can be filled
    /// after the other fields are fixed.
    /// </summary>
    public required string Proof { get; init; }
    public required string Signature { get; init; }

    /// <summary>The canonical signed bytes.</summary>
    public string CanonicalRequest => string.Join(
        '\n',
        Tag,
        MacDeviceID,
        DeviceID,
        DisplayName,
        Platform,
        SigningPublicKey,
        AgreementPublicKey
    );

    /// <summary>Hex SHA-256 of the canonical request.</summary>
    public string RequestDigestHex => Enc.Sha256Hex(Enc.Utf8Bytes(CanonicalRequest));

    /// <summary>Builds and proves a request using the client's keys.</summary>
    public static PairRequest Make(
        PairingInvitation invitation,
        string deviceID,
        string displayName,
        string platform,
        byte[] clientPrivate
    )
    {
        // Proof and Signature start empty only to meet the required-member rule. DisplayName is
        // cut to 128 UTF-8 bytes, which is the same ceiling ValidateFields enforces.
        var request = new PairRequest
        {
            Type = TypeValue,
            PairingCode = Enc.Base64Url(invitation.PairingCode),
            MacDeviceID = invitation.MacDeviceID,
            DeviceID = deviceID,
            DisplayName = PairingInvitation.TruncateUtf8(displayName, 128),
            Platform = platform,
            SigningPublicKey = Enc.Base64(P256.PublicKeyRaw(clientPrivate)),
            AgreementPublicKey = Enc.Base64(ClientKeys.AgreementPublicKeyRaw(clientPrivate)),
            Proof = "",
            Signature = "",
        };
        // The canonical bytes are computed once and shared by proof and signature. The with-copy
        // changes only fields that lie outside the canonical string, so its CanonicalRequest still
        // equals these bytes.
        var canonical = Enc.Utf8Bytes(request.CanonicalRequest);
        return request with
        {
            Proof = Enc.Base64(HMACSHA256.HashData(invitation.PairingCode, canonical)),
            Signature = Enc.Base64(P256.SignDer(clientPrivate, canonical)),
        };
    }

    /// <summary>The 16-byte pairing code, or null.</summary>
    public byte[]? PairingCodeData
    {
        get
        {
            // A value that does not decode, or that decodes to any length other than CodeBytes,
            // yields null, so callers cannot tell the two cases apart.
            var data = Enc.FromBase64Url(PairingCode);
            return data is { Length: PairingInvitation.CodeBytes } ? data : null;
        }
    }

    /// <summary>The signing public key decoded.</summary>
    public byte[]? SigningPublicKeyData
    {
        get
        {
            var data = Enc.FromBase64(SigningPublicKey);
            // Accepts only 64 bytes, the size of two 32-byte P-256 coordinates, forming a point on
            // the curve. The key is decoded again on every read.
            return data is { Length: 64 } && P256.IsOnCurve(data) ? data : null;
        }
    }

    /// <summary>The agreement public key decoded.</summary>
    public byte[]? AgreementPublicKeyData
    {
        get
        {
            var data = Enc.FromBase64(AgreementPublicKey);
            // Applies the same length and on-curve rule as SigningPublicKeyData.
            return data is { Length: 64 } && P256.IsOnCurve(data) ? data : null;
        }
    }

    /// <summary>Non-cryptographic structural validation.</summary>
    public void ValidateFields()
    {
        if (Type != TypeValue)
        {
            throw new PairingFormatException("unsupported type");
        }

        // The limit counts UTF-8 bytes, not characters: 43 three-byte characters make 129 bytes
        // and fail. Empty and whitespace-only IDs fail as well.
        if (string.IsNullOrWhiteSpace(DeviceID) || Enc.Utf8Bytes(DeviceID).Length > 128)
        {
            throw new PairingFormatException("invalid deviceID");
        }

        // An empty DisplayName passes, because only the byte ceiling is checked.
        if (Enc.Utf8Bytes(DisplayName).Length > 128)
        {
            throw new PairingFormatException("invalid displayName");
        }

        // FromJson fills a missing platform with "unknown", so such a request passes only if
        // Platforms.Known contains that value.
        if (!Platforms.Known.Contains(Platform))
        {
            throw new PairingFormatException("invalid platform");
        }

        if (SigningPublicKeyData is not { } signing)
        {
            throw new PairingFormatException("invalid signingPublicKey");
        }

        if (AgreementPublicKeyData is not { } agreement)
        {
            throw new PairingFormatException("invalid agreementPublicKey");
        }

        // Every platform except "mac" must present two different keys. The check compares the
        // decoded bytes, not the base64 text.
        if (Platform != "mac" && signing.AsSpan().SequenceEqual(agreement))
        {
            throw new PairingFormatException("invalid agreementPublicKey");
        }
    }

    /// <summary>Whether the proof HMAC verifies under <paramref name="code"/>.</summary>
    public bool HasValidProof(byte[] code)
    {
        // Recomputes the HMAC from the caller's code. A wrong code, a change to any of the seven
        // canonical fields, or undecodable proof text gives false.
        var received = Enc.FromBase64(Proof);
        return received is not null
               && Enc.FixedTimeEquals(
                   received,
                   HMACSHA256.HashData(code, Enc.Utf8Bytes(CanonicalRequest))
               );
    }

    /// <summary>Whether the requester signature verifies.</summary>
    public bool HasValidDeviceSignature()
    {
        // Checks the signature against the key carried in the request itself. This shows that the
        // sender holds the matching private key, and nothing more.
        var sigKey = SigningPublicKeyData;
        var sig = Enc.FromBase64(Signature);
        return sigKey is not null
               && sig is not null
               && P256.VerifyDer(sigKey, Enc.Utf8Bytes(CanonicalRequest), sig);
    }

    /// <summary>
    /// Keys are camelCase and added in field order; Body sorts them, so this order does not reach
    /// the wire.
    /// </summary>
    public JObject ToJson() => new JObject()
        .Add("type", Type)
        .Add("pairingCode", PairingCode)
        .Add("macDeviceID", MacDeviceID)
        .Add("deviceID", DeviceID)
        .Add("displayName", DisplayName)
        .Add("platform", Platform)
        .Add("signingPublicKey", SigningPublicKey)
        .Add("agreementPublicKey", AgreementPublicKey)
        .Add("proof", Proof)
        .Add("signature", Signature);

    /// <summary>Exact wire body bytes.</summary>
    public byte[] Body() => JsonWriter.Write(ToJson(), JsonWriteOptions.SortedEscapingSlashes);

    /// <summary>Parses a pair request from a JSON object.</summary>
    public static PairRequest FromJson(JsonElement o) => new()
    {
        Type = JsonRead.Str(o, "type"),
        PairingCode = JsonRead.Str(o, "pairingCode"),
        MacDeviceID = JsonRead.Str(o, "macDeviceID"),
        DeviceID = JsonRead.Str(o, "deviceID"),
        DisplayName = JsonRead.Str(o, "displayName"),
        Platform = JsonRead.OptStr(o, "platform") ?? "unknown",
        SigningPublicKey = JsonRead.Str(o, "signingPublicKey"),
        AgreementPublicKey = JsonRead.Str(o, "agreementPublicKey"),
        Proof = JsonRead.Str(o, "proof"),
        Signature = JsonRead.Str(o, "signature"),
    };
}

/// <summary>The success response returned by the pairing listener.</summary>
public sealed record PairResponse
{
    /// <summary>Response type identifier.</summary>
    public const string TypeValue = "macasnas-pair-response-v2";

    /// <summary>
    /// Starts the canonical response string, keeping its signed bytes distinct from any request's.
    /// </summary>
    private const string Tag = "MacAsNas-Pair-Response-v2";

    /// <summary>
    /// Type, MacIdentityKeyID and Signature are left out of CanonicalResponse, so the signature
    /// does not cover them.
    /// </summary>
    public required string Type { get; init; }
    public required string Status { get; init; }
    public required string MacDeviceID { get; init; }
    public required string MacDisplayName { get; init; }
    public required string DeviceID { get; init; }
    public required string SessionID { get; init; }
    /// <summary>
    /// Written with the invariant culture in the canonical string, so signer and verifier produce
    /// the same digits whatever their locale settings.
    /// </summary>
    public required long PairedAt { get; init; }
    /// <summary>
    /// Hex SHA-256 of the request's canonical string. Putting it inside the signed response ties
    /// the answer to one exact request.
    /// </summary>
    public required string RequestDigest { get; init; }
    public required string MacIdentityKeyID { get; init; }
    public required string Signature { get; init; }

    /// <summary>The canonical signed bytes.</summary>
    public string CanonicalResponse => string.Join(
        '\n',
        Tag,
        Status,
        MacDeviceID,
        MacDisplayName,
        DeviceID,
        SessionID,
        PairedAt.ToString(System.Globalization.CultureInfo.InvariantCulture),
        RequestDigest
    );

    /// <summary>Builds and signs a success response.</summary>
    public static PairResponse Signed(
        PairRequest request,
        string macDeviceID,
        string macDisplayName,
        string sessionID,
        long pairedAt,
        byte[] identityPrivate
    )
    {
        // DeviceID is copied from the request. MacIdentityKeyID comes from the public key of
        // identityPrivate, the key that also signs.
        var response = new PairResponse
        {
            Type = TypeValue,
            Status = "paired",
            MacDeviceID = macDeviceID,
            MacDisplayName = macDisplayName,
            DeviceID = request.DeviceID,
            SessionID = sessionID,
            PairedAt = pairedAt,
            RequestDigest = request.RequestDigestHex,
            MacIdentityKeyID = MacIdentity.KeyID(P256.PublicKeyRaw(identityPrivate)),
            Signature = "",
        };
        // The signature covers the canonical string, which never includes Signature, so it is the
        // same before and after this copy.
        return response with
        {
            Signature = Enc.Base64(P256.SignDer(identityPrivate, Enc.Utf8Bytes(response.CanonicalResponse))),
        };
    }

    /// <summary>Verifies this response against the request it answers.</summary>
    public void Verify(PairRequest request, byte[] identityPublic)
    {
        // Type and status are checked first, so an unexpected kind of body fails before any
        // signature work.
        if (Type != TypeValue || Status != "paired")
        {
            throw new PairingFormatException("unsupported type");
        }

        // Verifies with the caller's identityPublic. MacIdentityKeyID from the body is not
        // consulted here.
        var sig = Enc.FromBase64(Signature);
        if (sig is null || !P256.VerifyDer(identityPublic, Enc.Utf8Bytes(CanonicalResponse), sig))
        {
            throw new PairingFormatException("invalid origin signature");
        }

        // These comparisons run after the signature check, so they test signed values against the
        // caller's own request.
        if (MacDeviceID != request.MacDeviceID)
        {
            throw new PairingFormatException("macDeviceID mismatch");
        }

        if (DeviceID != request.DeviceID)
        {
            throw new PairingFormatException("deviceID mismatch");
        }

        // The digest is recomputed from the local request, so a response to any other canonical
        // request fails here.
        if (RequestDigest != request.RequestDigestHex)
        {
            throw new PairingFormatException("requestDigest mismatch");
        }

        // Rejects an empty or whitespace-only SessionID even when it is validly signed.
        if (string.IsNullOrWhiteSpace(SessionID))
        {
            throw new PairingFormatException("invalid sessionID");
        }
    }

    /// <summary>
    /// PairedAt is written as a JSON number, and FromJson reads it back with JsonRead.Int.
    /// </summary>
    public JObject ToJson() => new JObject()
        .Add("type", Type)
        .Add("status", Status)
        .Add("macDeviceID", MacDeviceID)
        .Add("macDisplayName", MacDisplayName)
        .Add("deviceID", DeviceID)
        .Add("sessionID", SessionID)
        .Add("pairedAt", PairedAt)
        .Add("requestDigest", RequestDigest)
        .Add("macIdentityKeyID", MacIdentityKeyID)
        .Add("signature", Signature);

    /// <summary>Exact wire body bytes.</summary>
    public byte[] Body() => JsonWriter.Write(ToJson(), JsonWriteOptions.SortedEscapingSlashes);

    /// <summary>Parses a pair response from a JSON object.</summary>
    public static PairResponse FromJson(JsonElement o) => new()
    {
        Type = JsonRead.Str(o, "type"),
        Status = JsonRead.Str(o, "status"),
        MacDeviceID = JsonRead.Str(o, "macDeviceID"),
        MacDisplayName = JsonRead.Str(o, "macDisplayName"),
        DeviceID = JsonRead.Str(o, "deviceID"),
        SessionID = JsonRead.Str(o, "sessionID"),
        PairedAt = JsonRead.Int(o, "pairedAt"),
        RequestDigest = JsonRead.Str(o, "requestDigest"),
        MacIdentityKeyID = JsonRead.Str(o, "macIdentityKeyID"),
        Signature = JsonRead.Str(o, "signature"),
    };
}

/// <summary>Error-response bodies returned by the pairing listener.</summary>
public static class PairError
{
    /// <summary>
    /// Machine-readable values for the "error" field of Body; the "message" text travels beside
    /// them.
    /// </summary>
    public const string CodeInvalid = "pairing_code_invalid";
    public const string CodeExpired = "pairing_code_expired";
    public const string CodeUsed = "pairing_code_used";
    public const string CodeUnavailable = "pairing_code_unavailable";
    public const string AttemptsExceeded = "pairing_attempts_exceeded";
    public const string RequiresTls = "pairing_requires_tls";
    public const string MalformedRequest = "pairing_request_malformed";
    public const string MacMismatch = "pairing_mac_mismatch";
    public const string SignatureInvalid = "pairing_signature_invalid";
    public const string Unavailable = "pairing_unavailable";
    public const string RegistryFailed = "pairing_registry_failed";

    /// <summary>The exact error response body.</summary>
    public static byte[] Body(string error, string message) => JsonWriter.Write(
        new JObject().Add("error", error).Add("message", message),
        JsonWriteOptions.SortedEscapingSlashes
    );
}
