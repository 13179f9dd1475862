using System.Text.Json;
using VelneVel.Protocol.Json;

namespace VelneVel.Origin;

/// <summary>settings.json in the state folder: what <see cref="OriginHost"/>
/// serves and how. Relay and UPnP stay off unless set.</summary>
public sealed record OriginHostSettings
{
    public IReadOnlyList<string> Folders { get; init; } = [];
    /// <summary>Same default as <see cref="OriginOptions.Port"/>.</summary>
    public int Port { get; init; } = 18784;
    public string? DisplayName { get; init; }
    public IReadOnlyList<string> PublicEndpoints { get; init; } = [];
    public bool RelayEnabled { get; init; }
    public string? RelayUrl { get; init; }
    public bool UpnpEnabled { get; init; }

    public JObject ToJson() => new JObject()
        .Add("schemaVersion", 1L)
        .Add("folders", JArray.Strings(Folders))
        .Add("port", Port)
        .AddIf("displayName", DisplayName)
        .Add("publicEndpoints", JArray.Strings(PublicEndpoints))
        .Add("relayEnabled", RelayEnabled)
        .AddIf("relayUrl", RelayUrl)
        .Add("upnpEnabled", UpnpEnabled);

    public static OriginHostSettings FromJson(JsonElement o) => new()
    {
        Folders = JsonRead.OptArray(o, "folders", e => JsonRead.AsString(e, "folders")) ?? [],
        Port = JsonRead.OptInt(o, "port") is { } port ? (int)port : 18784,
        DisplayName = JsonRead.OptStr(o, "displayName"),
        PublicEndpoints = JsonRead.OptArray(o, "publicEndpoints", e => JsonRead.AsString(e, "publicEndpoints")) ?? [],
        RelayEnabled = JsonRead.OptBool(o, "relayEnabled") ?? false,
        RelayUrl = JsonRead.OptStr(o, "relayUrl"),
        UpnpEnabled = JsonRead.OptBool(o, "upnpEnabled") ?? false,
    };
}
