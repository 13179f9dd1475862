/*
 * Builds V3Error from a code, an optional item id, detail and retry-after seconds, and checks the
 * epoch and sequence text that anchors and folder versions carry.
 */
namespace VelneVel.Protocol.V3;

public sealed partial class V3Error
{
    /// <summary>
    /// The message is "v3 error " plus the code's raw wire form, followed by ": detail" when a
    /// detail is given.
    /// </summary>
    public V3Error(V3ErrorCode code, string? itemID = null, string? detail = null, double? retryAfter = null)
        : base(detail is null ? $"v3 error {V3Enums.Raw(code)}" : $"v3 error {V3Enums.Raw(code)}: {detail}")
    {
        Code = code;
        ItemID = itemID;
        Detail = detail;
        RetryAfterSeconds = retryAfter;
    }
}

/// <summary>Index epochs ("1-" and 16 hex digits) and sequence numbers as anchors and folder versions carry them.</summary>
public static class V3Epoch
{
    /// <summary>
    /// Exactly 18 characters; hex digits of either case pass.
    /// </summary>
    public static bool IsValid(string epoch) =>
        epoch.Length == 18 && epoch.StartsWith("1-", StringComparison.Ordinal) && epoch[2..].All(char.IsAsciiHexDigit);

    /// <summary>
    /// NumberStyles.None accepts digits only, so "-1", " 5" and values beyond long.MaxValue give
    /// null.
    /// </summary>
    public static long? ParseSeq(string text) =>
        long.TryParse(text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out long seq)
            ? seq : null;
}
