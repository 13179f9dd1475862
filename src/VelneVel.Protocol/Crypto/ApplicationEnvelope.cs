/*
 * Seals and opens single messages between two devices: an ephemeral P-256 key agreement with the
 * recipient's key gives a shared secret, and HKDF-SHA256 turns it into a per-message AES-256-GCM
 * key. The same AAD, built from algorithm, session, device IDs and request context, is both the
 * HKDF info and the GCM associated data. Seal supplies a random ephemeral key, salt and nonce to
 * SealDeterministic. Open checks every metadata field against the caller's expectations before
 * deriving the key. Encode and Decode carry a SealedMessage to and from the binary or JSON wire
 * form.
 */
namespace VelneVel.Protocol.Crypto;

using System;
using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Globalization;

public static class EnvelopeEncodings
{
    /// <summary>
    /// Any value other than Binary, Json included, maps to the JSON media type, and FromContentType
    /// maps both strings back.
    /// </summary>
    public static string ContentType(this EnvelopeEncoding e) =>
        e == EnvelopeEncoding.Binary
            ? "application/vnd.macasnas.envelope+binary"
            : "application/vnd.macasnas.direct-envelope+json";

    public static EnvelopeEncoding? FromContentType(string? contentType)
    {
        /* trim and ignore parameters */
        var mediaType = (contentType ?? "").Split(';')[0].Trim().ToLowerInvariant();
        return mediaType switch
        {
            "application/vnd.macasnas.direct-envelope+json" => EnvelopeEncoding.Json,
            "application/vnd.macasnas.envelope+binary" => EnvelopeEncoding.Binary,
            _ => null
        };
    }
}

/// <summary>
/// Open compares contexts by record value equality, so all four properties must match exactly.
/// </summary>
public sealed record MessageContext
{
    public string Method { get; }
    public string Path { get; }
    public string ContentType { get; }
    public ulong SequenceNumber { get; }

    public MessageContext(string method, string path, string contentType, ulong sequenceNumber)
    {
        // Rejects an empty method or content type and any path not rooted at '/'.
        if (method.Length == 0 || !path.StartsWith('/') || contentType.Length == 0)
            throw new DirectTransportException("invalid message context");
        // Uppercasing makes "get" and "GET" give equal contexts and therefore the same AAD.
        Method = method.ToUpperInvariant();
        Path = path;
        ContentType = contentType;
        SequenceNumber = sequenceNumber;
    }
}

public sealed record SealedMessage
{
    public required string Algorithm { get; init; }
    public required string SessionID { get; init; }
    public required string SenderDeviceID { get; init; }
    public required string RecipientDeviceID { get; init; }
    public required MessageContext Context { get; init; }
    public required byte[] SenderEphemeralPublicKey { get; init; }
    public required byte[] Salt { get; init; }
    public required byte[] CombinedSealedBox { get; init; }
    public int? EnvelopeVersion { get; init; }
    public byte[]? MacSignature { get; init; }
    public string? MacIdentityKeyID { get; init; }

    /// <summary>Equality of the security-relevant fields (byte contents rather than references).</summary>
    public bool SameAs(SealedMessage o) =>
        Algorithm == o.Algorithm && SessionID == o.SessionID
        && SenderDeviceID == o.SenderDeviceID && RecipientDeviceID == o.RecipientDeviceID
        && Context == o.Context
        && SenderEphemeralPublicKey.AsSpan().SequenceEqual(o.SenderEphemeralPublicKey)
        && Salt.AsSpan().SequenceEqual(o.Salt)
        && CombinedSealedBox.AsSpan().SequenceEqual(o.CombinedSealedBox)
        && EnvelopeVersion == o.EnvelopeVersion
        && MacIdentityKeyID == o.MacIdentityKeyID
        && (MacSignature is null ? o.MacSignature is null
            : o.MacSignature != null && MacSignature.AsSpan().SequenceEqual(o.MacSignature));
}

public class DirectTransportException : Exception
{
    public DirectTransportException(string message) : base(message) { }
}

public static class DirectTransportCrypto
{
    /// <summary>
    /// Written into every AAD and checked first by Open, so a message naming another algorithm is
    /// rejected before any key agreement.
    /// </summary>
    public const string Algorithm = "P256.KeyAgreement.HKDF-SHA256.AES-GCM.256.DirectTransport.v1";

    public static byte[] Aad(string sessionID, string sender, string recipient, MessageContext context)
    {
        // Joined with newlines in this fixed order, and the sequence number is formatted
        // invariantly so both sides build identical bytes whatever the culture; changing any field
        // changes the AAD and makes decryption fail.
        var fields = new[]
        {
            Algorithm, sessionID, sender, recipient, context.Method, context.Path,
            context.ContentType, context.SequenceNumber.ToString(CultureInfo.InvariantCulture)
        };
        return Enc.Utf8Bytes(string.Join('\n', fields));
    }

