using System.Diagnostics.CodeAnalysis;
using VelneVel.Tray.Core;
using Microsoft.Win32;

namespace VelneVel.Tray;

/// <summary>Auto-start through the per-user <c>Run</c> key. A disable made in Task Manager is recorded under
/// <c>StartupApproved</c>, so that key is what <see cref="DisabledInTaskManager"/> reads.</summary>
[SuppressMessage("Interoperability", "CA1416", Justification = "tray runs on Windows only")]
internal sealed class RegistryAutoStart : IAutoStart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    private readonly string exe;

    public RegistryAutoStart(string executablePath) => exe = executablePath;

    public bool IsEnabled
    {
        get
        {
            using var run = Registry.CurrentUser.OpenSubKey(RunKey);
            // A missing key or value passes null on, and a null result reads as not enabled.
            var pointsHere = AutoStartCommand.ExecutableOf(run?.GetValue("VelneVel") as string);
            // Both paths are normalised and compared case-insensitively, so a Run entry for
            // another copy of the executable reads as off.
            return pointsHere != null && string.Equals(Path.GetFullPath(pointsHere), Path.GetFullPath(exe), StringComparison.OrdinalIgnoreCase);
        }
    }

    public bool DisabledInTaskManager
    {
        get
        {
            using var approved = Registry.CurrentUser.OpenSubKey(ApprovedKey);
            // A missing StartupApproved key passes null on.
            return AutoStartCommand.IsApprovedValueDisabled(approved?.GetValue("VelneVel") as byte[]);
        }
    }

    public void SetEnabled(bool enabled)
    {
        // CreateSubKey opens the key or creates it, so run is never null here.
        using var run = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled)
        {
            run.SetValue("VelneVel", AutoStartCommand.For(exe), RegistryValueKind.String);
            // Re-enabling here takes precedence over a Task Manager disable, which is what flipping the toggle means.
            using var approved = Registry.CurrentUser.OpenSubKey(ApprovedKey, writable: true);
            // A missing key or value is not an error here.
            approved?.DeleteValue("VelneVel", false);
        }
        else
        {
            // Only the Run value goes; any StartupApproved entry is left as it is.
            run.DeleteValue("VelneVel", false);
        }
    }
}
