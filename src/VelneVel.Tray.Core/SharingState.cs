namespace VelneVel.Tray.Core;

/// <summary>
/// What the tray is telling the user, already reduced to one word for the icon's mood
/// and one sentence for a tooltip. Kept apart from the OS shell so it can be tested
/// without drawing anything.
/// </summary>
public enum SharingState
{
    /// <summary>Binding the port and exporting the folders.</summary>
    Starting,
    /// <summary>A client could connect right now.</summary>
    Running,
    /// <summary>The service is down but nothing is wrong.</summary>
    Stopped,
    /// <summary>Something needs the user's attention.</summary>
    NeedsAttention
}
