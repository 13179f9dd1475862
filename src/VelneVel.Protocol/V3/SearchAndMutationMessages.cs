/*
 * Converts V3 search results and item-creation and upload messages to and from JSON. Each record's
 * ToJson builds a JObject through chained Add calls, routing nullable values through AddIf. Its
 * FromJson rebuilds the record from a JsonElement through JsonRead helpers. Nested records
 * delegate to their own ToJson and FromJson. Byte arrays are written with Enc.Base64, and item
 * kinds as V3Enums raw strings.
 */
using System.Text.Json;
using VelneVel.Protocol.Json;

namespace VelneVel.Protocol.V3;

// === Hit + search response ========================================================
public sealed record V3SearchHit(V3ItemRecord Item, List<string> AncestorIDs)
{
    public JObject ToJson() =>
        new JObject().Add("item", Item.ToJson()).Add("ancestorIDs", JArray.Strings(AncestorIDs));

    public static V3SearchHit FromJson(JsonElement o) =>
        new(V3ItemRecord.FromJson(JsonRead.Required(o, "item")),
            JsonRead.Array(o, "ancestorIDs", e => JsonRead.AsString(e, "value")));
}

public sealed record V3SearchResponse(List<V3SearchHit> Hits, List<V3ItemRecord> Ancestors, V3Cursor? NextCursor)
{
    public JObject ToJson() => new JObject()
        .Add("hits", new JArray(Hits.Select(h => h.ToJson())))
        .Add("ancestors", new JArray(Ancestors.Select(a => a.ToJson())))
        .AddIf("nextCursor", NextCursor?.ToJson());

    /// <summary>
    /// A hit's item and the shared Ancestors list are separate collections. Hits carry only
    /// ancestor IDs, not full records.
    /// </summary>
    public static V3SearchResponse FromJson(JsonElement o) => new(
        JsonRead.Array(o, "hits", V3SearchHit.FromJson),
        JsonRead.Array(o, "ancestors", V3ItemRecord.FromJson),
        JsonRead.OptStr(o, "nextCursor") is { } c ? V3Cursor.Parse(c) : null);
}

// === Create / upload requests (binary + enum conversions concentrated here) =======
public sealed record V3CreateRequest(string ParentID, string Name, V3ItemKind Kind, byte[]? Contents = null)
{
    public JObject ToJson() => new JObject()
        .Add("parentID", ParentID).Add("name", Name).Add("kind", V3Enums.Raw(Kind))
        .AddIf("contents", Contents is null ? null : new JString(Enc.Base64(Contents)));

    public static V3CreateRequest FromJson(JsonElement o) => new(
        JsonRead.Str(o, "parentID"), JsonRead.Str(o, "name"), V3Protocol.EnumValue(JsonRead.Str(o, "kind"), V3Enums.Kinds),
        JsonRead.OptData(o, "contents"));
}

public sealed record V3UploadStartRequest(string ParentID, string Name, long Size,
    string? ReplacingItemID = null, string? BaseContentHash = null)
{
    public JObject ToJson() => new JObject()
        .Add("parentID", ParentID).Add("name", Name).Add("size", Size)
        .AddIf("replacingItemID", ReplacingItemID).AddIf("baseContentHash", BaseContentHash);

    public static V3UploadStartRequest FromJson(JsonElement o) => new(
        JsonRead.Str(o, "parentID"), JsonRead.Str(o, "name"), JsonRead.Int(o, "size"),
        JsonRead.OptStr(o, "replacingItemID"), JsonRead.OptStr(o, "baseContentHash"));
}

public sealed record V3UploadStartResponse(string UploadID, int ChunkSize)
{
    public JObject ToJson() => new JObject().Add("uploadID", UploadID).Add("chunkSize", ChunkSize);
    /// <summary>
    /// JsonRead.Int yields a long, as Size and Offset show, so the cast narrows it to ChunkSize's
    /// int.
    /// </summary>
    public static V3UploadStartResponse FromJson(JsonElement o) => new(JsonRead.Str(o, "uploadID"), (int)JsonRead.Int(o, "chunkSize"));
}

public sealed record V3UploadChunkRequest(string UploadID, long Offset, byte[] Bytes, bool Restart = false)
{
    public JObject ToJson() => new JObject().Add("uploadID", UploadID).Add("offset", Offset)
        .Add("restart", Restart).Add("bytes", Enc.Base64(Bytes));

    /// <summary>
    /// ToJson always writes restart, but reading falls back to false when it is missing, matching
    /// the constructor default.
    /// </summary>
    public static V3UploadChunkRequest FromJson(JsonElement o) => new(
        JsonRead.Str(o, "uploadID"), JsonRead.Int(o, "offset"), JsonRead.Data(o, "bytes"),
        JsonRead.OptBool(o, "restart") ?? false);
}
