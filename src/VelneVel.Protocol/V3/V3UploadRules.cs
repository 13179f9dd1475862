/*
 * Validates chunked upload requests and decides how each chunk relates to the bytes already
 * staged. It also reports whether a file being replaced has changed since the client's base
 * version. Failures are raised as V3Error with a code and sometimes a detail string.
 */
using VelneVel.Protocol.Json;

namespace VelneVel.Protocol.V3;

public static class V3UploadRules
{
    /// <summary>
    /// The limit applied in Check is the smaller of 512 KiB and the chunkSize argument.
    /// </summary>
    public const int MaxChunkBytes = 512 * 1024;
    public const string WeakPrefix = "weak-v1:";

    public static void Check(V3UploadChunkRequest r, int chunkSize)
    {
        if (!V3Routes.IsValidUploadID(r.UploadID))
        {
            throw new V3Error(V3ErrorCode.NotFound);
        }

        if (r.Bytes.Length > Math.Min(chunkSize, MaxChunkBytes))
        {
            throw new V3Error(V3ErrorCode.LimitExceeded);
        }
    }

    public static void Check(V3UploadCommitRequest r)
    {
        if (!V3Routes.IsValidUploadID(r.UploadID))
        {
            throw new V3Error(V3ErrorCode.NotFound);
        }

        if (!IsValidContentHash(r.ContentHash))
        {
            throw new V3Error(V3ErrorCode.Conflict, detail: "hashMalformed");
        }
    }

    public static V3ChunkAction Decide(V3UploadChunkRequest r, long stagedBytes, long totalBytes)
    {
        var length = (long)r.Bytes.Length;
        // Because length <= totalBytes is tested first, totalBytes - length cannot go negative and
        // Offset + length is never computed. For example, total 100 with a 40-byte chunk allows
        // offsets 0 to 60.
        if (r.Offset < 0 || totalBytes < 0 || length > totalBytes || r.Offset > totalBytes - length)
        {
            throw new V3Error(V3ErrorCode.LimitExceeded);
        }

        if (r.Restart)
        {
            if (r.Offset != 0)
            {
                throw new V3Error(V3ErrorCode.Conflict, detail: "restartOffset");
            }

            return V3ChunkAction.Restart;
        }

        if (r.Offset == stagedBytes)
        {
            return V3ChunkAction.Append;
        }

        // An offset below stagedBytes overlaps bytes already received, and an offset above it
        // would leave a gap.
        return r.Offset < stagedBytes ? V3ChunkAction.SkipAlreadyReceived : V3ChunkAction.SkipOffsetMismatch;
    }

    public static string? ReplaceConflict(
        string? baseVersion,
        long currentSize,
        DateTimeOffset currentModifiedAt,
        Func<string?> currentHash)
    {
        if (string.IsNullOrEmpty(baseVersion))
        {
            return null;
        }

        // The weak form is "weak-v1:size:seconds". For example, an expected value of 1700 seconds
        // passes at 1700.999 s but fails at 1701.0 s.
        if (baseVersion.StartsWith(WeakPrefix, StringComparison.Ordinal))
        {
            var parts = baseVersion[WeakPrefix.Length..].Split(':');
            if (parts.Length != 2
                || !long.TryParse(parts[0], System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out var expectedSize)
                || expectedSize < 0
                || !long.TryParse(parts[1], System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out var expectedSeconds)
                || expectedSize != currentSize
                || Math.Abs(currentModifiedAt.ToUnixTimeMilliseconds() / 1000.0 - expectedSeconds) >= 1)
            {
                return "metadataChanged";
            }

            return null;
        }

        // The hash delegate runs only for strong versions. The comparison ignores case, and a null
        // hash counts as changed.
        var hash = currentHash();
        return hash is not null
            && string.Equals(hash.ToLowerInvariant(), baseVersion.ToLowerInvariant(), StringComparison.Ordinal)
                ? null
                : "contentChanged";
    }

    /// <summary>
    /// The value must be exactly 64 hex digits of either case, which is 256 bits.
    /// </summary>
    public static bool IsValidContentHash(string value)
        => value.Length == 64 && value.All(char.IsAsciiHexDigit);
}
