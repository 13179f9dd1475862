/*
 * Holds a pairing payload and converts it to and from a JSON object. ToJson always writes the
 * required fields, leaves out each optional string that is null, and formats createdAt with
 * Enc.Iso8601. EncodedJson serializes with sorted keys and escaped slashes, so '/' characters in
 * base64 values appear as "\/". FromJson reads the same keys back, throwing JsonShapeException
 * when a required key is missing or has the wrong kind.
 */
using VelneVel.Protocol.Json;

namespace VelneVel.Protocol.Pairing;

/// <summary>Legacy pairing payload.</summary>
public sealed record LegacyPairingPayload
{
    public int SchemaVersion { get; init; } = 1;
    /// <summary>
    /// Used only when a payload is built in code. FromJson replaces this value with whatever the
    /// input holds, without checking it.
    /// </summary>
    public string Type { get; init; } = "macasnas-pairing-v1";
    public required string DeviceID { get; init; }
    public required string DisplayName { get; init; }
    public required string Platform { get; init; }
    public required string PublicKeyBase64 { get; init; }
    public string? AgreementPublicKeyBase64 { get; init; }
    public string? MacIdentityPublicKeyBase64 { get; init; }
    public string? EncryptedSessionID { get; init; }
    public string? MacDeviceID { get; init; }
    public required DateTimeOffset CreatedAt { get; init; }

    public JObject ToJson()
    {
        return new JObject()
            .Add("schemaVersion", SchemaVersion)
            .Add("type", Type)
            .Add("deviceID", DeviceID)
            .Add("displayName", DisplayName)
            .Add("platform", Platform)
            .Add("publicKeyBase64", PublicKeyBase64)
            .AddIf("agreementPublicKeyBase64", AgreementPublicKeyBase64)
            .AddIf("macIdentityPublicKeyBase64", MacIdentityPublicKeyBase64)
            .AddIf("encryptedSessionID", EncryptedSessionID)
            .AddIf("macDeviceID", MacDeviceID)
            .Add("createdAt", Enc.Iso8601(CreatedAt));
    }

    /// <summary>
    /// This option pair is fixed here, so the encoded text has ordinal-sorted keys and escaped
    /// slashes regardless of insertion order.
    /// </summary>
    public string EncodedJson() => JsonWriter.WriteString(ToJson(), JsonWriteOptions.SortedEscapingSlashes);

    public static LegacyPairingPayload FromJson(System.Text.Json.JsonElement o)
    {
        // schemaVersion is read as a long and narrowed to int. Optional keys that are absent or
        // JSON null come back as null, matching how ToJson omits them.
        return new LegacyPairingPayload
        {
            SchemaVersion = (int)JsonRead.Int(o, "schemaVersion"),
            Type = JsonRead.Str(o, "type"),
            DeviceID = JsonRead.Str(o, "deviceID"),
            DisplayName = JsonRead.Str(o, "displayName"),
            Platform = JsonRead.Str(o, "platform"),
            PublicKeyBase64 = JsonRead.Str(o, "publicKeyBase64"),
            AgreementPublicKeyBase64 = JsonRead.OptStr(o, "agreementPublicKeyBase64"),
            MacIdentityPublicKeyBase64 = JsonRead.OptStr(o, "macIdentityPublicKeyBase64"),
            EncryptedSessionID = JsonRead.OptStr(o, "encryptedSessionID"),
            MacDeviceID = JsonRead.OptStr(o, "macDeviceID"),
            CreatedAt = Enc.ParseIso8601(JsonRead.Str(o, "createdAt")),
        };
    }
}
