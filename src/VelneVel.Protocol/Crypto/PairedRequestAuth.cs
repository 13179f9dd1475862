/*
 * Signs and checks paired-device HTTP requests using P-256 ECDSA over a newline-joined canonical
 * string. That string binds the method, target, sequence, timestamp, body SHA-256 hex and device
 * ID. Sign hashes the body, signs the canonical string and returns the header values to send.
 * Verify rebuilds the same string from the received headers and the actual body, then checks the
 * signature against the device's public key. Once the signature passes, Verify can record the
 * request in a ReplayGuard.
 */
using System.Globalization;

namespace VelneVel.Protocol.Crypto;

public sealed class PairedRequestAuthException(string message) : Exception(message);

public static class PairedRequestAuth
{
    public const string AuthHeader = "X-MacAsNas-Auth";
    public const string AuthHeaderValue = "paired-v1";
    public const string DeviceIDHeader = "X-MacAsNas-Auth-Device-ID";
    public const string TimestampHeader = "X-MacAsNas-Auth-Timestamp";
    public const string BodySha256Header = "X-MacAsNas-Auth-Body-SHA256";
    public const string SignatureHeader = "X-MacAsNas-Auth-Signature";
    public const int AllowedClockSkewSeconds = 300;

    /// <summary>
    /// The method is uppercased, so "get" and "GET" give the same string. Numbers use the invariant
    /// culture, so the text does not change with the locale. The first line is a fixed label that
    /// differs from the labels used by RequestBinding and ResponseAuth.
    /// </summary>
    public static string Canonical(string method, string target, ulong sequence,
        long timestamp, string bodySha256Hex, string deviceID)
        => string.Join('\n',
        [
            "MacAsNas-Paired-Request-v1", method.ToUpperInvariant(), target,
            sequence.ToString(CultureInfo.InvariantCulture),
            timestamp.ToString(CultureInfo.InvariantCulture),
            bodySha256Hex, deviceID,
        ]);

    public static Dictionary<string, string> Sign(
        string method, string target, ReadOnlySpan<byte> body,
        string deviceID, byte[] privateKey, ulong sequence, long timestamp)
    {
        var hash = Enc.Sha256Hex(body);
        var signature = P256.SignDer(privateKey,
            Enc.Utf8Bytes(Canonical(method, target, sequence, timestamp, hash, deviceID)));
        return new()
        {
            [AuthHeader] = AuthHeaderValue,
            [DeviceIDHeader] = deviceID,
            [TimestampHeader] = timestamp.ToString(CultureInfo.InvariantCulture),
            [BodySha256Header] = hash,
            [SignatureHeader] = Enc.Base64(signature),
        };
    }

    public sealed record Verified(string Canonical, long Timestamp, ulong Sequence);

    public static Verified? Verify(
        string method, string target, ReadOnlySpan<byte> body,
        IReadOnlyDictionary<string, string> headers, string expectedDeviceID,
        byte[] publicKey, DateTimeOffset now, ReplayGuard? replayGuard = null)
    {
        // The lookup lowercases the header name, so the dictionary has to be keyed by lowercase
        // names. An absent header reads as an empty string, which then fails the checks below.
        string H(string name) => headers.TryGetValue(name.ToLowerInvariant(), out var v) ? v : "";
        // A missing or different mode header returns null instead of throwing, so the caller can
        // treat the request as not using this scheme. Every later failure throws.
        if (!headers.TryGetValue(AuthHeader.ToLowerInvariant(), out var mode) || mode != AuthHeaderValue)
            return null;
        var deviceID = H(DeviceIDHeader);
        if (deviceID.Length == 0) throw new PairedRequestAuthException("missing device ID");
        if (deviceID != expectedDeviceID) throw new PairedRequestAuthException("device mismatch");
        // Only an optional leading sign and digits are accepted, so surrounding spaces make the
        // parse fail.
        if (!long.TryParse(H(TimestampHeader), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var ts))
            throw new PairedRequestAuthException("invalid timestamp");
        // Skew is allowed in both directions. With now at 1000 seconds, a timestamp of 700 passes
        // (difference 300) and 699 fails (difference 301).
        if (Math.Abs(now.ToUnixTimeSeconds() - ts) > AllowedClockSkewSeconds)
            throw new PairedRequestAuthException("timestamp outside the window");
        var hash = Enc.Sha256Hex(body);
        if (H(BodySha256Header) != hash) throw new PairedRequestAuthException("body hash mismatch");
        var signature = Enc.FromBase64(H(SignatureHeader)) ?? throw new PairedRequestAuthException("invalid signature encoding");
        // NumberStyles.None accepts digits only and rejects signs and whitespace.
        if (!ulong.TryParse(H("X-MacAsNas-Sequence"), NumberStyles.None, CultureInfo.InvariantCulture, out var seq))
            throw new PairedRequestAuthException("invalid sequence");
        // The canonical string is rebuilt from the received values and the locally computed body
        // hash, so any altered field makes the signature check fail.
        var canonical = Canonical(method, target, seq, ts, hash, expectedDeviceID);
        if (!P256.VerifyDer(publicKey, Enc.Utf8Bytes(canonical), signature))
            throw new PairedRequestAuthException("invalid signature");
        // The guard is consulted only after the signature verifies, so only authenticated requests
        // are recorded. Entries are keyed by device, timestamp, sequence and the SHA-256 of the
        // canonical string, and a false result means the guard rejected the request as a replay.
        if (replayGuard is not null &&
            !replayGuard.Register(expectedDeviceID, ts, seq, Enc.Sha256(Enc.Utf8Bytes(canonical)), now))
            throw new ReplayedRequestException();
        return new Verified(canonical, ts, seq);
    }
}

public sealed class ReplayedRequestException() : Exception("replayed request");
