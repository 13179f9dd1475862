namespace VelneVel.Tray.Core;

/// <summary>Whether the tray is registered to start at sign-in.</summary>
public interface IAutoStart
{
    /// <summary>
    /// Read it together with DisabledInTaskManager, because on its own it cannot show that the OS
    /// later turned the entry off.
    /// </summary>
    bool IsEnabled { get; }

    /// <summary>True when the OS was asked to run but its Task Manager "Startup" tab has since
    /// disabled it. A bare on/off checkbox cannot say this happened, so the settings window shows
    /// a second line when it has.</summary>
    bool DisabledInTaskManager { get; }

    void SetEnabled(bool enabled);
}

/// <summary>Keeps the owner's machine awake while the service is running, so a remote browse
/// or copy is not cut off because the screen timed out.</summary>
public interface ISleepGuard
{
    /// <param name="enabled">False to let the machine sleep normally.</param>
    void Update(bool enabled);
}
