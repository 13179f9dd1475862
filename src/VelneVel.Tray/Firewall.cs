using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;

namespace VelneVel.Tray;

/// <summary>Opening the HTTP port: an inbound rule for this executable and port, limited to the Private profile.</summary>
internal static class Firewall
{
    public const string RuleName = "VelneVel";

    public static string Program => Environment.ProcessPath ?? Application.ExecutablePath;

    private static string? ShowRule()
    {
        try
        {
            // A nonzero exit from netsh is treated the same as having no rule, so a null result
            // covers both "absent" and "could not run".
            var check = new ProcessStartInfo("netsh", "advfirewall firewall show rule name=\"VelneVel\" verbose")
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            using var process = Process.Start(check);
            if (process is null) return null;
            // The output is read to the end before waiting, so the child process cannot stall on a
            // full output pipe.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit(5000);
            return process.ExitCode == 0 ? output : null;
        }
        catch (Win32Exception) { return null; }
    }

    /// <summary>True when the existing rule names this executable and the port.</summary>
    public static bool RuleMatches(int port, string program)
    {
        var rule = ShowRule();
        // Splitting on whitespace and commas means the port must match a whole token: port 80 does
        // not match a rule for 8080.
        return rule != null
            && rule.Contains(program, StringComparison.OrdinalIgnoreCase)
            && rule.Split(' ', '\t', '\r', '\n', ',').Contains(port.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>Adds or replaces the rule through an elevated prompt. Any existing rule of that name is deleted first.</summary>
    /// <returns>true when the rule is in place, false when the elevation prompt was declined.</returns>
    public static bool AddRule(int port)
    {
        var program = Program;
        if (RuleMatches(port, program))
            // Already there: no elevation prompt needed.
            return true;

        // One cmd line joins delete and add with &, so a single elevation prompt covers both, and
        // the add runs even when there was nothing to delete.
        var rule =
            $"advfirewall firewall delete rule name=\"{RuleName}\" & " +
            $"netsh advfirewall firewall add rule name=\"{RuleName}\" " +
            $"dir=in action=allow program=\"{program}\" protocol=TCP localport={port} profile=private";
        try
        {
            // The runas verb needs UseShellExecute, so the output cannot be captured here.
            var start = new ProcessStartInfo("cmd.exe", "/c netsh " + rule)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            using var process = Process.Start(start);
            process?.WaitForExit(30000);
            if (process is { ExitCode: not 0 })
                throw new InvalidOperationException($"netsh exit {process.ExitCode}");
            // Success is judged by reading the rule back, not by the exit code alone.
            return RuleMatches(port, program);
        }
        // 1223 is ERROR_CANCELLED: the UAC prompt was dismissed, which is a choice rather than a failure.
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) { return false; }
    }
}
