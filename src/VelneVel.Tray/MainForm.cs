/*
 * A fixed-size, auto-sizing window that shows the sharing status, the shared folders and the
 * paired devices. It passes folder, device and restart actions to TrayViewModel and shows each
 * result as a notice. Refresh updates the status on every call but rebuilds the lists only when
 * their contents differ from those last shown. ShowNearTray places the window in the pointer's
 * screen corner, and a user close hides it instead of closing.
 */
using VelneVel.Tray.Core;

namespace VelneVel.Tray;

/// <summary>
/// The window behind the tray icon: how sharing stands, the shared folders, the paired iPhones,
/// and the way to the other windows. Closing it only hides it; the tray keeps one for its lifetime.
/// </summary>
internal sealed class MainForm : Form
{
    /// <summary>
    /// Content width in pixels: lists are 24 narrower, and their text columns a further 110
    /// narrower to leave room for the link.
    /// </summary>
    private const int Width_ = 400;
    /// <summary>
    /// Margin from the edge of the working area when Place positions the window.
    /// </summary>
    private const int Gap = 12;
    private readonly TrayViewModel _model;
    private readonly TrayLog _log;
    private readonly Label _headline;
    private readonly Label _detail;
    private readonly Button _restart;
    private readonly FlowLayoutPanel _folders;
    private readonly FlowLayoutPanel _devices;
    private readonly Label _folderNotice;
    private readonly Label _deviceNotice;
    private IReadOnlyList<FolderRow> _shownFolders = [];
    private IReadOnlyList<DeviceRow> _shownDevices = [];
    /// <summary>
    /// False until the first Refresh. Without it, an empty model would equal the initial empty
    /// lists and the empty placeholders would never be added.
    /// </summary>
    private bool _listsShown;

