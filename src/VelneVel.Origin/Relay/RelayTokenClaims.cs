/*
 * Reads the claims from a dot-separated relay token's middle segment without checking any
 * signature, then judges refresh and expiry from their Unix-second times. Parse returns null
 * instead of throwing when the token fails any check.
 */
using System.Text.Json;
using VelneVel.Protocol;
using VelneVel.Protocol.Json;

namespace VelneVel.Origin.Relay;

/// <summary>The un-verified (never authenticating anything) claims read out of the relay-token's payload.</summary>
public sealed record RelayTokenClaims(string Scope, string TunnelID, string TargetDeviceID, long IssuedAt, long ExpiresAt)
{
    public static RelayTokenClaims? Parse(string token)
    {
        var parts = token.Split('.');
        // Exactly three parts are required, and the first must be the "v1" tag.
        if (parts.Length != 3 || parts[0] != "v1") { return null; }
        var payload = Enc.FromBase64Url(parts[1]);
        if (payload is null) { return null; }
        try
        {
            var obj = JsonRead.Object(JsonRead.Parse(payload));
            return new RelayTokenClaims(
                JsonRead.Str(obj, "scope"), JsonRead.Str(obj, "tunnelID"), JsonRead.Str(obj, "targetDeviceID"),
                JsonRead.Int(obj, "iat"), JsonRead.Int(obj, "exp"));
        }
        catch (Exception ex) when (ex is JsonException or JsonShapeException) { return null; }
    }

    /// <summary>True once this token has reached the halfway point of its own lifetime.</summary>
    public bool NeedsRefresh(DateTimeOffset now) => NeedsRefresh(IssuedAt, ExpiresAt, now);

    public static bool NeedsRefresh(long issuedAt, long expiresAt, DateTimeOffset now)
    {
        // A zero or negative lifetime counts as due for refresh at once.
        if (expiresAt <= issuedAt) { return true; }
        // For iat 1000 and exp 1600, refresh is due from second 1300. Integer division rounds an
        // odd midpoint down.
        return now.ToUnixTimeSeconds() >= issuedAt + (expiresAt - issuedAt) / 2;
    }

    /// <summary>
    /// Expiry is inclusive, so the token is already expired at second ExpiresAt itself.
    /// </summary>
    public bool IsExpired(DateTimeOffset now) => now.ToUnixTimeSeconds() >= ExpiresAt;
}
