/*
 * Converts the V3 upload, mutation, conflict and provider-request records to and from JSON, with
 * ToJson building a JObject and static FromJson reading a JsonElement through JsonRead. Enum
 * fields are written with V3Enums.Raw and read back through V3Protocol.EnumValue against a lookup
 * table such as V3Enums.Ops. Nested records and lists are handled by calling each element's own
 * ToJson or FromJson. Some readers check a string field against a fixed set and throw
 * JsonShapeException before building the record.
 */
namespace VelneVel.Protocol.V3;

using System.Net.Http.Headers;
using System;
using System.Text.Json;
using System.Collections.Generic;
using System.Linq;
using VelneVel.Protocol.Json;

public sealed record V3UploadChunkResponse(V3UploadChunkStatus Status, long ReceivedBytes, long TotalBytes) {
    public JObject ToJson() => new JObject()
        .Add("status", V3Enums.Raw(Status)).Add("receivedBytes", ReceivedBytes).Add("totalBytes", TotalBytes);
    public static V3UploadChunkResponse FromJson(JsonElement o) => new(
        V3Protocol.EnumValue<V3UploadChunkStatus>(JsonRead.Str(o, "status"), V3Enums.ChunkStatuses),
        JsonRead.Int(o, "receivedBytes"), JsonRead.Int(o, "totalBytes"));
}

public sealed record V3UploadCommitRequest(string UploadID, string ContentHash) {
    public JObject ToJson() => new JObject().Add("uploadID", UploadID).Add("contentHash", ContentHash);
    public static V3UploadCommitRequest FromJson(JsonElement o) =>
        new(JsonRead.Str(o, "uploadID"), JsonRead.Str(o, "contentHash"));
}

/// <summary>A Folder's version pointer.</summary>
public sealed record V3FolderVersionStep(string FolderID, V3FolderVersion Before, V3FolderVersion After) {
    public JObject ToJson() => new JObject()
        .Add("folderID", FolderID).Add("before", Before.ToJson()).Add("after", After.ToJson());
    public static V3FolderVersionStep FromJson(JsonElement o) => new(
        JsonRead.Str(o, "folderID"), V3FolderVersion.Parse(JsonRead.Str(o, "before")),
        V3FolderVersion.Parse(JsonRead.Str(o, "after")));
}

/// <summary>Atomic mutation effect: the change and the folder version pointers written in the same transaction.</summary>
public sealed record V3MutationEffect(V3ChangeOp Op, string ItemID, long Seq, V3ItemRecord? Item, List<V3FolderVersionStep> Folders) {
    public JObject ToJson() => new JObject()
        .Add("op", V3Enums.Raw(Op)).Add("itemID", ItemID).Add("seq", Seq)
        .AddIf("item", Item?.ToJson())
        .Add("folders", new JArray(Folders.Select(f => (JNode)f.ToJson())));
    /// <summary>
    /// The item is built only when the "item" key is present and is null otherwise; each entry of
    /// "folders" is read with V3FolderVersionStep.FromJson.
    /// </summary>
    public static V3MutationEffect FromJson(JsonElement o) => new(
        V3Protocol.EnumValue<V3ChangeOp>(JsonRead.Str(o, "op"), V3Enums.Ops), JsonRead.Str(o, "itemID"), JsonRead.Int(o, "seq"),
        JsonRead.TryGet(o, "item", out var it) ? V3ItemRecord.FromJson(it) : null,
        JsonRead.Array(o, "folders", V3FolderVersionStep.FromJson));
}

public sealed record V3LegacyConflictBody(string Reason) {
    public JObject ToJson() => new JObject().Add("status", "conflict").Add("reason", Reason);
    public static V3LegacyConflictBody FromJson(JsonElement o) {
        var reason = JsonRead.Str(o, "reason");
        // Reason is checked before status is read, so a body with an unknown reason and no status
        // fails with "unknown reason".
        if (reason != "contentChanged" && reason != "metadataChanged")
            throw new JsonShapeException("unknown reason");
        JsonRead.Str(o, "status"); // Required field; its value is not checked.
        return new(reason);
    }
}

public sealed record ProviderRequest(
    Guid Id,
    string Kind,
    DateTimeOffset CreatedAt,
    V3SearchHit? Reveal = null,
    List<V3ItemRecord>? RevealAncestors = null
) {
    private static readonly string[] Kinds = ["pull", "reveal", "revalidateAll", "resetLocalStore"];
    /// <summary>
    /// Id is written in "D" form (hyphenated, 36 characters) and uppercased. Kind is written as-is,
    /// without the check that FromJson applies. RevealAncestors is passed to AddIf as null when it
    /// is null, not as an empty array.
    /// </summary>
    public JObject ToJson() => new JObject()
        .Add("id", Id.ToString("D").ToUpperInvariant()).Add("kind", Kind).Add("createdAt", Enc.Iso8601(CreatedAt))
        .AddIf("reveal", Reveal?.ToJson())
        .AddIf("revealAncestors", RevealAncestors is null ? null : new JArray(RevealAncestors.Select(a => (JNode)a.ToJson())));
    public static ProviderRequest FromJson(JsonElement o) {
        var kind = JsonRead.Str(o, "kind");
        // The check uses exact, case-sensitive string equality, so "Pull" is rejected. It runs
        // before id and createdAt are parsed.
        if (!Kinds.Contains(kind)) throw new JsonShapeException("unknown kind");
        return new(
            Guid.Parse(JsonRead.Str(o, "id")), kind, Enc.ParseIso8601(JsonRead.Str(o, "createdAt")),
            JsonRead.TryGet(o, "reveal", out var r) ? V3SearchHit.FromJson(r) : null,
            JsonRead.OptArray(o, "revealAncestors", V3ItemRecord.FromJson));
    }
}