    /// <summary>
    /// Using the AAD as HKDF info binds the 32-byte key to the session, devices and request context
    /// as well as to the salt.
    /// </summary>
    public static byte[] MessageKey(byte[] sharedSecret, byte[] salt, byte[] aad) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, sharedSecret, 32, salt, aad);

    public static byte[] AesGcmSeal(byte[] key, byte[] nonce, ReadOnlySpan<byte> plaintext, byte[] aad)
    {
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[16];
        using var g = new AesGcm(key, 16);
        g.Encrypt(nonce, plaintext, ciphertext, tag, aad);
        // The result is nonce, then ciphertext, then the 16-byte tag; AesGcmOpen reads it back
        // assuming a 12-byte nonce.
        return Enc.Concat(nonce, ciphertext, tag);
    }

    public static byte[] AesGcmOpen(byte[] key, ReadOnlySpan<byte> combined, byte[] aad)
    {
        // 28 bytes is a 12-byte nonce plus a 16-byte tag with empty ciphertext; a 40-byte box, for
        // example, yields 12 bytes of plaintext.
        if (combined.Length < 28) throw new CryptographicException("sealed box too short");
        var nonce = combined[..12];
        var tag = combined[^16..];
        var ciphertext = combined[12..^16];
        var result = new byte[ciphertext.Length];
        using var g = new AesGcm(key, 16);
        // Throws CryptographicException when the tag does not verify under this key and AAD; Open
        // turns that into AuthenticationFailedException.
        g.Decrypt(nonce, ciphertext, tag, result, aad);
        return result;
    }

    /// <summary>
    /// The ephemeral private key, salt and nonce come from the caller, so equal inputs give an
    /// identical message; Seal is the variant that supplies fresh random values.
    /// </summary>
    public static SealedMessage SealDeterministic(
        ReadOnlySpan<byte> plaintext, string sessionID, string sender, string recipient,
        ReadOnlySpan<byte> recipientPublicKey, MessageContext context,
        byte[] ephemeralPrivate, byte[] salt, byte[] nonce)
    {
        byte[] recipientRaw;
        // Key-format errors surface as DirectTransportException instead of CryptographicException.
        try { recipientRaw = P256.NormalizePublicKey(recipientPublicKey, false); }
        catch (CryptographicException) { throw new DirectTransportException("invalid recipient public key"); }

        var aad = Aad(sessionID, sender, recipient, context);
        var key = MessageKey(P256.SharedSecret(ephemeralPrivate, recipientRaw), salt, aad);
        return new SealedMessage
        {
            Algorithm = Algorithm,
            SessionID = sessionID,
            SenderDeviceID = sender,
            RecipientDeviceID = recipient,
            Context = context,
            SenderEphemeralPublicKey = P256.PublicKeyRaw(ephemeralPrivate),
            Salt = salt,
            CombinedSealedBox = AesGcmSeal(key, nonce, plaintext, aad)
        };
    }

    public static SealedMessage Seal(
        ReadOnlySpan<byte> plaintext, string sessionID, string sender, string recipient,
        ReadOnlySpan<byte> recipientPublicKey, MessageContext context) =>
        SealDeterministic(plaintext, sessionID, sender, recipient,
            recipientPublicKey, context, P256.NewPrivateKey(),
            RandomNumberGenerator.GetBytes(16), RandomNumberGenerator.GetBytes(12));

    public static byte[] Open(SealedMessage m, ReadOnlySpan<byte> recipientPrivate,
        string expectedSession, string expectedSender, string expectedRecipient,
        MessageContext expectedContext)
    {
        /* 验证方与发送方的认知一致才解密 */
        if (m.Algorithm != Algorithm) throw new DirectTransportException("unsupported algorithm");
        if (m.SessionID != expectedSession) throw new DirectTransportException("session mismatch");
        if (m.SenderDeviceID != expectedSender) throw new DirectTransportException("sender mismatch");
        if (m.RecipientDeviceID != expectedRecipient) throw new DirectTransportException("recipient mismatch");
        // Record equality: method, path, content type and sequence number must all equal the
        // expected context.
        if (m.Context != expectedContext) throw new DirectTransportException("context mismatch");

        byte[] senderRaw;
        try { senderRaw = P256.NormalizePublicKey(m.SenderEphemeralPublicKey, false); }
        catch (CryptographicException) { throw new DirectTransportException("invalid ephemeral public key"); }

        // Built from fields just checked equal to the expected values, so it matches the sender's
        // AAD only when both sides agree on them.
        var aad = Aad(m.SessionID, m.SenderDeviceID, m.RecipientDeviceID, m.Context);
        var key = MessageKey(P256.SharedSecret(recipientPrivate, senderRaw), m.Salt, aad);
        // A wrong key, an altered box and altered AAD all end in the same
        // AuthenticationFailedException.
        try { return AesGcmOpen(key, m.CombinedSealedBox, aad); }
        catch (CryptographicException) { throw new AuthenticationFailedException(); }
    }

    /// <summary>Multi-recipient decryption: try each key 逐个; authentication failure 只对全部失败报告.</summary>
    public static byte[] OpenWithAny(SealedMessage m, IEnumerable<byte[]> keys,
        string expectedSession, string expectedSender, string expectedRecipient,
        MessageContext expectedContext)
    {
        // Only authentication failures are caught, so a metadata mismatch escapes on the first
        // key; an empty key sequence goes straight to the final throw.
        foreach (var k in keys)
        {
            try
            {
                return Open(m, k, expectedSession, expectedSender, expectedRecipient, expectedContext);
            }
            catch (AuthenticationFailedException) { /* 逐个尝试 */ }
        }
        throw new AuthenticationFailedException();
    }

    /* ---------------------------------------------------------------------------
     * Wire encoding
     * -------------------------------------------------------------------------*/

    public static byte[] Encode(SealedMessage m, EnvelopeEncoding encoding) =>
        encoding == EnvelopeEncoding.Binary ? BinaryEnvelope.Encode(m) : JsonEnvelope.Encode(m);

    /// <summary>
    /// As in Encode, any encoding other than Binary is treated as JSON.
    /// </summary>
    public static SealedMessage Decode(ReadOnlySpan<byte> data, EnvelopeEncoding encoding) =>
        encoding == EnvelopeEncoding.Binary ? BinaryEnvelope.Decode(data) : JsonEnvelope.Decode(data);
}

public sealed class AuthenticationFailedException : DirectTransportException
{
    public AuthenticationFailedException() : base("authentication failed") { }
}
