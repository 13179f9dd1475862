/*
 * Immutable paired-device record for the UI, with the pairing time as DateTimeOffset.
 */
namespace VelneVel.Tray.Core;

public sealed record OriginDevice(string DeviceID, string DisplayName, string Platform, DateTimeOffset PairedAt);
