/*
 * Holds one snapshot of a provider's sync state and converts it to and from JSON. ToJson writes
 * each property under a fixed camelCase key, and FromJson reads the same keys back, so a renamed
 * key must change in both methods. Timestamps go through the Enc ISO 8601 helpers in both
 * directions. Optional properties pass through AddIf when written and OptStr or TryGet when read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using VelneVel.Protocol.Json;

namespace VelneVel.Protocol.V3;

public sealed record ProviderStatus
{
    public required DateTimeOffset UpdatedAt { get; init; }

    public DateTimeOffset? LastPullAt { get; init; }

    public string? LastPullError { get; init; }

    public string? ServerAnchor { get; init; }

    public required long KnownItemCount { get; init; }

    public required long ListedFolderCount { get; init; }

    public string? RouteKind { get; init; }

    public V3IndexStatus? OriginIndex { get; init; }

    public required List<Guid> CompletedRequestIDs { get; init; }

    public required bool NeedsRepair { get; init; }

    public JObject ToJson() =>
        new JObject()
            .Add("updatedAt", Enc.Iso8601(UpdatedAt))
            .AddIf("lastPullAt", LastPullAt is { } lp ? Enc.Iso8601(lp) : null)
            .AddIf("lastPullError", LastPullError)
            .AddIf("serverAnchor", ServerAnchor)
            .Add("knownItemCount", KnownItemCount)
            .Add("listedFolderCount", ListedFolderCount)
            .AddIf("routeKind", RouteKind)
            .AddIf("originIndex", OriginIndex?.ToJson())
            .Add("completedRequestIDs", JArray.Strings(CompletedRequestIDs.Select(g => g.ToString("D").ToUpperInvariant())))
            .Add("needsRepair", NeedsRepair);

    public static ProviderStatus FromJson(JsonElement o) => new()
    {
        UpdatedAt = Enc.ParseIso8601(JsonRead.Str(o, "updatedAt")),
        LastPullAt = JsonRead.OptStr(o, "lastPullAt") is { } lp ? Enc.ParseIso8601(lp) : null,
        LastPullError = JsonRead.OptStr(o, "lastPullError"),
        ServerAnchor = JsonRead.OptStr(o, "serverAnchor"),
        KnownItemCount = JsonRead.Int(o, "knownItemCount"),
        ListedFolderCount = JsonRead.Int(o, "listedFolderCount"),
        RouteKind = JsonRead.OptStr(o, "routeKind"),
        OriginIndex = JsonRead.TryGet(o, "originIndex", out var oi) ? V3IndexStatus.FromJson(oi) : null,
        CompletedRequestIDs = JsonRead.Array(o, "completedRequestIDs", e => Guid.Parse(JsonRead.AsString(e, "value"))),
        NeedsRepair = JsonRead.Bool(o, "needsRepair"),
    };
}
