using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;

namespace VelneVel.Protocol.V3;

/// <summary>
/// Opaque keyset cursors: the last emitted row's id and sort key, authenticated with the index's
/// cursor key and bound to a scope and an epoch. Long sort keys are carried as a prefix plus a digest,
/// so a cursor always fits <see cref="V3Cursor.MaxLength"/>.
/// </summary>
public sealed class V3CursorCodec(byte[] key)
{
    /// <summary>
    /// Raw layout: 8-byte big-endian rowID, 16-byte truncated SHA-256 of the full sort key, the
    /// sort-key prefix, then a 16-byte truncated HMAC.
    /// </summary>
    private const int DigestBytes = 16, MacBytes = 16;
    private const int HeaderBytes = 8 + DigestBytes;
    // Base64url without padding: 256 characters carry 192 bytes.
    private const int MaxRawBytes = V3Cursor.MaxLength / 4 * 3;
    /// <summary>
    /// With 192 raw bytes this leaves 192 - 24 - 16 = 152 bytes of sort key.
    /// </summary>
    private const int MaxPrefixBytes = MaxRawBytes - HeaderBytes - MacBytes;

    private readonly byte[] _key = key;

    public static byte[] RandomCursorKey() => RandomNumberGenerator.GetBytes(32);

    public static string ListScope(string folderID) => "list:" + folderID;

    /// <summary>
    /// The length prefix keeps query and root apart: query "a:b" with no root gives "search:3:a:b",
    /// while query "a" with root "b" gives "search:1:a:b".
    /// </summary>
    public static string SearchScope(string query, string? rootID) =>
        "search:" + query.Length.ToString(CultureInfo.InvariantCulture) + ":" + query + (rootID is null ? "" : ":" + rootID);

    public V3Cursor Make(string scope, string epoch, byte[] sortKey, long rowID)
    {
        // Keys over 152 bytes are cut. The digest of the full key lets ExactKey still recognise
        // the row.
        var prefix = sortKey.AsSpan(0, Math.Min(sortKey.Length, MaxPrefixBytes));
        var payload = new byte[HeaderBytes + prefix.Length];
        BinaryPrimitives.WriteInt64BigEndian(payload, rowID);
        SHA256.HashData(sortKey).AsSpan(0, DigestBytes).CopyTo(payload.AsSpan(8));
        prefix.CopyTo(payload.AsSpan(HeaderBytes));
        return V3Cursor.Parse(Enc.Base64Url(Enc.Concat(payload, Mac(scope, epoch, payload))));
    }

    /// <summary>The position a cursor names; a forged, altered, other-scope or other-epoch cursor is CursorInvalid.</summary>
    public V3CursorPosition Open(V3Cursor cursor, string scope, string epoch)
    {
        // Input too short to hold the 24-byte header and the MAC is rejected before anything is
        // read from it.
        var raw = Enc.FromBase64Url(cursor.Value);
        // Another spelling of the same bytes (unused trailing bits set) is an altered cursor too.
        if (raw is null || raw.Length < HeaderBytes + MacBytes || Enc.Base64Url(raw) != cursor.Value)
            throw new V3Error(V3ErrorCode.CursorInvalid);
        // The MAC is checked in fixed time before any payload field is used.
        var payload = raw[..^MacBytes];
        if (!Enc.FixedTimeEquals(raw.AsSpan(raw.Length - MacBytes), Mac(scope, epoch, payload)))
            throw new V3Error(V3ErrorCode.CursorInvalid);
        return new V3CursorPosition(payload[HeaderBytes..], BinaryPrimitives.ReadInt64BigEndian(payload),
            payload[8..HeaderBytes]);
    }

    private byte[] Mac(string scope, string epoch, byte[] payload)
    {
        var scopeBytes = Enc.Utf8Bytes(scope);
        var epochBytes = Enc.Utf8Bytes(epoch);
        var lengths = new byte[8];
        // Length-prefixing scope and epoch stops bytes from shifting between them under the same
        // MAC.
        BinaryPrimitives.WriteInt32BigEndian(lengths, scopeBytes.Length);
        BinaryPrimitives.WriteInt32BigEndian(lengths.AsSpan(4), epochBytes.Length);
        // The label keeps these MACs apart from other uses of the key. The result is truncated to
        // 16 bytes.
        return HMACSHA256.HashData(_key, Enc.Concat(Enc.Utf8Bytes("velnevel-cursor-v1"), lengths, scopeBytes, epochBytes, payload))[..MacBytes];
    }
}

/// <summary>Where a cursor left off: the row and (a prefix of) its sort key.</summary>
public sealed class V3CursorPosition
{
    private readonly byte[] _digest;

    internal V3CursorPosition(byte[] sortKey, long rowID, byte[] digest)
    {
        SortKey = sortKey;
        RowID = rowID;
        _digest = digest;
    }

    /// <summary>The sort key, or its leading bytes when the key was too long to carry; a lower bound either way.</summary>
    public byte[] SortKey { get; }

    public long RowID { get; }

    /// <summary>The row's current sort key when it still sits where the cursor left it, else null.</summary>
    public byte[]? ExactKey(Func<long, byte[]?> lookup)
    {
        var current = lookup(RowID);
        // Null when the row is gone or its current key hashes differently from the key recorded in
        // the cursor.
        return current is not null && Enc.FixedTimeEquals(SHA256.HashData(current).AsSpan(0, _digest.Length), _digest)
            ? current
            : null;
    }
}
