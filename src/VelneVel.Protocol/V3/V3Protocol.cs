/*
 * Holds the version 3 wire constants, the route table, the string-to-enum maps and the item
 * record. DecodeRequest parses a body, requires a JSON object, passes it to a caller-supplied
 * decoder and turns every failure into a V3Error. Encode writes responses canonically. Route names
 * and enum strings are looked up through the All table and the V3Enums dictionaries. EnumValue
 * rejects strings that are not in a map.
 */
using VelneVel.Protocol.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace VelneVel.Protocol.V3;

public static class V3Protocol
{
    public const int Version = 1, MinimumClientProtocol = 1;
    public const string PathPrefix = "/macasnas/v3/", StatusCapabilityKey = "lazyEnumeration";
    public const int StatusCapabilityValue = 1;
    /// <summary>
    /// Serialises with the canonical writer options.
    /// </summary>
    public static byte[] Encode(JNode node) => JsonWriter.Write(node, JsonWriteOptions.Canonical);
    public static T DecodeRequest<T>(ReadOnlySpan<byte> body, Func<JsonElement, T> decode)
    {
        // The decoder gets the root element only after JsonRead.Object has required it to be an
        // object, so failures from parsing, shape checks and the decoder all reach the handlers
        // below.
        try { return decode(JsonRead.Object(JsonRead.Parse(body))); }
        catch (V3WireFormatException error)
        {
            // Malformed anchors and cursors get their own codes, and other wire-format errors
            // become ProtocolUnsupported. A V3Error raised by the decoder is rethrown unchanged,
            // and any other exception, such as an overflow, also becomes ProtocolUnsupported.
            throw error.Error switch
            {
                V3WireFormatError.MalformedAnchor => new V3Error(V3ErrorCode.AnchorMalformed),
                V3WireFormatError.MalformedCursor => new V3Error(V3ErrorCode.CursorInvalid),
                _ => new V3Error(V3ErrorCode.ProtocolUnsupported),
            };
        }
        catch (V3Error) { throw; }
        catch (Exception) { throw new V3Error(V3ErrorCode.ProtocolUnsupported); }
    }
    /// <summary>
    /// An unknown string throws JsonShapeException. Inside DecodeRequest that exception ends up as
    /// a V3Error rather than escaping.
    /// </summary>
    internal static T EnumValue<T>(string raw, IReadOnlyDictionary<string, T> map)
    {
        if (!map.TryGetValue(raw, out T value)) throw new JsonShapeException("unknown enum value");
        return value;
    }
} // V3Protocol

public static class V3Routes
{
    /// <summary>
    /// Each route's wire name, searched linearly in both directions. A route missing from this
    /// table makes Name throw, because First finds no match.
    /// </summary>
    public static readonly IReadOnlyList<(V3Route Route, string Name)> All = new[]
    {
        (V3Route.Hello,"hello"), (V3Route.List,"list"), (V3Route.Items,"items"), (V3Route.Changes,"changes"), (V3Route.Revalidate,"revalidate"),
        (V3Route.Search,"search"), (V3Route.Create,"create"), (V3Route.UploadStart,"upload-start"), (V3Route.UploadChunk,"upload-chunk"), (V3Route.UploadCommit,"upload-commit")
    };
    public static string Name(this V3Route route) => All.First(r => r.Route == route).Name;
    public static string Path(this V3Route route) => V3Protocol.PathPrefix + route.Name();
    /// <summary>
    /// The test compares numeric enum values, so the declaration order of V3Route decides which
    /// routes count as reads. Any value from Hello through Search is a read.
    /// </summary>
    public static bool IsRead(this V3Route route) => route >= V3Route.Hello && route <= V3Route.Search;
    public static V3Route? FromTarget(string target)
    {
        // The match is ordinal and exact. "/macasnas/v3/list" yields List. "/macasnas/v3/list?x=1"
        // yields null because of the '?'. "/macasnas/v3/" leaves an empty name that matches no
        // route.
        if (!target.StartsWith(V3Protocol.PathPrefix, StringComparison.Ordinal) || target.Contains('?') || target.Contains('#')) return null;
        string name = target[V3Protocol.PathPrefix.Length..];
        foreach (var route in All) if (route.Name == name) return route.Route; return null;
    }
    /// <summary>
    /// Accepts 1 to 64 ASCII letters, digits, '-' or '_'. That is the same alphabet Base64Url
    /// produces.
    /// </summary>
    public static bool IsValidUploadID(string value) => value.Length > 0 && value.Length <= 64 && value.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_');
} // V3Routes

