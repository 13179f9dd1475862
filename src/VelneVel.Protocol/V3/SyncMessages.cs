using System.Text.Json;
using VelneVel.Protocol.Json;

namespace VelneVel.Protocol.V3;

// Incremental changes, sync anchors, client-side cache revalidation, and the
// extension-surface search — the core v3 capability area (design-protocol-v3.md §5).

/// <summary><c>v3.changes</c> request: everything after <paramref name="Since"/>.</summary>
public sealed record V3ChangesRequest(V3Anchor Since, int Limit = V3ChangesRequest.DefaultLimit)
{
    /// <summary>Default page size.</summary>
    public const int DefaultLimit = 1000;

    public JObject ToJson() =>
        new JObject().Add("since", Since.ToJson()).Add("limit", Limit);

    public static V3ChangesRequest FromJson(JsonElement o)
    {
        // "since" is required and read as a string, so V3Anchor.ToJson must emit the string form
        // that V3Anchor.Parse accepts, or requests won't round-trip. An absent limit falls back to
        // DefaultLimit; zero or negative values pass through unchanged.
        return new V3ChangesRequest(
            V3Anchor.Parse(JsonRead.Str(o, "since")),
            (int)(JsonRead.OptInt(o, "limit") ?? DefaultLimit));
    }
}

/// <summary><c>v3.changes</c> response.</summary>
public sealed record V3ChangesResponse(
    List<V3Change> Changes,
    V3Anchor Anchor,
    bool MoreComing,
    bool Reset,
    long RootsVersion)
{
    /// <summary>
    /// Changes are written in list order, and FromJson reads them back in that order.
    /// </summary>
    public JObject ToJson() =>
        new JObject()
            .Add("changes", new JArray(Changes.Select(c => c.ToJson())))
            .Add("anchor", Anchor.ToJson())
            .Add("moreComing", MoreComing)
            .Add("reset", Reset)
            .Add("rootsVersion", RootsVersion);

    public static V3ChangesResponse FromJson(JsonElement o)
    {
        return new V3ChangesResponse(
            JsonRead.Array(o, "changes", V3Change.FromJson),
            V3Anchor.Parse(JsonRead.Str(o, "anchor")),
            JsonRead.Bool(o, "moreComing"),
            JsonRead.Bool(o, "reset"),
            JsonRead.Int(o, "rootsVersion"));
    }
}

/// <summary>
/// One folder version a client claims to hold — input to revalidation. The version is
/// the client's, not an assertion about the server: claims reveal nothing the caller's
/// scope doesn't already permit (design-protocol-v3.md §5.3).
/// </summary>
public sealed record V3FolderVersionClaim(string FolderID, V3FolderVersion Version)
{
    public JObject ToJson() =>
        new JObject().Add("folderID", FolderID).Add("version", Version.ToJson());

    /// <summary>
    /// The version travels as a string and must parse back through V3FolderVersion.Parse.
    /// </summary>
    public static V3FolderVersionClaim FromJson(JsonElement o) =>
        new(JsonRead.Str(o, "folderID"), V3FolderVersion.Parse(JsonRead.Str(o, "version")));
}

/// <summary>
/// <c>v3.revalidate</c> request — the single call that replaces v1's two-round-trip
/// meta-then-data caching dance. Every folder the client names is treated as an
/// implicit read.
/// </summary>
public sealed record V3RevalidateRequest(List<V3FolderVersionClaim> Folders)
{
    public JObject ToJson() =>
        new JObject().Add("folders", new JArray(Folders.Select(f => f.ToJson())));

    public static V3RevalidateRequest FromJson(JsonElement o) =>
        new(JsonRead.Array(o, "folders", V3FolderVersionClaim.FromJson));
}

/// <summary>
/// <c>v3.revalidate</c> response: <see cref="Changed"/> carries fresh versions;
/// <see cref="Missing"/> lists folders the caller can no longer see. They both mean
/// "drop your cache" and must stay distinguishable
/// (design-protocol-v3.md §9 case 5).
/// </summary>
public sealed record V3RevalidateResponse(
    List<V3FolderVersionClaim> Changed,
    List<string> Missing,
    V3Anchor Anchor)
{
    public JObject ToJson() =>
        new JObject()
            .Add("changed", new JArray(Changed.Select(f => f.ToJson())))
            .Add("missing", JArray.Strings(Missing))
            .Add("anchor", Anchor.ToJson());

    public static V3RevalidateResponse FromJson(JsonElement o) =>
        new(JsonRead.Array(o, "changed", V3FolderVersionClaim.FromJson),
            JsonRead.Array(o, "missing", e => JsonRead.AsString(e, "value")),
            V3Anchor.Parse(JsonRead.Str(o, "anchor")));
}

/// <summary>
/// <c>v3.searchByExtension</c> request — a path-shape match over the extension column:
/// <c>mp4</c>, <c>.MP4</c> and <c>*.mp4</c> are the same search. Offset-free like every
/// other v3 list; v3 carries no offsets (design-protocol-v3.md §6).
/// </summary>
public sealed record V3SearchRequest(
    string Query,
    string? RootID = null,
    int Limit = V3SearchRequest.DefaultLimit,
    V3Cursor? Cursor = null)
{
    /// <summary>Default page size.</summary>
    public const int DefaultLimit = 200;

    /// <summary>
    /// AddIf leaves out null rootID and cursor, so FromJson's OptStr reads them back as null.
    /// </summary>
    public JObject ToJson() =>
        new JObject()
            .Add("query", Query)
            .AddIf("rootID", RootID)
            .Add("limit", Limit)
            .AddIf("cursor", Cursor?.ToJson());

    public static V3SearchRequest FromJson(JsonElement o)
    {
        // Only a present cursor is parsed. A missing one stays null and means the first page,
        // matching ToJson, which omits a null cursor.
        string? cursor = JsonRead.OptStr(o, "cursor");
        return new V3SearchRequest(
            JsonRead.Str(o, "query"),
            JsonRead.OptStr(o, "rootID"),
            (int)(JsonRead.OptInt(o, "limit") ?? DefaultLimit),
            cursor == null ? null : V3Cursor.Parse(cursor));
    }
}