    public MainForm(TrayViewModel model, Action showPairing, Action showSettings, Action quit, TrayLog log)
    {
        _model = model;
        _log = log;
        Theme.Apply(this);
        Text = "VelneVel";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        AutoSize = true;
        // The window takes the size of its content, which Place uses to stay on screen.
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        var column = Theme.Column(Width_);
        _headline = Theme.Label("", Theme.Title);
        _detail = Theme.Label("", Theme.Body, Theme.Muted, Width_);
        _restart = Theme.Secondary(Strings.ActionRestart);
        _restart.Click += async (_, _) =>
        {
            // Disabled while restarting; the Refresh afterwards re-enables it unless the state is
            // still Starting.
            _restart.Enabled = false;
            await _model.RestartAsync();
            Refresh(_model.Status);
        };
        column.Controls.Add(_headline);
        column.Controls.Add(_detail);
        column.Controls.Add(_restart);

        // Shared folders.
        column.Controls.Add(Section(Strings.SectionFolders));
        _folders = Theme.Column(Width_ - 24);
        column.Controls.Add(Theme.CardPanel(_folders, Width_));
        _folderNotice = Theme.Label("", Theme.Small, null, Width_);
        column.Controls.Add(_folderNotice);
        var add = Theme.Secondary(Strings.ActionAddFolder);
        add.Click += (_, _) => AddFolder();
        column.Controls.Add(add);
        column.Controls.Add(Theme.Label(Strings.FoldersFooter, Theme.Small, Theme.Muted, Width_));

        // Paired iPhones.
        column.Controls.Add(Section(Strings.SectionDevices));
        _devices = Theme.Column(Width_ - 24);
        column.Controls.Add(Theme.CardPanel(_devices, Width_));
        _deviceNotice = Theme.Label("", Theme.Small, null, Width_);
        column.Controls.Add(_deviceNotice);
        column.Controls.Add(Theme.Label(Strings.DevicesHint, Theme.Small, Theme.Muted, Width_));

        var connect = Theme.Primary(Strings.ActionConnectIPhone);
        connect.Click += (_, _) => showPairing();
        var settings = Theme.Secondary(Strings.ActionSettings);
        settings.Click += (_, _) => showSettings();
        var quitButton = Theme.Secondary(Strings.ActionQuit);
        quitButton.Click += (_, _) => quit();
        var row = Theme.Row(connect, settings, quitButton);
        row.Margin = new Padding(0, 16, 0, 0);
        column.Controls.Add(row);

        var host = new Panel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(20, 16, 20, 16),
            BackColor = Color.Transparent,
        };
        host.Controls.Add(column);
        Controls.Add(host);
        // Both notices start hidden until an action reports something.
        ShowNotice(_folderNotice, null);
        ShowNotice(_deviceNotice, null);
    }

    /// <summary>Shows the window in the corner of the screen nearest the pointer, which is where the tray icons are.</summary>
    public void ShowNearTray()
    {
        // Refreshed before showing so the window never appears with stale text.
        Refresh(_model.Status);
        if (!Visible)
        {
            Place();
            Show();
            Place();   // again, now that the window has its laid-out size
        }
        // Restores the window if minimized so Activate brings it into view.
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Picks the working-area corner of the quadrant holding the pointer. On a 1920×1040 area at
    /// the origin with the pointer at (1900, 1030), both tests choose the far side: x = 1920 −
    /// Width − 12 and y = 1040 − Height − 12.
    /// </summary>
    private void Place()
    {
        var pointer = Cursor.Position;
        var area = Screen.FromPoint(pointer).WorkingArea;
        var x = pointer.X - area.Left < area.Width / 2 ? area.Left + Gap : area.Right - Width - Gap;
        var y = pointer.Y - area.Top < area.Height / 2 ? area.Top + Gap : area.Bottom - Height - Gap;
        Location = new Point(x, y);
    }

    public void Refresh(StatusView status)
    {
        _headline.Text = status.Headline;
        _headline.ForeColor = status.State switch
        {
            SharingState.Running => Theme.Ok,
            SharingState.NeedsAttention => Theme.Warning,
            _ => Theme.Muted,
        };
        _detail.Text = status.Detail;
        // Disabled while starting, so a restart is not requested again mid-start.
        _restart.Enabled = status.State != SharingState.Starting;

        // The lists are rebuilt only when they changed: the status changes far more often.
        var folders = _model.Folders;
        var devices = _model.Devices;
        // Compares item by item with each row's Equals; if both lists match what is shown, the
        // rebuild is skipped.
        if (_listsShown && folders.SequenceEqual(_shownFolders) && devices.SequenceEqual(_shownDevices)) return;
        _listsShown = true;
        _shownFolders = folders;
        _shownDevices = devices;
        // Layout is suspended so adding many rows triggers a single relayout.
        SuspendLayout();
        Fill(_folders, folders.Count == 0 ? null : folders.Select(FolderLine), Strings.FoldersEmpty);
        Fill(_devices, devices.Count == 0 ? null : devices.Select(DeviceLine), Strings.DevicesEmpty);
        ResumeLayout(true);
    }

    private static void Fill(FlowLayoutPanel list, IEnumerable<Control>? rows, string empty)
    {
        // The list is copied first because disposing a control removes it from the collection
        // being iterated.
        foreach (var old in list.Controls.Cast<Control>().ToList()) old.Dispose();
        // Null rows mean the list is empty, so a muted placeholder is shown instead.
        if (rows is null) list.Controls.Add(Theme.Label(empty, Theme.Body, Theme.Muted, Width_ - 24));
        else foreach (var row in rows) list.Controls.Add(row);
    }

    private Control FolderLine(FolderRow folder)
    {
        var text = Theme.Column(Width_ - 24 - 110);
        // A shared folder that no longer exists has its name drawn in the danger color.
        text.Controls.Add(Theme.Label(folder.Name, Theme.Body, folder.Exists ? null : Theme.Danger, Width_ - 24 - 110));
        text.Controls.Add(Theme.Label(folder.Path, Theme.Small, Theme.Muted, Width_ - 24 - 110));
        var remove = Theme.Link(Strings.ActionRemoveFolder, () => RemoveFolder(folder));
        var line = Theme.Row(text, remove);
        line.Margin = new Padding(0, 2, 0, 2);
        return line;
    }

    private Control DeviceLine(DeviceRow device)
    {
        var text = Theme.Column(Width_ - 24 - 110);
        text.Controls.Add(Theme.Label(device.Name, Theme.Body, null, Width_ - 24 - 110));
        text.Controls.Add(Theme.Label(device.PairedOn, Theme.Small, Theme.Muted, Width_ - 24 - 110));
        var disconnect = Theme.Link(Strings.DeviceDisconnect, () => Disconnect(device));
        var line = Theme.Row(text, disconnect);
        line.Margin = new Padding(0, 2, 0, 2);
        return line;
    }

    private static Label Section(string title)
    {
        var label = Theme.Label(title, Theme.Strong);
        label.Margin = new Padding(0, 16, 0, 0);
        return label;
    }

    /// <summary>
    /// Cancelling the picker changes nothing. Otherwise the model's result is logged, shown as the
    /// folder notice, and the lists are refreshed.
    /// </summary>
    private async void AddFolder()
    {
        using var picker = new FolderBrowserDialog { Description = Strings.FolderPickerDescription, UseDescriptionForTitle = true, ShowNewFolderButton = true };
        if (picker.ShowDialog(this) != DialogResult.OK) return;
        var notice = await _model.AddFolderAsync(picker.SelectedPath);
        _log.Write("add folder: " + notice.Message);
        ShowNotice(_folderNotice, notice);
        Refresh(_model.Status);
    }

    private async void RemoveFolder(FolderRow folder)
    {
        // The default button is Cancel, so pressing Enter does not remove the folder.
        if (MessageBox.Show(this, Strings.FolderRemoveMessage, Strings.FolderRemoveConfirm(folder.Name),
            MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.OK)
        {
            return;
        }
        var notice = await _model.RemoveFolderAsync(folder.Path);
        _log.Write("remove folder: " + notice.Message);
        ShowNotice(_folderNotice, notice);
        Refresh(_model.Status);
    }

    private void Disconnect(DeviceRow device)
    {
        if (MessageBox.Show(this, Strings.DeviceDisconnectMessage, Strings.DeviceDisconnectConfirm(device.Name),
            MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.OK)
        {
            return;
        }
        // Unlike the folder actions, disconnecting completes synchronously.
        var notice = _model.Disconnect(device);
        _log.Write("disconnect: " + notice.Message);
        ShowNotice(_deviceNotice, notice);
        Refresh(_model.Status);
    }

    /// <summary>
    /// A null notice hides the label; an error notice is shown in the danger color, any other in
    /// muted.
    /// </summary>
    private static void ShowNotice(Label label, Notice? notice)
    {
        label.Text = notice?.Message ?? "";
        label.ForeColor = notice is { IsError: true } ? Theme.Danger : Theme.Muted;
        label.Visible = notice is not null;
    }

    /// <summary>Closing hides: the tray shows the same window again from its icon.</summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a user close is turned into a hide; other close reasons, such as an application
        // exit, close the form.
        if (e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnFormClosing(e);
    }
}
