using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace VelneVel.Tray;

/// <summary>Opening paths and URLs through the shell, and a known folder the framework does not expose.</summary>
internal static partial class Shell
{
    [LibraryImport("shell32.dll")]
    private static partial int SHGetKnownFolderPath(
        in Guid id, uint flags, nint token, out nint path);

    /// <summary>The per-user Downloads folder, which <c>Environment.SpecialFolder</c> does not offer; null when the lookup fails.</summary>
    public static string? Downloads()
    {
        if (SHGetKnownFolderPath(DownloadsFolder, 0, nint.Zero, out var raw) != 0) return null;
        // The shell allocates the string with CoTaskMemAlloc, so it is freed with FreeCoTaskMem
        // even if the conversion throws.
        try { return Marshal.PtrToStringUni(raw); }
        finally { Marshal.FreeCoTaskMem(raw); }
    }

    private static readonly Guid DownloadsFolder = new("374DE290-123F-4565-9164-39C4925E467B");

    /// <summary>Opens with whatever the machine associates the path or URL with. A failure to launch is ignored.</summary>
    public static void Open(string target)
    {
        try
        {
            // UseShellExecute lets a URL or document open in its associated program instead of
            // requiring an executable.
            var start = new ProcessStartInfo(target) { UseShellExecute = true };
            // Start can return null when no new process was created; the process is not tracked,
            // so its handle is released at once.
            Process.Start(start)?.Dispose();
        }
        catch (Win32Exception) { }
    }
}
