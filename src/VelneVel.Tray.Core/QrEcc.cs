namespace VelneVel.Tray.Core;

/// <summary>
/// How much of a code may be lost before it stops reading.
/// </summary>
public enum QrEcc { Low, Medium, Quartile, High }
