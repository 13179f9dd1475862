/*
 * Builds, checks, serializes and parses pairing invitations that carry a device ID, a display
 * name, up to eight HTTPS endpoints, a TLS certificate hash, two P-256 public keys, a pairing code
 * and an expiry. EncodeBinary validates first, then writes a fixed header followed by
 * length-prefixed fields, and EncodedString wraps that in a text prefix and base64url. Decode
 * reverses this: DecodeBinary reads the same fields in the same order, rejects trailing bytes,
 * decompresses the keys and runs Validate again before returning. Random pairing codes and their
 * labelled hashes come from the PairingCode class.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VelneVel.Protocol.Crypto;

namespace VelneVel.Protocol.Pairing;

public sealed record PairingInvitation
{
    public const string Type = "macasnas-pairing-v2";
    public const string Prefix = Type + ":";
    public const int CodeBytes = 16;
    public const int LifetimeSeconds = 600;
    public const int MaximumEndpoints = 8;
    public const int MaximumDeviceIDBytes = 128;
    public const int MaximumDisplayNameBytes = 64;
    public const int MaximumUrlBytes = 200;

    public required string MacDeviceID { get; init; }
    public required string MacDisplayName { get; init; }
    public required List<PairingEndpoint> Endpoints { get; init; }
    public required byte[] TlsCertificateSha256 { get; init; }
    public required byte[] MacAgreementPublicKey { get; init; }
    public required byte[] MacIdentityPublicKey { get; init; }
    public required byte[] PairingCode { get; init; }
    public required long ExpiresAtUnix { get; init; }

    /// <summary>
    /// Walks text elements rather than chars, so a surrogate pair or combining sequence is kept
    /// whole or dropped whole. For example, "hé" with maxBytes 2 gives "h", because the precomposed
    /// "é" needs 2 more bytes and 1 + 2 &gt; 2.
    /// </summary>
    public static string TruncateUtf8(string value, int maxBytes)
    {
        StringBuilder builder = new();
        int used = 0;
        TextElementEnumerator chars = StringInfo.GetTextElementEnumerator(value);
        while (chars.MoveNext())
        {
            string character = (string)chars.Current;
            int w = Enc.Utf8Bytes(character).Length;
            if (used + w > maxBytes) break;
            builder.Append(character);
            used += w;
        }
        return builder.ToString();
    }

    /// <summary>
    /// A null nowUnix skips the expiry check, which is how encoding and decoding call it. The
    /// display name is not checked here; its length limit is enforced only by LengthPrefixed during
    /// encoding.
    /// </summary>
    public void Validate(long? nowUnix)
    {
        if (string.IsNullOrWhiteSpace(MacDeviceID)) throw new PairingFormatException("invalid mac device ID");
        if (Enc.Utf8Bytes(MacDeviceID).Length > MaximumDeviceIDBytes) throw new PairingFormatException("macDeviceID too long");
        if (Endpoints.Count == 0) throw new PairingFormatException("no endpoints");
        if (Endpoints.Count > MaximumEndpoints) throw new PairingFormatException("too many endpoints");
        foreach (PairingEndpoint e in Endpoints)
        {
            if (!Uri.TryCreate(e.Url, UriKind.Absolute, out Uri? u) || u.Scheme != "https" ||
                string.IsNullOrEmpty(u.Host) || Enc.Utf8Bytes(e.Url).Length > MaximumUrlBytes)
                throw new PairingFormatException("invalid endpoint");
        }
        if (TlsCertificateSha256.Length != 32) throw new PairingFormatException("invalid TLS pin");
        // Keys are held as 64 bytes, two 32-byte P-256 coordinates, and are written on the wire in
        // 33-byte compressed form.
        if (MacAgreementPublicKey.Length != 64 || !P256.IsOnCurve(MacAgreementPublicKey)) throw new PairingFormatException("invalid agreement key");
        if (MacIdentityPublicKey.Length != 64 || !P256.IsOnCurve(MacIdentityPublicKey)) throw new PairingFormatException("invalid identity key");
        if (PairingCode.Length != CodeBytes) throw new PairingFormatException("invalid pairing code");
        // The invitation counts as expired at the exact expiry second, not just after it.
        if (nowUnix is { } now && now >= ExpiresAtUnix) throw new PairingFormatException("expired");
    }

    public byte[] EncodeBinary()
    {
        // Validation runs first so the endpoint count fits in one byte and each key is a valid
        // 64-byte point before compression.
        Validate(null);
        using MemoryStream s = new();
        s.Write("MNP"u8);
        s.WriteByte(2);
        // Expiry travels as an unsigned 32-bit big-endian value, so negative times or times past
        // 4294967295 cannot be encoded.
        if (ExpiresAtUnix is < 0 or > uint.MaxValue) throw new PairingFormatException("expiry out of range");
        Span<byte> u32 = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(u32, (uint)ExpiresAtUnix);
        s.Write(u32);
        s.Write(PairingCode);
        s.Write(TlsCertificateSha256);
        s.Write(P256.Compressed(MacAgreementPublicKey));
        s.Write(P256.Compressed(MacIdentityPublicKey));
        LengthPrefixed(s, MacDeviceID, MaximumDeviceIDBytes);
        LengthPrefixed(s, MacDisplayName, MaximumDisplayNameBytes);
        // The fixed part before this point is 3 + 1 + 4 + 16 + 32 + 33 + 33 = 122 bytes.
        s.WriteByte((byte)Endpoints.Count);
        foreach (PairingEndpoint e in Endpoints)
        {
            // Any kind other than Lan is written as 2, which DecodeBinary reads back as Public.
            s.WriteByte(e.Kind == EndpointKind.Lan ? (byte)1 : (byte)2);
            LengthPrefixed(s, e.Url, MaximumUrlBytes);
        }
        return s.ToArray();
    }

    private static void LengthPrefixed(Stream s, string value, int max)
    {
        byte[] raw = Enc.Utf8Bytes(value);
        // The single length byte caps every field at 255 bytes, even when the field's own limit is
        // larger.
        if (raw.Length > max || raw.Length > 255) throw new PairingFormatException("field too long");
        s.WriteByte((byte)raw.Length);
        s.Write(raw);
    }

    public string EncodedString() => Prefix + Enc.Base64Url(EncodeBinary());

    public static PairingInvitation Decode(string text)
    {
        string trimmed = text.Trim();
        // Only the prefix check ignores case. The payload is sliced from the untouched trimmed
        // text because base64url is case-sensitive.
        if (!trimmed.ToLowerInvariant().StartsWith(Prefix, StringComparison.Ordinal)) throw new PairingFormatException("invalid prefix");
        return DecodeBinary(Enc.FromBase64Url(trimmed[Prefix.Length..]) ?? throw new PairingFormatException("malformed"));
    }

    public static PairingInvitation DecodeBinary(byte[] data)
    {
        int pos = 0;
        // Each call returns a copy of the next n bytes and advances the shared cursor pos. Asking
        // for more bytes than remain throws instead of reading past the end.
        byte[] Read(int n)
        {
            if (pos + n > data.Length) throw new PairingFormatException("malformed");
            byte[] part = data[pos..(pos + n)];
            pos += n;
            return part;
        }
        string ReadString()
        {
            byte length = Read(1)[0];
            // Decoding failures that surface as ArgumentException are reported as malformed input.
            try { return Enc.Utf8String(Read(length)); }
            catch (ArgumentException) { throw new PairingFormatException("malformed"); }
        }
        if (!Read(3).AsSpan().SequenceEqual("MNP"u8)) throw new PairingFormatException("malformed");
        if (Read(1)[0] != 2) throw new PairingFormatException("unsupported version");
        uint secs = BinaryPrimitives.ReadUInt32BigEndian(Read(4));
        byte[] code = Read(CodeBytes), tls = Read(32), agreement = Read(33), identity = Read(33);
        string mac = ReadString(), display = ReadString();
        byte count = Read(1)[0];
        // The count is checked before the loop, so a large count byte cannot make the loop run
        // more than eight times.
        if (count > MaximumEndpoints) throw new PairingFormatException("too many endpoints");
        List<PairingEndpoint> endpoints = [];
        for (int i = 0; i < count; i++)
        {
            byte flag = Read(1)[0];
            string url = ReadString();
            endpoints.Add(new(flag switch {
                1 => EndpointKind.Lan,
                2 => EndpointKind.Public,
                _ => throw new PairingFormatException("invalid endpoint"),
            }, url));
        }
        // Bytes left after the last endpoint make the whole input invalid, so each accepted
        // invitation has exactly one encoding.
        if (pos != data.Length) throw new PairingFormatException("malformed");
        byte[] agreementKey;
        try { agreementKey = P256.Decompress(agreement); }
        catch (CryptographicException) { throw new PairingFormatException("invalid agreement key"); }
        byte[] identityKey;
        try { identityKey = P256.Decompress(identity); }
        catch (CryptographicException) { throw new PairingFormatException("invalid identity key"); }
        PairingInvitation invitation = new()
        {
            MacDeviceID = mac,
            MacDisplayName = TruncateUtf8(display, MaximumDisplayNameBytes),
            Endpoints = endpoints,
            TlsCertificateSha256 = tls,
            MacAgreementPublicKey = agreementKey,
            MacIdentityPublicKey = identityKey,
            PairingCode = code,
            ExpiresAtUnix = secs,
        };
        // Expiry is not checked here. Callers must call Validate with the current time themselves.
        invitation.Validate(null);
        return invitation;
    }

    /// <summary>
    /// Compares the byte arrays by content, because the record's generated equality would compare
    /// them by reference.
    /// </summary>
    public bool SameAs(PairingInvitation o) =>
        MacDeviceID == o.MacDeviceID && MacDisplayName == o.MacDisplayName &&
        Endpoints.SequenceEqual(o.Endpoints) &&
        TlsCertificateSha256.AsSpan().SequenceEqual(o.TlsCertificateSha256) &&
        MacAgreementPublicKey.AsSpan().SequenceEqual(o.MacAgreementPublicKey) &&
        MacIdentityPublicKey.AsSpan().SequenceEqual(o.MacIdentityPublicKey) &&
        PairingCode.AsSpan().SequenceEqual(o.PairingCode) &&
        ExpiresAtUnix == o.ExpiresAtUnix;
}

public static class PairingCode
{
    private static readonly byte[] HashLabel = "MacAsNas-Pairing-Code-v2"u8.ToArray();

    /// <summary>
    /// Draws the 16 code bytes from the cryptographic random number generator.
    /// </summary>
    public static byte[] Generate() => RandomNumberGenerator.GetBytes(PairingInvitation.CodeBytes);
    /// <summary>
    /// Hashes a fixed label followed by the code, so this digest differs from a plain SHA-256 of
    /// the same bytes.
    /// </summary>
    public static byte[] Hash(byte[] code) => Enc.Sha256([.. HashLabel, .. code]);
}

/// <summary>
/// A fixed list of three platform names.
/// </summary>
public static class Platforms { public static readonly string[] Known = { "mac", "iPhone", "iPad" }; }
