namespace VelneVel.Tray.Core;

/// <summary>
/// The tray's brain, with no UI types in it. The tray app only translates this
/// into menu items and notifications; which means tests can walk the whole state
/// machine without ever drawing a tray icon.
/// </summary>
public sealed class TrayViewModel
{
    private readonly IOriginHost _host;
    private readonly TraySettingsStore _store;
    private readonly IAutoStart _autoStart;
    private readonly ISleepGuard _sleep;
    /// <summary>
    /// Injected so tests can fix the time that pairing-code expiry is measured against.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// Injected so tests can decide which folders exist without touching the disk.
    /// </summary>
    private readonly Func<string, bool> _folderExists;
    private OriginInvite? _invite;

    public TrayViewModel(IOriginHost host, TraySettingsStore store,
        IAutoStart autoStart, ISleepGuard sleep,
        Func<DateTimeOffset>? clock = null, Func<string, bool>? folderExists = null)
    {
        _host = host;
        _store = store;
        _autoStart = autoStart;
        _sleep = sleep;
        // With no clock given, expiry is compared against the real local time. DateTimeOffset
        // compares instants, so a differing offset does not matter.
        _now = clock ?? (() => DateTimeOffset.Now);
        _folderExists = folderExists ?? Directory.Exists;
        // Loaded once here. Every later change goes through the setters below, which save as they
        // go.
        Settings = store.Load();
        // Host changes are re-raised with this view model as the sender, so the UI subscribes in
        // one place only.
        _host.Changed += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Whichever language was in effect when this tray started. A language change takes
    /// a restart, so it can be read as well at construction time as at the call site.</summary>
    private static System.Globalization.CultureInfo Format => Strings.Culture ?? System.Globalization.CultureInfo.CurrentCulture;

    public TraySettings Settings { get; private set; }

    /// <summary>True on the very first run: no completed setup has been recorded. The welcome
    /// window decides when to set that flag, once the user really has finished.</summary>
    public bool ShouldShowWelcome => !Settings.WelcomeCompleted;

    /// <summary>
    /// Counts as on only when requested and not turned off in Task Manager. Requested but turned
    /// off reads as blocked instead.
    /// </summary>
    public bool StartAtSignIn => _autoStart.IsEnabled && !_autoStart.DisabledInTaskManager;

    /// <summary>True when the OS has turned the request off.</summary>
    public bool StartAtSignInBlockedByTaskManager =>
        _autoStart.IsEnabled && _autoStart.DisabledInTaskManager;

    public int Port => _host.Port;

    /// <summary>Raised whenever anything the UI might display changed.</summary>
    public event EventHandler? Changed;

    /// <summary>Brings the share up only once there is something to share.
    /// A fresh install has no folders; binding a port and pointing the installer at a
    /// share that is not actually being served would be a lie, so nothing runs until the
    /// user has picked at least one folder.</summary>
    public async Task StartAsync()
    {
        // The sleep setting is applied even when there are no folders and the host stays down.
        _sleep.Update(Settings.PreventSleepOnPower);
        if (_host.Folders.Count > 0)
        {
            await _host.StartAsync();
        }

        // Raised whether or not the host started, so the window can show the "no folders" state.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Stops or restarts the engine to match the folder list.</summary>
    public Task RestartAsync() =>
        _host.Folders.Count > 0 ? _host.StartAsync() : _host.StopAsync();

    // ---------------------------------------------------------------- status

    public StatusView Status
    {
        get
        {
            switch (_host.State)
            {
                case OriginRunState.Running:
                    // A running share with a vanished folder still needs attention. Only the first
                    // missing folder, in list order, is named.
                    var missing = MissingFolder();
                    if (missing is not null)
                    {
                        return new StatusView(SharingState.NeedsAttention,
                            Strings.StateNeedsAttention,
                            Strings.DetailFolderMissing(FolderRules.DisplayName(missing)));
                    }
                    // A null count means the first count is not done yet. A count is formatted in
                    // the tray's culture, e.g. 12345 becomes "12,345" under en-US.
                    return new StatusView(SharingState.Running, Strings.StateRunning,
                        _host.ItemCount is { } count
                            ? Strings.DetailRunning(count.ToString("N0", Format))
                            : Strings.DetailPreparing);

                case OriginRunState.Starting:
                    return new StatusView(SharingState.Starting, Strings.StateStarting, Strings.DetailPreparing);

                // For NoFolder the folder may be back by now. The display name then falls back to
                // an empty path rather than failing.
                case OriginRunState.Failed:
                    return new StatusView(SharingState.NeedsAttention,
                        Strings.StateNeedsAttention,
                        _host.Failure switch
                        {
                            OriginFailure.PortInUse => Strings.DetailPortInUse(_host.Port),
                            OriginFailure.NoFolder => Strings.DetailFolderMissing(
                                FolderRules.DisplayName(MissingFolder() ?? "")),
                            _ => Strings.DetailStartFailed(_host.FailureDetail ?? "")
                        });

                // Stopped and any other state land here. An empty folder list wins over plain
                // "stopped", because nothing can run until a folder is picked.
                default:
                    return _host.Folders.Count == 0
                        ? new StatusView(SharingState.NeedsAttention, Strings.StateNeedsAttention, Strings.DetailNoFolders)
                        : new StatusView(SharingState.Stopped, Strings.StateStopped, Strings.DetailStopped);
            }
        }
    }

    /// <summary>
    /// Null when every folder exists, or when there are none.
    /// </summary>
    private string? MissingFolder() => _host.Folders.FirstOrDefault(f => !_folderExists(f));

    /// <summary>What a mouse hovering over the tray icon should read. Matches Android's
    /// three-way split: details live on the window, not on the icon.</summary>
    public string TrayTooltip => Status.State switch
    {
        SharingState.Starting or SharingState.Running => Strings.TrayTooltipSharing,
        SharingState.Stopped => Strings.TrayTooltipStopped,
        _ => Strings.TrayTooltipAttention
    };

    // --------------------------------------------------------------- folders

    public IReadOnlyList<FolderRow> Folders =>
        _host.Folders.Select(f => new FolderRow(f, FolderRules.DisplayName(f), _folderExists(f))).ToList();

    /// <summary>Adds a folder. The same checks and the same wording as Android live in
    /// <see cref="FolderRules"/>, so an installer does not have to learn two dialogs.</summary>
    public async Task<Notice> AddFolderAsync(string path)
    {
        // The name comes from the path as given, so messages echo what the user picked.
        var name = FolderRules.DisplayName(path);
        // A rejected folder returns an error notice and leaves the host's list untouched.
        var check = FolderRules.Check(path, _host.Folders, _folderExists);
        if (check != FolderCheck.Ok)
        {
            return new Notice(CheckMessage(check, name), true);
        }

        // A fresh list is handed to the host; the host's own list is never changed in place.
        var next = new List<string>(_host.Folders.Count + 1);
        next.AddRange(_host.Folders);
        // Stored normalized, so later duplicate and nesting checks compare like with like.
        next.Add(FolderRules.Normalize(path));
        await SaveFoldersAsync(next);
        return new Notice(Strings.FolderAdded(name), false);
    }

    public async Task<Notice> RemoveFolderAsync(string path)
    {
        // Matches case-insensitively and drops every equal entry. With no match it still saves and
        // still reports the folder as removed.
        var next = _host.Folders.Where(f => !string.Equals(f, path, StringComparison.OrdinalIgnoreCase)).ToList();
        await SaveFoldersAsync(next);
        return new Notice(Strings.FolderRemoved(FolderRules.DisplayName(path)), false);
    }

    /// <summary>
    /// Callers pass only failed checks; Ok and unknown values give an empty message.
    /// </summary>
    internal static string CheckMessage(FolderCheck check, string name) => check switch
    {
        FolderCheck.NotFound => Strings.FolderNotFound(name),
        FolderCheck.DriveRoot => Strings.FolderDriveRoot,
        FolderCheck.AlreadyShared => Strings.FolderAlreadyShared(name),
        FolderCheck.InsideShared => Strings.FolderInsideShared(name),
        FolderCheck.ContainsShared => Strings.FolderContainsShared(name),
        _ => ""
    };

    private async Task SaveFoldersAsync(List<string> folders)
    {
        // Changed is raised only after the host took the list; if that throws, the UI is not told.
        await _host.SetFoldersAsync(folders);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    // --------------------------------------------------------------- devices

    public IReadOnlyList<DeviceRow> Devices =>
        _host.Devices()
            .OrderBy(d => d.PairedAt)
            .Select(d => new DeviceRow(d.DeviceID, d.DisplayName,
                Strings.DevicePairedOn(d.PairedAt.ToLocalTime().ToString("d", Format))))
            .ToList();

    public Notice Disconnect(DeviceRow device)
    {
        // False from the host becomes an error notice; nothing is thrown.
        if (!_host.Disconnect(device.DeviceID))
        {
            return new Notice(Strings.DeviceDisconnectFailed, true);
        }

        return new Notice(Strings.DeviceDisconnected(device.Name), false);
    }

    // --------------------------------------------------------------- pairing

    /// <summary>A fresh invite, written for an installer standing at the machine. Asking again
    /// replaces the previous one: only one join can be in flight at a time, so a stale code left
    /// on the screen would be worse than none.</summary>
    public PairingView NewPairingCode()
    {
        // With the engine down, any old invite is dropped, so a later status poll cannot show a
        // code nobody is serving.
        if (_host.State != OriginRunState.Running)
        {
            _invite = null;
            return new PairingView(PairingPhase.Unavailable, Strings.PairingNotRunning, null);
        }

        try
        {
            // Replaces the previous invite. Only these two exception types become a notice;
            // anything else propagates to the caller.
            _invite = _host.CreateInvite();
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException)
        {
            _invite = null;
            return new PairingView(PairingPhase.Unavailable, Strings.PairingFailed(ex.Message), null);
        }

        // A fresh invite reads as Waiting, unless it is already used or expired.
        return PairingStatus();
    }

    /// <summary>Where the wait for a connection stands now. The window polls this rather than the
    /// core pushing: the open invite lives in the engine, addressed by id, and rereading it a
    /// couple of times a second costs nothing and cannot fall out of step with it.</summary>
    public PairingView PairingStatus()
    {
        if (_invite is null)
        {
            return new PairingView(PairingPhase.Unavailable, Strings.PairingNotRunning, null);
        }

        // Checked before expiry, so a device that joined just before the deadline keeps reading as
        // connected after it.
        var device = _host.PairedWith(_invite.InviteID);
        if (device is not null)
        {
            return new PairingView(PairingPhase.Connected, Strings.PairingConnected(device.DisplayName), null);
        }

        // The code counts as expired at ExpiresAt itself, not only after it.
        if (_now() >= _invite.ExpiresAt)
        {
            return new PairingView(PairingPhase.Expired, Strings.PairingExpired, null);
        }

        // The deadline is shown in local time with the short time pattern of the tray's culture.
        return new PairingView(PairingPhase.Waiting,
            Strings.PairingWaiting(_invite.ExpiresAt.ToLocalTime().ToString("t", Format)),
            _invite.QrText);
    }

    /// <summary>The words behind the current code, kept here rather than in the window's code so
    /// that what clicking the button puts on the clipboard is testable too.</summary>
    public string? CurrentPairingText => _invite?.QrText;

    // ------------------------------------------------------ welcome window

    /// <summary>Completes the first-run folder step: checks each entry the same way
    /// Android does, adds the ones that pass, and reports the ones that did not.</summary>
    public async Task<IReadOnlyList<Notice>> CompleteFolderStepAsync(IEnumerable<string> chosen)
    {
        var problems = new List<Notice>();
        // Works on a copy that grows as paths pass. Each pick is then checked against earlier
        // picks in the same batch too, so choosing a folder and its subfolder together rejects the
        // second.
        var folders = new List<string>(_host.Folders);

        foreach (var path in chosen)
        {
            var check = FolderRules.Check(path, folders, _folderExists);
            if (check == FolderCheck.Ok)
            {
                folders.Add(FolderRules.Normalize(path));
            }
            else if (check != FolderCheck.AlreadyShared)
            {
                problems.Add(new Notice(CheckMessage(check, FolderRules.DisplayName(path)), true));
            }
        }

        // Saves even when nothing was added, so Changed still fires for an empty or fully rejected
        // choice.
        await SaveFoldersAsync(folders);
        return problems;
    }

    /// <summary>Marks setup as done so the welcome window is not shown again. Persisted
    /// immediately: an installer who closes the window at an odd moment should not find it
    /// back on the next sign-in.</summary>
    public void CompleteWelcome()
    {
        // Settings is an immutable record: the copy replaces it and is saved right away.
        Settings = Settings with { WelcomeCompleted = true };
        _store.Save(Settings);
    }

    public void SetStartAtSignIn(bool enabled)
    {
        // Nothing is written to the settings store; the state lives only in the auto-start
        // mechanism.
        _autoStart.SetEnabled(enabled);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void SetPreventSleep(bool enabled)
    {
        // Unlike start at sign-in, this raises no Changed.
        Settings = Settings with { PreventSleepOnPower = enabled };
        _store.Save(Settings);
        _sleep.Update(enabled);
    }

    /// <summary>Re-applies the sleep setting. The OS drops execution-state flags when the
    /// machine sleeps, so the tray watches for a resume and asks for the request again.</summary>
    public void RefreshSleepGuard() => _sleep.Update(Settings.PreventSleepOnPower);

    public Task ShutdownAsync()
    {
        // The stay-awake request is dropped before the engine stops.
        _sleep.Update(false);
        return _host.StopAsync();
    }
}

/// <summary>One folder, already turned into a place: the path to act on and the short name to say.</summary>
public sealed record FolderRow(string Path, string Name, bool Exists);

/// <summary>One paired installer: the identity it presents, the label the user chose,
/// and when it was paired. The label is for the person; the identity is reference data.</summary>
public sealed record DeviceRow(string DeviceID, string Name, string PairedOn);