public static class V3Enums
{
    /// <summary>
    /// Maps wire strings to enum values. EnumValue uses these maps when decoding, and most Raw
    /// methods search them in reverse.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, V3ItemKind> Kinds = new Dictionary<string, V3ItemKind>{["folder"]=V3ItemKind.Folder,["package"]=V3ItemKind.Package,["file"]=V3ItemKind.File};
    public static readonly IReadOnlyDictionary<string, V3ChangeOp> Ops = new Dictionary<string, V3ChangeOp>{["created"]=V3ChangeOp.Created,["updated"]=V3ChangeOp.Updated,["moved"]=V3ChangeOp.Moved,["deleted"]=V3ChangeOp.Deleted,["folderChanged"]=V3ChangeOp.FolderChanged};
    public static readonly IReadOnlyDictionary<string, V3ErrorCode> Codes = new Dictionary<string, V3ErrorCode>{["notFound"]=V3ErrorCode.NotFound,["notAFolder"]=V3ErrorCode.NotAFolder,["cursorInvalid"]=V3ErrorCode.CursorInvalid,["anchorMalformed"]=V3ErrorCode.AnchorMalformed,["limitExceeded"]=V3ErrorCode.LimitExceeded,["nameInvalid"]=V3ErrorCode.NameInvalid,["nameExists"]=V3ErrorCode.NameExists,["conflict"]=V3ErrorCode.Conflict,["diskLow"]=V3ErrorCode.DiskLow,["rootUnavailable"]=V3ErrorCode.RootUnavailable,["protocolUnsupported"]=V3ErrorCode.ProtocolUnsupported,["internalError"]=V3ErrorCode.InternalError};
    /// <summary>
    /// Lists the keys of Codes in the same order as its initializer, as a list whose order is
    /// fixed.
    /// </summary>
    public static readonly IReadOnlyList<string> CodeOrder = new[]{"notFound","notAFolder","cursorInvalid","anchorMalformed","limitExceeded","nameInvalid","nameExists","conflict","diskLow","rootUnavailable","protocolUnsupported","internalError"};
    public static readonly IReadOnlyDictionary<string, V3IndexState> States = new Dictionary<string, V3IndexState>{["crawling"]=V3IndexState.Crawling,["ready"]=V3IndexState.Ready,["rebuilding"]=V3IndexState.Rebuilding};
    public static readonly IReadOnlyDictionary<string, V3DeleteDisposition> Dispositions = new Dictionary<string, V3DeleteDisposition>{["originTrash"]=V3DeleteDisposition.OriginTrash,["permanent"]=V3DeleteDisposition.Permanent};
    public static readonly IReadOnlyDictionary<string, V3Normalization> Normalizations = new Dictionary<string, V3Normalization>{["nfc"]=V3Normalization.Nfc,["nfd"]=V3Normalization.Nfd,["none"]=V3Normalization.None};
    public static readonly IReadOnlyDictionary<string, V3UploadChunkStatus> ChunkStatuses = new Dictionary<string, V3UploadChunkStatus>{["accepted"]=V3UploadChunkStatus.Accepted,["alreadyReceived"]=V3UploadChunkStatus.AlreadyReceived,["offsetMismatch"]=V3UploadChunkStatus.OffsetMismatch};
    /// <summary>
    /// Kind, disposition and normalization use conditionals whose last branch is a catch-all, so
    /// any unlisted value maps to the final string. The other Raw methods search a map, and First
    /// throws if a value has no entry.
    /// </summary>
    public static string Raw(this V3ItemKind kind) => kind==V3ItemKind.Folder?"folder":kind==V3ItemKind.Package?"package":"file";
    public static string Raw(this V3ChangeOp op) => Ops.First(p=>p.Value==op).Key;
    public static string Raw(this V3ErrorCode code) => Codes.First(p=>p.Value==code).Key;
    public static string Raw(this V3IndexState s) => States.First(p=>p.Value==s).Key;
    public static string Raw(this V3DeleteDisposition d) => d==V3DeleteDisposition.OriginTrash?"originTrash":"permanent";
    public static string Raw(this V3Normalization n) => n==V3Normalization.Nfc?"nfc":n==V3Normalization.Nfd?"nfd":"none";
    public static string Raw(this V3UploadChunkStatus s) => ChunkStatuses.First(p=>p.Value==s).Key;
} // V3Enums

/// <summary>
/// An immutable item description. Required members must be set in every initializer, and the
/// nullable members may be absent from the wire.
/// </summary>
public sealed record V3ItemRecord
{
    public required string ItemID { get; init; }
    public string? ParentID { get; init; }
    public required string RootID { get; init; }
    public required string Name { get; init; }
    public required V3ItemKind Kind { get; init; }
    public required long Size { get; init; }
    public required long ModifiedAt { get; init; }
    public string? ContentHash { get; init; }
    public required long Generation { get; init; }
    public required long Seq { get; init; }
    public int? ChildCount { get; init; }
    public V3FolderVersion? FolderVersion { get; init; }
    /// <summary>
    /// Nullable members are written with AddIf. FolderVersion is written through its own ToJson.
    /// </summary>
    public JObject ToJson() => new JObject().Add("itemID", ItemID).AddIf("parentID", ParentID).Add("rootID", RootID).Add("name", Name).Add("kind", V3Enums.Raw(Kind)).Add("size", Size).Add("modifiedAt", ModifiedAt).AddIf("contentHash", ContentHash).Add("generation", Generation).Add("seq", Seq).AddIf("childCount", ChildCount).AddIf("folderVersion", FolderVersion?.ToJson());
    public static V3ItemRecord FromJson(JsonElement o)
    {
        // Integer fields are read as long. ChildCount is narrowed with a checked cast, so a value
        // outside int range throws OverflowException, which DecodeRequest reports as
        // ProtocolUnsupported. FolderVersion arrives as a string and is parsed.
        return new V3ItemRecord {ItemID=JsonRead.Str(o,"itemID"),ParentID=JsonRead.OptStr(o,"parentID"),RootID=JsonRead.Str(o,"rootID"),Name=JsonRead.Str(o,"name"),Kind=V3Protocol.EnumValue(JsonRead.Str(o,"kind"),V3Enums.Kinds),Size=JsonRead.Int(o,"size"),ModifiedAt=JsonRead.Int(o,"modifiedAt"),ContentHash=JsonRead.OptStr(o,"contentHash"),Generation=JsonRead.Int(o,"generation"),Seq=JsonRead.Int(o,"seq"),
            ChildCount = JsonRead.OptInt(o,"childCount") is long child ? checked((int)child) : null,
            FolderVersion = JsonRead.OptStr(o,"folderVersion") is string fv ? V3FolderVersion.Parse(fv) : null};
    }
}
