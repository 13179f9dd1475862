/*
 * Wire records for item changes, roots, request limits and index status, each mapped to and from
 * JSON by a ToJson that builds a JObject and a static FromJson that reads a JsonElement under the
 * same keys. Enum fields go out as V3Enums.Raw strings and come back through V3Protocol.EnumValue
 * with the matching V3Enums table, so both sides must use the same raw values.
 */
using System.Text.Json;
using VelneVel.Protocol.Json;

namespace VelneVel.Protocol.V3;

/// <summary>One item change at a sequence number (<c>velnevel.v3.md</c> §5.18).</summary>
public sealed record V3Change
{
    public required V3ChangeOp Op { get; init; }
    public required string ItemID { get; init; }
    public required long Seq { get; init; }
    /// <summary>The item's new parent, for ops that carry one.</summary>
    public string? ParentID { get; init; }
    /// <summary>The item's old parent, for ops that carry one.</summary>
    public string? PreviousParentID { get; init; }
    /// <summary>The item as of this change, for ops that carry one.</summary>
    public V3ItemRecord? Item { get; init; }

    /// <summary>
    /// Required keys are always written with Add; ParentID, PreviousParentID and Item go through
    /// AddIf, and Item's JSON is built only when Item is non-null.
    /// </summary>
    public JObject ToJson() => new JObject()
        .Add("op", V3Enums.Raw(Op)).Add("itemID", ItemID).Add("seq", Seq)
        .AddIf("parentID", ParentID).AddIf("previousParentID", PreviousParentID)
        .AddIf("item", Item?.ToJson());

    /// <summary>
    /// Item is decoded only when TryGet finds the key and is null otherwise; the parent ids come
    /// through OptStr, and Seq takes the long from JsonRead.Int unconverted.
    /// </summary>
    public static V3Change FromJson(JsonElement o) => new()
    {
        Op = V3Protocol.EnumValue<V3ChangeOp>(JsonRead.Str(o, "op"), V3Enums.Ops),
        ItemID = JsonRead.Str(o, "itemID"), Seq = JsonRead.Int(o, "seq"),
        ParentID = JsonRead.OptStr(o, "parentID"), PreviousParentID = JsonRead.OptStr(o, "previousParentID"),
        Item = JsonRead.TryGet(o, "item", out JsonElement item) ? V3ItemRecord.FromJson(item) : null
    };
}

/// <summary>
/// A root with its name rules and delete disposition.
/// </summary>
public sealed record V3Root
{
    public required string RootID { get; init; }
    /// <summary>The item id of the root itself.</summary>
    public required string RootItemID { get; init; }
    public required string DisplayName { get; init; }
    public required V3NameRules NameRules { get; init; }
    public required V3DeleteDisposition DeleteDisposition { get; init; }

    /// <summary>
    /// Every field is written with Add, since all five are required; NameRules nests its own
    /// object.
    /// </summary>
    public JObject ToJson() => new JObject()
        .Add("rootID", RootID).Add("rootItemID", RootItemID).Add("displayName", DisplayName)
        .Add("nameRules", NameRules.ToJson()).Add("deleteDisposition", V3Enums.Raw(DeleteDisposition));

    /// <summary>
    /// The nameRules object is fetched with JsonRead.Required before V3NameRules parses it, and the
    /// disposition string is mapped through the V3Enums.Dispositions table.
    /// </summary>
    public static V3Root FromJson(JsonElement o) => new()
    {
        RootID = JsonRead.Str(o, "rootID"), RootItemID = JsonRead.Str(o, "rootItemID"),
        DisplayName = JsonRead.Str(o, "displayName"),
        NameRules = V3NameRules.FromJson(JsonRead.Required(o, "nameRules")),
        DeleteDisposition = V3Protocol.EnumValue<V3DeleteDisposition>(JsonRead.Str(o, "deleteDisposition"), V3Enums.Dispositions)
    };
}

/// <summary>The request bounds (<c>velnevel.v3.md</c> §7.27).</summary>
public sealed record V3Limits
{
    /// <summary>
    /// These defaults hold only for instances built in code; FromJson assigns all seven fields from
    /// the JSON, so a parsed record keeps none of them. The byte bounds are 262144 = 256 × 1024 and
    /// 524288 = 512 × 1024.
    /// </summary>
    public int ListMax { get; init; } = 1000;
    public int ChangesMax { get; init; } = 2000;
    public int ItemsMax { get; init; } = 200;
    public int RevalidateMax { get; init; } = 1000;
    public int SearchMax { get; init; } = 200;
    public int InlineCreateMaxBytes { get; init; } = 262144;
    public int ResponsePlaintextMaxBytes { get; init; } = 524288;

    public JObject ToJson() => new JObject()
        .Add("listMax", ListMax).Add("changesMax", ChangesMax).Add("itemsMax", ItemsMax).Add("revalidateMax", RevalidateMax)
        .Add("searchMax", SearchMax).Add("inlineCreateMaxBytes", InlineCreateMaxBytes)
        .Add("responsePlaintextMaxBytes", ResponsePlaintextMaxBytes);

    /// <summary>
    /// JsonRead.Int yields a long, so each bound is cast to int here.
    /// </summary>
    public static V3Limits FromJson(JsonElement o) => new()
    {
        ListMax = (int)JsonRead.Int(o, "listMax"), ChangesMax = (int)JsonRead.Int(o, "changesMax"),
        ItemsMax = (int)JsonRead.Int(o, "itemsMax"), RevalidateMax = (int)JsonRead.Int(o, "revalidateMax"),
        SearchMax = (int)JsonRead.Int(o, "searchMax"), InlineCreateMaxBytes = (int)JsonRead.Int(o, "inlineCreateMaxBytes"),
        ResponsePlaintextMaxBytes = (int)JsonRead.Int(o, "responsePlaintextMaxBytes")
    };
}

/// <summary>The index state with its item and listed-folder counts (<c>velnevel.v3.md</c> §7.24).</summary>
public sealed record V3IndexStatus(V3IndexState State, long ItemCount, long ListedFolderCount)
{
    public JObject ToJson() =>
        new JObject().Add("state", V3Enums.Raw(State)).Add("itemCount", ItemCount).Add("listedFolderCount", ListedFolderCount);

    /// <summary>
    /// Arguments follow the positional order State, ItemCount, ListedFolderCount, and both counts
    /// stay long.
    /// </summary>
    public static V3IndexStatus FromJson(JsonElement o) => new(
        V3Protocol.EnumValue<V3IndexState>(JsonRead.Str(o, "state"), V3Enums.States),
        JsonRead.Int(o, "itemCount"), JsonRead.Int(o, "listedFolderCount"));
}
