// Stand-in for the real relay service: its relay tokens, "v1.<payload>.<signature>" with a
// base64url JSON payload {scope, tunnelID, targetDeviceID, iat, exp, jti} and an HMAC-SHA256
// signature under a key made at start (tokens die with the process).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelneVel.Stubs.Relay;

public sealed record StubClaims(string Scope, string TunnelID, string TargetDeviceID, long IssuedAt, long ExpiresAt, string ID);

public sealed class StubTokens
{
    private readonly byte[] _key = RandomNumberGenerator.GetBytes(32);

    public string Mint(StubClaims claims)
    {
        var payload = new JsonObject
        {
            ["scope"] = claims.Scope, ["tunnelID"] = claims.TunnelID, ["targetDeviceID"] = claims.TargetDeviceID,
            ["iat"] = claims.IssuedAt, ["exp"] = claims.ExpiresAt, ["jti"] = claims.ID,
        };
        var signed = "v1." + Base64Url(Encoding.UTF8.GetBytes(payload.ToJsonString()));
        return signed + "." + Base64Url(HMACSHA256.HashData(_key, Encoding.UTF8.GetBytes(signed)));
    }

    /// <summary>The claims of a token this relay signed and that has not expired; else null.</summary>
    public StubClaims? Verify(string? token, DateTimeOffset now)
    {
        var parts = token?.Split('.');
        if (parts is not { Length: 3 } || parts[0] != "v1") return null;
        var expected = HMACSHA256.HashData(_key, Encoding.UTF8.GetBytes(parts[0] + "." + parts[1]));
        var signature = FromBase64Url(parts[2]);
        var payload = FromBase64Url(parts[1]);
        if (signature is null || payload is null || !CryptographicOperations.FixedTimeEquals(expected, signature)) return null;
        try
        {
            var obj = JsonNode.Parse(payload)!.AsObject();
            var claims = new StubClaims((string)obj["scope"]!, (string)obj["tunnelID"]!, (string)obj["targetDeviceID"]!,
                (long)obj["iat"]!, (long)obj["exp"]!, (string)obj["jti"]!);
            return now.ToUnixTimeSeconds() < claims.ExpiresAt ? claims : null;
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException or NullReferenceException) { return null; }
    }

    public static string NewID(int bytes = 18) => Base64Url(RandomNumberGenerator.GetBytes(bytes));

    private static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[]? FromBase64Url(string value)
    {
        var s = value.Replace('-', '+').Replace('_', '/');
        s += new string('=', (4 - s.Length % 4) % 4);
        try { return Convert.FromBase64String(s); } catch (FormatException) { return null; }
    }
}
