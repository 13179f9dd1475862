using System.Text.Json;
using VelneVel.Protocol;
using VelneVel.Protocol.Json;

namespace VelneVel.Origin;

/// <summary>One paired device. <see cref="ResponseKey"/> is the device's
/// agreement public key, to which responses are sealed.</summary>
public sealed record DeviceRecord
{
    public required string DeviceID { get; init; }
    public required string DisplayName { get; init; }
    public required string Platform { get; init; }
    public required long PairedAt { get; init; }
    public long? RevokedAt { get; init; }
    public required string SessionID { get; init; }
    /// <summary>P-256 public key (raw 64 bytes) that signs the device's requests.</summary>
    public required byte[] SigningPublicKey { get; init; }
    /// <summary>P-256 agreement public key (raw 64 bytes).</summary>
    public required byte[] ResponseKey { get; init; }

    public JObject ToJson() => new JObject()
        .Add("deviceID", DeviceID)
        .Add("displayName", DisplayName)
        .Add("platform", Platform)
        .Add("pairedAt", PairedAt)
        .AddIf("revokedAt", RevokedAt)
        .Add("sessionID", SessionID)
        .Add("signingPublicKey", Enc.Base64(SigningPublicKey))
        .Add("responseKey", Enc.Base64(ResponseKey));

    public static DeviceRecord FromJson(JsonElement o) => new()
    {
        DeviceID = JsonRead.Str(o, "deviceID"),
        DisplayName = JsonRead.Str(o, "displayName"),
        Platform = JsonRead.Str(o, "platform"),
        PairedAt = JsonRead.Int(o, "pairedAt"),
        RevokedAt = JsonRead.OptInt(o, "revokedAt"),
        SessionID = JsonRead.Str(o, "sessionID"),
        SigningPublicKey = JsonRead.Data(o, "signingPublicKey"),
        ResponseKey = JsonRead.Data(o, "responseKey"),
    };
}

/// <summary>The paired-device ledger, kept in devices.json in the state
/// folder. Revoked entries stay in it; at most one entry per device is active.</summary>
public sealed class DeviceRegistry
{
    public const string FileName = "devices.json";

    readonly StateDirectory _state;
    readonly object _lock = new();
    List<DeviceRecord> _devices;

    public DeviceRegistry(StateDirectory state)
    {
        _state = state;
        string path = state.File(FileName);
        _devices = File.Exists(path)
            ? JsonRead.Array(JsonRead.Object(JsonRead.Parse(File.ReadAllBytes(path))), "devices", DeviceRecord.FromJson)
            : [];
    }

    /// <summary>Every entry, revoked ones included.</summary>
    public IReadOnlyList<DeviceRecord> All()
    {
        lock (_lock) return [.. _devices];
    }

    /// <summary>The device's active entry; null when unknown or revoked.</summary>
    public DeviceRecord? Active(string deviceID)
    {
        lock (_lock) return _devices.FirstOrDefault(d => d.DeviceID == deviceID && d.RevokedAt is null);
    }

    /// <summary>Adds a newly paired device. An entry still active for the same
    /// device is revoked at the new pairing time (its session ends).</summary>
    public void Add(DeviceRecord device)
    {
        lock (_lock)
        {
            List<DeviceRecord> next =
            [
                .. _devices.Select(d => d.DeviceID == device.DeviceID && d.RevokedAt is null
                    ? d with { RevokedAt = device.PairedAt } : d),
                device,
            ];
            Save(next);
        }
    }

    /// <summary>Revokes the device's active entry; returns whether there was one.</summary>
    public bool Revoke(string deviceID, long atUnix)
    {
        lock (_lock)
        {
            if (!_devices.Any(d => d.DeviceID == deviceID && d.RevokedAt is null)) return false;
            Save([.. _devices.Select(d => d.DeviceID == deviceID && d.RevokedAt is null
                ? d with { RevokedAt = atUnix } : d)]);
            return true;
        }
    }

    // Written first, then taken: a failed write leaves the ledger as it was.
    void Save(List<DeviceRecord> next)
    {
        _state.WriteAtomic(FileName, JsonWriter.Write(new JObject()
            .Add("schemaVersion", 1L)
            .Add("devices", new JArray(next.Select(d => d.ToJson())))));
        _devices = next;
    }
}
