/*
 * Builds the settings window as one fixed-width column of checkboxes, links and labels, each wired
 * straight to a call on the view model, the firewall helper, the shell or the log. ShowSingle
 * keeps at most one instance through the static _open field, cleared on FormClosed. Each choice
 * takes effect in its own handler, so nothing is saved later and Done only closes the window. The
 * firewall link is the asynchronous action: it runs on a pool thread and reports its outcome in
 * the label under it.
 */
using System.ComponentModel;
using VelneVel.Tray.Core;

namespace VelneVel.Tray;

/// <summary>The few choices the tray has: starting with Windows, staying awake, the firewall rule, and where the logs are.</summary>
internal sealed class SettingsForm : Form
{
    private const int Width_ = 400;
    /// <summary>
    /// The window ShowSingle brings forward; reset to null on close.
    /// </summary>
    private static SettingsForm? _open;

    /// <summary>One settings window at a time: a second request brings the open one forward.</summary>
    public static void ShowSingle(TrayViewModel model, TrayLog log)
    {
        if (_open is { IsDisposed: false })
        {
            _open.Activate();
            return;
        }
        _open = new SettingsForm(model, log);
        _open.FormClosed += (_, _) => _open = null;
        _open.Show();
        _open.Activate();
    }

    private SettingsForm(TrayViewModel model, TrayLog log)
    {
        Theme.Apply(this);
        Text = Strings.SettingsTitle;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        var column = Theme.Column(Width_);
        column.Controls.Add(Theme.Label(Strings.SettingsTitle, Theme.Title));
        column.Controls.Add(Theme.Label(Strings.SettingsGeneral, Theme.Strong));

        // Start at sign-in; Task Manager can turn it off behind the tray's back, which the line below says.
        var signIn = Theme.Check(Strings.SettingsStartAtSignIn, model.StartAtSignIn);
        var blocked = Theme.Label(Strings.SettingsStartAtSignInOff, Theme.Small, Theme.Warning, Width_);
        // Read from the model at opening and again after each toggle, since the model, not the
        // checkbox, says whether sign-in start is blocked.
        blocked.Visible = model.StartAtSignInBlockedByTaskManager;
        signIn.CheckedChanged += (_, _) =>
        {
            model.SetStartAtSignIn(signIn.Checked);
            blocked.Visible = model.StartAtSignInBlockedByTaskManager;
        };
        column.Controls.Add(signIn);
        column.Controls.Add(blocked);

        var sleep = Theme.Check(Strings.SettingsPreventSleep, model.Settings.PreventSleepOnPower);
        sleep.CheckedChanged += (_, _) => model.SetPreventSleep(sleep.Checked);
        column.Controls.Add(sleep);
        column.Controls.Add(Theme.Label(Strings.SettingsPreventSleepHint, Theme.Small, Theme.Muted, Width_));

        // The firewall rule for the sharing port; netsh runs off the UI thread behind an elevation prompt.
        var firewallResult = Theme.Label("", Theme.Small, Theme.Muted, Width_);
        // Declared first so the click lambda can refer to its own link; the lambda runs only on a
        // click, after the assignment, which the ! relies on.
        LinkLabel? firewall = null;
        firewall = Theme.Link(Strings.SettingsFirewall, async () =>
        {
            // Disabled while the rule is being added, so a second click cannot start another
            // request.
            firewall!.Enabled = false;
            // The port is read here on the UI thread, before the work moves to a pool thread.
            var port = model.Port;
            try
            {
                var added = await Task.Run(() => Firewall.AddRule(port));
                // A false result is shown as cancelled, not as a failure.
                firewallResult.Text = added ? Strings.FirewallAdded : Strings.FirewallCancelled;
                firewallResult.ForeColor = added ? Theme.Ok : Theme.Muted;
            }
            catch (Exception error) when (error is InvalidOperationException or Win32Exception)
            {
                // Only these two exception types are logged and reported; any other propagates out
                // of the handler.
                log.Write("firewall: " + error.Message);
                firewallResult.Text = Strings.FirewallFailed(error.Message);
                firewallResult.ForeColor = Theme.Danger;
            }
            // Reached after success or a caught failure, giving the link back for another try.
            firewall.Enabled = true;
        });
        firewall.Font = Theme.Body;
        firewall.Margin = new Padding(0, 12, 0, 2);
        column.Controls.Add(firewall);
        column.Controls.Add(Theme.Label(Strings.SettingsFirewallHint, Theme.Small, Theme.Muted, Width_));
        column.Controls.Add(firewallResult);

        var updatesResult = Theme.Label("", Theme.Small, Theme.Muted, Width_);
        var updates = Theme.Link(Strings.SettingsCheckUpdates, () => updatesResult.Text = Strings.UpdatesComingSoon);
        updates.Font = Theme.Body;
        updates.Margin = new Padding(0, 12, 0, 2);
        column.Controls.Add(updates);
        column.Controls.Add(updatesResult);

        var logs = Theme.Link(Strings.SettingsShowLogs, () => Shell.Open(log.Directory));
        logs.Font = Theme.Body;
        logs.Margin = new Padding(0, 8, 0, 2);
        column.Controls.Add(logs);

        // Application.ProductVersion comes from the assembly's version attributes.
        var version = Theme.Label(Strings.SettingsVersion(Application.ProductVersion), Theme.Small, Theme.Muted, Width_);
        version.Margin = new Padding(0, 16, 0, 0);
        column.Controls.Add(version);

        var done = Theme.Primary(Strings.ActionDone);
        done.Click += (_, _) => Close();
        column.Controls.Add(Theme.Row(done));
        // Enter and Escape both press Done, which only closes, because every choice has already
        // been applied.
        AcceptButton = done;
        CancelButton = done;

        var host = new Panel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(24, 20, 24, 16),
            BackColor = Color.Transparent,
        };
        host.Controls.Add(column);
        Controls.Add(host);
    }
}
