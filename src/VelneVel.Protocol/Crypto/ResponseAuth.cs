/*
 * Signs and checks direct-transport responses with the identity key. The signed input joins the
 * request binding's digest, the status code, the sequence, a digest of the sealed envelope, the
 * content range and the ETag, so a signature cannot be reused for a different request, status or
 * payload. Sign stamps the version and key ID onto a copy before digesting it. Verify recomputes
 * the same input and throws DirectTransportException on any failure.
 */
using System.Globalization;
using System.Linq;

namespace VelneVel.Protocol.Crypto;

public sealed record ResponseMetadata(int StatusCode, string ContentRange, string Etag)
{
    /// <summary>
    /// Null values become empty strings, and spaces and tabs are trimmed, in the same way
    /// RequestBinding treats header values.
    /// </summary>
    public static ResponseMetadata Create(int status, string? contentRange, string? etag)
        => new(status, contentRange?.Trim(' ', '\t') ?? "", etag?.Trim(' ', '\t') ?? "");
}

public static class ResponseAuth
{
    public const string SignatureLabel = "MacAsNas-Direct-Response-v2";
    public const string SealedDigestLabel = "MacAsNas-Direct-Sealed-v2";

    /// <summary>
    /// The sealed box enters only as its SHA-256 hex. The ephemeral key and salt enter as Base64.
    /// </summary>
    public static string SealedDigestCanonical(SealedMessage m) => string.Join('\n', new[]
    {
        SealedDigestLabel, m.Algorithm, m.SessionID, m.SenderDeviceID, m.RecipientDeviceID,
        m.Context.Method, m.Context.Path, m.Context.ContentType,
        m.Context.SequenceNumber.ToString(CultureInfo.InvariantCulture),
        Enc.Base64(m.SenderEphemeralPublicKey), Enc.Base64(m.Salt),
        Enc.Sha256Hex(m.CombinedSealedBox),
    });

    public static byte[] SealedDigest(SealedMessage m) => Enc.Sha256(Enc.Utf8Bytes(SealedDigestCanonical(m)));

    /// <summary>
    /// The sequence comes from the binding, not from the sealed message, and both digests are
    /// written as hex text.
    /// </summary>
    public static byte[] SignatureInput(RequestBinding binding, ResponseMetadata metadata, byte[] sealedDigest)
        => Enc.Utf8Bytes(string.Join('\n',
        [
            SignatureLabel, Enc.Hex(binding.Digest),
            metadata.StatusCode.ToString(CultureInfo.InvariantCulture),
            binding.SequenceNumber.ToString(CultureInfo.InvariantCulture),
            Enc.Hex(sealedDigest), metadata.ContentRange, metadata.Etag,
        ]));

    public static SealedMessage Sign(SealedMessage m, RequestBinding binding, ResponseMetadata metadata, byte[] identityPrivate)
    {
        // The record copy gets version 2, the key ID of the public key derived from
        // identityPrivate, and a cleared signature. The message passed in is left unchanged.
        var signed = m with
        {
            EnvelopeVersion = 2,
            MacIdentityKeyID = MacIdentity.KeyID(P256.PublicKeyRaw(identityPrivate)),
            MacSignature = null,
        };
        var input = SignatureInput(binding, metadata, SealedDigest(signed));
        return signed with { MacSignature = P256.SignDer(identityPrivate, input) };
    }

    public static void Verify(SealedMessage m, RequestBinding binding, ResponseMetadata metadata, byte[] identityPublic)
    {
        // The key is normalized once, so the key ID comparison and the signature check both use
        // the same form.
        var normalized = P256.NormalizePublicKey(identityPublic);
        // Version 2 and a non-empty signature are required. The key ID is compared only when it is
        // present, so an envelope without one still goes on to the signature check.
        if (m.EnvelopeVersion != 2 || m.MacSignature is not { Length: > 0 })
            throw new DirectTransportException("missing origin signature");
        if (m.MacIdentityKeyID is { } k && k != MacIdentity.KeyID(normalized))
            throw new DirectTransportException("origin identity key mismatch");
        var input = SignatureInput(binding, metadata, SealedDigest(m));
        if (!P256.VerifyDer(normalized, input, m.MacSignature))
            throw new DirectTransportException("invalid origin signature");
    }
}
