/*
 * Immutable pairing invite holding its ID, QR payload text and expiry time.
 */
namespace VelneVel.Tray.Core;

public sealed record OriginInvite(string InviteID, string QrText, DateTimeOffset ExpiresAt);
