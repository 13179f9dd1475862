/*
 * Defines the V3 request and response messages for the handshake, paged folder listing and batch
 * item loading. Each record writes itself to a JObject with ToJson and is rebuilt from a
 * JsonElement by a static FromJson that reads through JsonRead. Nested records are serialized by
 * their own ToJson and FromJson. Anchors and cursors are read back as strings and parsed, and
 * optional fields are left out on write and restored as null or a default on read.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using VelneVel.Protocol.Json;

namespace VelneVel.Protocol.V3;

public sealed record V3HelloResponse
{
    public int ProtocolVersion { get; init; } = V3Protocol.Version;
    public required string Epoch { get; init; }
    public required V3Anchor Anchor { get; init; }
    public required List<V3Root> Roots { get; init; }
    public required long RootsVersion { get; init; }
    public required V3IndexStatus Index { get; init; }
    public required V3Limits Limits { get; init; }

    public JObject ToJson() => new JObject()
        .Add("protocolVersion", ProtocolVersion).Add("epoch", Epoch)
        .Add("anchor", Anchor.ToJson()).Add("roots", new JArray(Roots.Select(r => r.ToJson()))).Add("rootsVersion", RootsVersion)
        .Add("index", Index.ToJson()).Add("limits", Limits.ToJson());

    /// <summary>
    /// The integer read for protocolVersion is narrowed to int by the cast. The anchor is read as a
    /// string and parsed. The index and limits entries must be present, because they are fetched
    /// with JsonRead.Required.
    /// </summary>
    public static V3HelloResponse FromJson(JsonElement o) => new()
    {
        ProtocolVersion = (int)JsonRead.Int(o, "protocolVersion"), Epoch = JsonRead.Str(o, "epoch"),
        Anchor = V3Anchor.Parse(JsonRead.Str(o, "anchor")), Roots = JsonRead.Array(o, "roots", V3Root.FromJson),
        RootsVersion = JsonRead.Int(o, "rootsVersion"),
        Index = V3IndexStatus.FromJson(JsonRead.Required(o, "index")), Limits = V3Limits.FromJson(JsonRead.Required(o, "limits"))
    };
}

public sealed record V3ListRequest(string FolderID, V3Cursor? Cursor = null, int Limit = V3ListRequest.DefaultLimit)
{
    /// <summary>
    /// This one constant serves as the constructor default and as the fallback in FromJson, so both
    /// paths agree on the limit.
    /// </summary>
    public const int DefaultLimit = 1000;

    /// <summary>
    /// AddIf writes the cursor only when it is non-null, so a request with no cursor has no
    /// "cursor" key.
    /// </summary>
    public JObject ToJson() => new JObject()
        .Add("folderID", FolderID).AddIf("cursor", Cursor?.ToJson()).Add("limit", Limit);

    /// <summary>
    /// A missing cursor reads back as null and a missing limit falls back to DefaultLimit, so
    /// {"folderID":"x"} gives Cursor null and Limit 1000.
    /// </summary>
    public static V3ListRequest FromJson(JsonElement o) => new(
        JsonRead.Str(o, "folderID"),
        JsonRead.OptStr(o, "cursor") is { } c ? V3Cursor.Parse(c) : null,
        (int?)JsonRead.OptInt(o, "limit") ?? DefaultLimit);
}

public sealed record V3ListResponse(V3ItemRecord Folder, V3Anchor PageAnchor, List<V3ItemRecord> Items, V3Cursor? NextCursor)
{
    public JObject ToJson() => new JObject()
        .Add("folder", Folder.ToJson()).Add("pageAnchor", PageAnchor.ToJson())
        .Add("items", new JArray(Items.Select(i => i.ToJson()))).AddIf("nextCursor", NextCursor?.ToJson());

    /// <summary>
    /// A missing nextCursor reads back as null, which matches ToJson leaving the key out when
    /// NextCursor is null.
    /// </summary>
    public static V3ListResponse FromJson(JsonElement o) => new(
        V3ItemRecord.FromJson(JsonRead.Required(o, "folder")),
        V3Anchor.Parse(JsonRead.Str(o, "pageAnchor")),
        JsonRead.Array(o, "items", V3ItemRecord.FromJson),
        JsonRead.OptStr(o, "nextCursor") is { } c ? V3Cursor.Parse(c) : null);
}

/// <summary>
/// Batch item load. The response may be partial: <c>deferred</c> lists what the server did not
/// load and the client should refetch. Absence from both <c>missing</c> and <c>deferred</c> means the
/// item was found.
/// </summary>
public sealed record V3ItemsRequest(List<string> Ids, bool IncludeAncestors)
{
    public JObject ToJson() => new JObject()
        .Add("ids", JArray.Strings(Ids)).Add("includeAncestors", IncludeAncestors);

    public static V3ItemsRequest FromJson(JsonElement o) => new(
        JsonRead.Array(o, "ids", e => JsonRead.AsString(e, "value")), JsonRead.Bool(o, "includeAncestors"));
}

public sealed record V3ItemsResponse(List<V3ItemRecord> Items, List<string> Missing, V3Anchor Anchor,
    List<string>? Deferred = null)
{
    public JObject ToJson()
    {
        var o = new JObject()
            .Add("items", new JArray(Items.Select(i => i.ToJson()))).Add("missing", JArray.Strings(Missing))
            .Add("anchor", Anchor.ToJson());
        // The "deferred" key is written only when the list has at least one entry, so null and
        // empty lists serialize the same way.
        if (Deferred is { Count: > 0 }) o.Add("deferred", JArray.Strings(Deferred));
        return o;
    }

    /// <summary>
    /// A missing "deferred" array becomes an empty list rather than null, so a response built with
    /// Deferred null comes back from a round trip with an empty list.
    /// </summary>
    public static V3ItemsResponse FromJson(JsonElement o) => new(
        JsonRead.Array(o, "items", V3ItemRecord.FromJson), JsonRead.Array(o, "missing", e => JsonRead.AsString(e, "value")),
        V3Anchor.Parse(JsonRead.Str(o, "anchor")), JsonRead.OptArray(o, "deferred", e => JsonRead.AsString(e, "value")) ?? []);
}
