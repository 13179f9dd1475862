namespace VelneVel.Tray.Core;

/// <summary>Where the embedded service is in its life.</summary>
public enum OriginRunState
{
    /// <summary>
    /// Zero, so a default state reads as Stopped.
    /// </summary>
    Stopped = 0,
    Starting = 1,
    Running = 2,
    /// <summary>
    /// OriginFailure says why.
    /// </summary>
    Failed = 3
}
