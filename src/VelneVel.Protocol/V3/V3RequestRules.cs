/*
 * Validates each request type against V3Limits before any work is done. Failures throw V3Error
 * with LimitExceeded and a detail naming the field, or ProtocolUnsupported for hello; returning
 * normally means the request is in range.
 */
namespace VelneVel.Protocol.V3;

/// <summary>The request bounds every route checks before it touches the index or the disk.</summary>
public static class V3RequestRules
{
    public static void Check(V3ListRequest r, V3Limits limits) => CheckLimit(r.Limit, limits.ListMax);

    /// <summary>
    /// Counts only have an upper bound, so an empty list passes.
    /// </summary>
    public static void Check(V3ItemsRequest r, V3Limits limits) => CheckCount(r.Ids.Count, limits.ItemsMax);

    public static void Check(V3ChangesRequest r, V3Limits limits) => CheckLimit(r.Limit, limits.ChangesMax);

    public static void Check(V3RevalidateRequest r, V3Limits limits) => CheckCount(r.Folders.Count, limits.RevalidateMax);

    public static void Check(V3SearchRequest r, V3Limits limits) => CheckLimit(r.Limit, limits.SearchMax);

    /// <summary>Inline contents only on a file, and at most InlineCreateMaxBytes of them.</summary>
    public static void Check(V3CreateRequest r, V3Limits limits)
    {
        // Contents on a folder or package fail even when empty. A file may carry exactly
        // InlineCreateMaxBytes, and one byte more fails.
        if (r.Contents is { } contents && (r.Kind != V3ItemKind.File || contents.Length > limits.InlineCreateMaxBytes))
            throw new V3Error(V3ErrorCode.LimitExceeded, detail: "inlineContents");
    }

    public static void Check(V3UploadStartRequest r)
    {
        // Zero is an allowed size; only negatives fail.
        if (r.Size < 0)
            throw new V3Error(V3ErrorCode.LimitExceeded, detail: "size");
    }

    public static void CheckHello(V3HelloRequest r)
    {
        if (r.ClientProtocol < V3Protocol.MinimumClientProtocol)
            throw new V3Error(V3ErrorCode.ProtocolUnsupported);
    }

    private static void CheckLimit(int limit, int max)
    {
        // The range is inclusive: with max 100, limits 1 and 100 pass, while 0 and 101 fail.
        if (limit < 1 || limit > max)
            throw new V3Error(V3ErrorCode.LimitExceeded, detail: "limit");
    }

    private static void CheckCount(int count, int max)
    {
        if (count > max)
            throw new V3Error(V3ErrorCode.LimitExceeded, detail: "count");
    }
}
