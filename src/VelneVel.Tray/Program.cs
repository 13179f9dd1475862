using VelneVel.Tray.Core;

namespace VelneVel.Tray;

internal static class Program
{
    /// <summary>One tray per sign-in: a second start asks the running one to show its window and exits.</summary>
    [STAThread]
    private static void Main(string[] args)
    {
        // The "Local\" prefix scopes the name to this sign-in session. If the running tray's event
        // exists, it is signalled and this process exits before any UI starts.
        if (EventWaitHandle.TryOpenExisting("Local\\VelneVel.Tray.Show", out var running))
        {
            using (running) running.Set();
            return;
        }

        Application.SetHighDpiMode(HighDpiMode.SystemAware);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // The sign-in start passes the background argument: no window unless something needs one.
        var background = args.Contains(AutoStartCommand.BackgroundArgument, StringComparer.OrdinalIgnoreCase);
        Application.Run(new TrayContext(background));
    }
}
