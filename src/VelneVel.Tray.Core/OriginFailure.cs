namespace VelneVel.Tray.Core;

/// <summary>Why the embedded service could not start.</summary>
public enum OriginFailure
{
    /// <summary>
    /// Zero, so a default value means no failure.
    /// </summary>
    None = 0,
    PortInUse = 1,
    NoFolder = 2,
    /// <summary>
    /// Catch-all; FailureDetail holds the specifics.
    /// </summary>
    Other = 3
}
