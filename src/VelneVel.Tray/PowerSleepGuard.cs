using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using VelneVel.Tray.Core;

namespace VelneVel.Tray;

/// <summary>Asks the OS to keep the system awake while enabled and not running on battery. ES_CONTINUOUS keeps the request
/// in force until it is cleared; the display is left alone.</summary>
[SuppressMessage("Interoperability", "CA1416", Justification = "tray runs on Windows only")]
internal sealed partial class PowerSleepGuard : ISleepGuard
{
    private const uint EsContinuous = 0x80000000;
    private const uint EsSystemRequired = 0x00000001;

    [LibraryImport("kernel32.dll")]
    private static partial uint SetThreadExecutionState(uint flags);

    public bool Active { get; private set; }

    public void Update(bool enabled)
    {
        // Only Offline, meaning on battery, withdraws the request; an Unknown line status counts
        // as plugged in.
        var wanted = enabled && System.Windows.Forms.SystemInformation.PowerStatus.PowerLineStatus != System.Windows.Forms.PowerLineStatus.Offline;
        if (wanted == Active) return;

        Active = wanted;
        // ES_CONTINUOUS on its own clears the earlier system-required request. This state belongs
        // to the calling thread, so it can only be cleared from the thread that set it.
        SetThreadExecutionState(wanted ? EsContinuous | EsSystemRequired : EsContinuous);
    }
}
