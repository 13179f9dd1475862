/*
 * Runs the tray application: it builds a log, an origin server host and a view model over one
 * state directory, then keeps a notification-area icon in step with the model's status. Model
 * changes, power-mode events and a named show signal from another launch can arrive off the UI
 * thread, so each is posted to the captured UI context before any form is touched. Startup is
 * asynchronous. Once the model has started, either the first-run wizard or the main window
 * appears. The wizard's four steps pick folders, set start at sign-in and show pairing codes
 * through the same view model. Quitting stops sharing before the message loop exits.
 */
using VelneVel.Origin;
using VelneVel.Tray.Core;
using Microsoft.Win32;

namespace VelneVel.Tray;

/// <summary>The running tray application: icons, windows, lifecycle, and the shared services.</summary>
internal sealed class TrayContext : ApplicationContext
{
    private readonly NotifyIcon _icon;
    private readonly TrayViewModel _model;
    private readonly OriginServerHost _host;
    private readonly TrayLog _log;
    private readonly PowerSleepGuard _sleep;
    private readonly SynchronizationContext _ui;
    private readonly EventWaitHandle _showSignal;
    private readonly RegisteredWaitHandle _showWait;
    private readonly Icon _attentionIcon;

    private MainForm? _main;
    private WelcomeForm? _welcome;
    /// <summary>
    /// Status seen at the previous Refresh, so the attention balloon fires only on the change into
    /// NeedsAttention and not on every refresh.
    /// </summary>
    private SharingState _lastState;
    /// <summary>
    /// Set by Quit so the wizard's close handler does not announce that the app keeps running while
    /// it is exiting.
    /// </summary>
    private bool _quitting;

    public TrayContext(bool background)
    {
        _sleep = new PowerSleepGuard();
        // Captured once here. A new Windows Forms context is used when none is installed yet.
        _ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();

        var statePath = StateDirectory.DefaultPath();
        _log = new TrayLog(Path.Combine(statePath, "logs"), 1_048_576);
        _log.Write($"VelneVel {Application.ProductVersion} starting (background: {background})");

        _host = new OriginServerHost(statePath, _log.Write, null);
        _model = new TrayViewModel(
            _host, new TraySettingsStore(statePath),
            new RegistryAutoStart(Environment.ProcessPath ?? Application.ExecutablePath), _sleep, null, null);
        // Changed may be raised on any thread. Post queues Refresh on the UI context instead of
        // running it inline.
        _model.Changed += (_, _) => _ui.Post(_ => Refresh(), null);

        // Built once and reused whenever the status needs attention.
        _attentionIcon = MakeAttentionIcon(Theme.AppIcon);
        _icon = new NotifyIcon
        {
            Icon = Theme.AppIcon,
            Text = "VelneVel",
            Visible = true,
            ContextMenuStrip = BuildMenu(),
        };
        // Only left clicks toggle the window. Right clicks are left to the context menu.
        _icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) ToggleMain(); };
        _icon.BalloonTipClicked += (_, _) => ShowMain();

        // A named auto-reset event in the session-local namespace lets another launch ask this
        // instance to show its window. Auto-reset wakes the registered wait once per Set, and
        // passing false for execute-once keeps the wait registered for later signals.
        _showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\VelneVel.Tray.Show");
        _showWait = ThreadPool.RegisterWaitForSingleObject(
            _showSignal, (_, _) => _ui.Post(_ => ShowMain(), null), null, Timeout.Infinite, false);

        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        // Not awaited, so the constructor returns and the message loop can start while the model
        // starts.
        _ = StartAsync(background);
    }

    private async Task StartAsync(bool background)
    {
        await _model.StartAsync();
        _log.Write($"sharing state: {_host.State} {_host.FailureDetail}");
        // A pending welcome wins over the background flag, so a first run shows the wizard even
        // when started in the background. Otherwise the main window opens only for a foreground
        // launch.
        if (_model.ShouldShowWelcome) ShowWelcome();
        else if (!background) ShowMain();
        Refresh();
    }

    private ContextMenuStrip BuildMenu()
    {
        var strip = new ContextMenuStrip { ShowImageMargin = false, Font = Theme.Body };
        strip.Items.Add(Strings.ActionOpen, null, (_, _) => ShowMain());
        strip.Items.Add(Strings.ActionConnectIPhone, null, (_, _) => ShowPairing());
        strip.Items.Add(Strings.ActionSettings, null, (_, _) => ShowSettings());
        strip.Items.Add(new ToolStripSeparator());
        strip.Items.Add(Strings.ActionQuit, null, (_, _) => Quit(confirm: true));
        return strip;
    }

    // --- UI state ------------------------------------------------------------

    private void Refresh()
    {
        var status = _model.Status;
        // Tooltip text is cut to 63 characters, so a 70-character tooltip keeps only its first 63.
        _icon.Text = _model.TrayTooltip.Length > 63 ? _model.TrayTooltip[..63] : _model.TrayTooltip;
        // While welcome is still pending, the normal icon stays even in NeedsAttention.
        _icon.Icon = status.State == SharingState.NeedsAttention && !_model.ShouldShowWelcome
            ? _attentionIcon : Theme.AppIcon;

        // The balloon needs all three: the state has just entered NeedsAttention, no welcome is
        // pending, and no main window is visible. `_main?.Visible != true` covers both a main
        // window never created and one that is hidden.
        if (status.State == SharingState.NeedsAttention && _lastState != SharingState.NeedsAttention &&
            !_model.ShouldShowWelcome && _main?.Visible != true)
        {
            _icon.ShowBalloonTip(5000, "VelneVel", Strings.NotifyNeedsAttention, ToolTipIcon.Warning);
        }
        _lastState = status.State;
        // The main window gets the same status snapshot read at the top.
        _main?.Refresh(status);
    }

    private void ToggleMain()
    {
        // Hiding rather than closing keeps the single MainForm instance for reuse.
        if (_main is { Visible: true }) _main.Hide();
        else ShowMain();
    }

    private void ShowMain()
    {
        // While the wizard is open, every request for the main window just brings the wizard
        // forward.
        if (_welcome is { IsDisposed: false })
        {
            _welcome.Activate();
            return;
        }
        // Created on first use and then reused.
        _main ??= new MainForm(_model, ShowPairing, ShowSettings, () => Quit(true), _log);
        _main.ShowNearTray();
    }

    private void ShowWelcome()
    {
        if (_welcome is { IsDisposed: false })
        {
            _welcome.Activate();
            return;
        }
        _welcome = new WelcomeForm(_model, _log);
        _welcome.FormClosed += (_, _) =>
        {
            // Read before clearing _welcome. If the model no longer wants the welcome, the wizard
            // was finished rather than dismissed, and only then does the balloon appear.
            var completed = !_model.ShouldShowWelcome;
            _welcome = null;
            if (completed && !_quitting)
            {
                _icon.ShowBalloonTip(5000, "VelneVel", Strings.NotifyStillRunning, ToolTipIcon.Info);
            }
            // Refreshes so the icon and balloon logic see the welcome state as it is after the
            // window closed.
            Refresh();
        };
        _welcome.Show();
        _welcome.Activate();
    }

    private void ShowPairing()
    {
        _main?.Hide();
        PairingForm.ShowSingle(_model);
    }

    private void ShowSettings()
    {
        _main?.Hide();
        SettingsForm.ShowSingle(_model, _log);
    }

    private void Quit(bool confirm)
    {
        // With Button2 as default, pressing Enter on the prompt cancels. Any result but OK returns
        // without quitting.
        if (confirm && MessageBox.Show(Strings.QuitMessage, Strings.QuitConfirm,
            MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.OK)
        {
            return;
        }

        _quitting = true;
        _log.Write("quit");
        // Hidden at once so the icon is gone while the async shutdown runs.
        _icon.Visible = false;
        _ = ShutdownAndExitAsync();
    }

    /// <summary>Stops the sharing service before the context exits, so quitting never strands it running.</summary>
    private async Task ShutdownAndExitAsync()
    {
        // A failing shutdown is only logged. ExitThread still runs, so the application exits
        // either way.
        try { await _model.ShutdownAsync(); }
        catch (Exception error) { _log.Write("shutdown: " + error.Message); }
        ExitThread();
    }

    private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        // Only power-status changes (such as switching between battery and mains) are handled.
        // Suspend and resume pass through untouched.
        if (e.Mode == PowerModes.StatusChange)
            _ui.Post(_ => _model.RefreshSleepGuard(), null);
    }

    /// <summary>The icon with a yellow dot, for the needs-attention state.</summary>
    private static Icon MakeAttentionIcon(Icon source)
    {
        // Composes 32×32: the base icon at full size, a white 15-px circle at (17,17), then an
        // 11-px warning-coloured dot at (19,19). The 2-px inset leaves a white ring, and 17+15 =
        // 32 puts the badge flush with the bottom-right corner.
        using var bitmap = new Bitmap(32, 32);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var base32 = new Icon(source, 32, 32);
            graphics.DrawIcon(base32, new Rectangle(0, 0, 32, 32));
            using var dot = new SolidBrush(Theme.Warning);
            using var ring = new SolidBrush(Color.White);
            graphics.FillEllipse(ring, 17, 17, 15, 15);
            graphics.FillEllipse(dot, 19, 19, 11, 11);
        }
        // GetHicon makes a native icon handle from the bitmap's pixels, so the bitmap itself can
        // be disposed on return.
        return Icon.FromHandle(bitmap.GetHicon());
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Detaching from the static SystemEvents event stops it holding a reference to this
            // context.
            SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            _showWait.Unregister(null);
            _showSignal.Dispose();
            _icon.Dispose();
            _main?.Dispose();
            // The host's async disposal runs on the thread pool and is waited on here. Its
            // continuations then do not need the UI thread this call blocks, and it finishes
            // before base disposal.
            Task.Run(() => _host.DisposeAsync().AsTask()).GetAwaiter().GetResult();
        }
        base.Dispose(disposing);
    }
}

/// <summary>
/// First launch: a window that walks from "what is this" to a working, connected home — folders,
/// the background service, then pairing with an iPhone.
/// </summary>
internal sealed class WelcomeForm : Form
{
    private const int Width_ = 460;
    /// <summary>
    /// Total shown in the "step n of 4" label. ShowStep sends every index from 3 upward to the
    /// connect step.
    /// </summary>
    private const int Steps = 4;
    private static readonly string AppStoreLink = "https://download.example/iphone";
    private readonly TrayViewModel _model;
    private readonly TrayLog _log;
    private readonly Panel _host;
    private int _step;

    /// <summary>
    /// One timer shared by all steps. It is stopped on each rebuild and disposed when the form
    /// closes.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };
    /// <summary>
    /// Kept across steps so checkbox states survive going back and forth. The same CheckBox
    /// controls are re-added on each rebuild.
    /// </summary>
    private readonly List<(CheckBox Box, string Path)> _choices = new();

    public WelcomeForm(TrayViewModel model, TrayLog log)
    {
        _model = model;
        _log = log;
        Theme.Apply(this);
        Text = "VelneVel";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _host = new Panel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(28, 24, 28, 20),
            BackColor = Color.Transparent,
        };
        Controls.Add(_host);
        FormClosed += (_, _) => _timer.Dispose();
        ShowStep(0);
    }

    private void ShowStep(int step)
    {
        _step = step;
        // Stopping the timer first keeps pairing polling from running while another step is shown.
        _timer.Stop();
        SuspendLayout();
        _host.Controls.Clear();
        var column = Theme.Column(Width_);
        // Steps are zero-based, so step 0 shows as 1 of 4.
        column.Controls.Add(Theme.Label(Strings.WelcomeStep(step + 1, Steps), Theme.Small, Theme.Accent));
        switch (step)
        {
            case 0: Welcome(column); break;
            case 1: Folders(column); break;
            case 2: Background(column); break;
            default: Connect(column); break;
        }
        _host.Controls.Add(column);
        ResumeLayout(true);
    }

    private void Welcome(FlowLayoutPanel column)
    {
        // A 256-px frame is requested and zoomed down into the 88-px picture box.
        using var icon = new Icon(Theme.AppIcon, 256, 256);
        var mark = new PictureBox
        {
            Image = icon.ToBitmap(),
            SizeMode = PictureBoxSizeMode.Zoom,
            Size = new Size(88, 88),
            Margin = new Padding(0, 8, 0, 12),
        };
        column.Controls.Add(mark);
        column.Controls.Add(Theme.Label(Strings.WelcomeTitle, Theme.Title));
        column.Controls.Add(Theme.Label(Strings.WelcomeBody, Theme.Body, Theme.Muted, Width_));
        var start = Theme.Primary(Strings.ActionGetStarted);
        start.Margin = new Padding(0, 16, 0, 0);
        start.Click += (_, _) => ShowStep(1);
        column.Controls.Add(start);
        // Each step sets its own AcceptButton so Enter triggers that step's main action.
        AcceptButton = start;
    }

    private void Folders(FlowLayoutPanel column)
    {
        column.Controls.Add(Theme.Label(Strings.WelcomeFoldersTitle, Theme.Title));
        column.Controls.Add(Theme.Label(Strings.WelcomeFoldersBody, Theme.Body, Theme.Muted, Width_));

        var list = Theme.Column(Width_ - 24);
        // A folder already on the list is offered as already checked.
        if (_choices.Count == 0)
        {
            // Defaults are gathered only on the first visit. Only existing folders are offered,
            // and each is checked if it is a default or already in the model, compared
            // case-insensitively.
            var has = _model.Folders.Select(f => f.Path).ToList();
            foreach (var choice in DefaultFolders.Choices(null, Shell.Downloads()).Where(c => c.Exists))
                _choices.Add((Theme.Check(choice.Label, choice.CheckedByDefault || has.Any(
                    s => string.Equals(s, choice.Path, StringComparison.OrdinalIgnoreCase))), choice.Path));
        }
        foreach (var (box, _) in _choices) list.Controls.Add(box);

        var more = Theme.Link(Strings.ActionOtherFolder, () =>
        {
            using var picker = new FolderBrowserDialog { Description = Strings.FolderPickerDescription, UseDescriptionForTitle = true, ShowNewFolderButton = true };
            if (picker.ShowDialog(this) != DialogResult.OK) return;
            // A folder picked by hand joins the list already checked.
            _choices.Add((Theme.Check(FolderRules.DisplayName(picker.SelectedPath), true), picker.SelectedPath));
            ShowStep(1);   // rebuild so the new folder appears
        });
        more.Font = Theme.Body;
        more.Margin = new Padding(0, 4, 0, 2);
        list.Controls.Add(more);

        column.Controls.Add(Theme.CardPanel(list, Width_));
        var problems = Theme.Label("", Theme.Small, Theme.Danger, Width_);
        column.Controls.Add(problems);

        var next = Theme.Primary(Strings.ActionContinue);
        next.Click += async (_, _) =>
        {
            var paths = _choices.Where(c => c.Box.Checked).Select(c => c.Path).ToList();
            // With nothing checked, the error shows and the model is not called.
            if (paths.Count == 0)
            {
                problems.Text = Strings.DetailNoFolders;
                return;
            }
            // Disabled across the await so a second click cannot submit twice.
            next.Enabled = false;
            var notices = await _model.CompleteFolderStepAsync(paths);
            foreach (var notice in notices) _log.Write("first run folder: " + notice.Message);
            next.Enabled = true;
            // The step stays only when notices came back and the model ended with no folders.
            // Notices alongside at least one accepted folder are just logged, and the wizard moves
            // on.
            if (notices.Count > 0 && _model.Folders.Count == 0)
                problems.Text = string.Join(Environment.NewLine, notices.Select(notice => notice.Message));
            else
                ShowStep(2);
        };
        column.Controls.Add(Theme.Row(Back(), next));
        AcceptButton = next;
    }

    private void Background(FlowLayoutPanel column)
    {
        column.Controls.Add(Theme.Label(Strings.WelcomeStartTitle, Theme.Title));
        column.Controls.Add(Theme.Label(Strings.WelcomeStartBody("VelneVel"), Theme.Body, Theme.Muted, Width_));
        var toggle = Theme.Check(Strings.WelcomeStartToggle, true);
        toggle.Margin = new Padding(0, 10, 0, 10);
        column.Controls.Add(toggle);

        var next = Theme.Primary(Strings.ActionContinue);
        next.Click += (_, _) =>
        {
            // Sign-in registration failures of these three kinds are logged and the wizard still
            // advances. Other exceptions are not caught.
            try { _model.SetStartAtSignIn(toggle.Checked); }
            catch (Exception error) when (error is UnauthorizedAccessException or System.Security.SecurityException or IOException)
            { _log.Write("start at sign-in: " + error.Message); }
            ShowStep(3);
        };
        column.Controls.Add(Theme.Row(Back(), next));
        AcceptButton = next;
    }

    private void Connect(FlowLayoutPanel column)
    {
        column.Controls.Add(Theme.Label(Strings.WelcomeConnectTitle, Theme.Title));

        var iphoneQr = new QrView { Size = new Size(170, 170), Payload = AppStoreLink };
        var pairQr = new QrView { Size = new Size(170, 170) };
        var status = Theme.Label("", Theme.Small, Theme.Muted, 200);

        column.Controls.Add(Theme.Row(
            ConnectColumn(Strings.WelcomeGetApp, Strings.WelcomeGetAppHint, iphoneQr, null),
            ConnectColumn(Strings.WelcomeScanPair, Strings.WelcomeScanPairHint("VelneVel"), pairQr, status)));

        // Colours the status by phase: connected is Ok, waiting is Muted and anything else is
        // Warning. Polling stops once connected.
        void Apply(PairingView view)
        {
            pairQr.Payload = view.QrText;
            status.Text = view.Message;
            status.ForeColor = view.Phase == PairingPhase.Connected ? Theme.Ok
                : view.Phase == PairingPhase.Waiting ? Theme.Muted : Theme.Warning;
            if (view.Phase == PairingPhase.Connected) _timer.Stop();
        }

        var retry = Theme.Secondary(Strings.PairingNew);
        // A new code also restarts polling, which may have stopped after connecting.
        retry.Click += (_, _) => { Apply(_model.NewPairingCode()); _timer.Start(); };
        // Polls pairing status once a second while the timer runs.
        _timer.Tick += (_, _) => Apply(_model.PairingStatus());
        Apply(_model.NewPairingCode());
        _timer.Start();

        var later = Theme.Secondary(Strings.ActionLater);
        // Later and Done finish the same way.
        later.Click += (_, _) => Finish();
        var done = Theme.Primary(Strings.ActionDone);
        done.Click += (_, _) => Finish();

        var row = Theme.Row(retry, later, done);
        row.Margin = new Padding(0, 12, 0, 0);
        column.Controls.Add(row);
        AcceptButton = done;
    }

    private Button Back()
    {
        var back = Theme.Secondary(Strings.ActionBack);
        // Math.Max keeps Back on step 0 from going below it.
        back.Click += (_, _) => ShowStep(Math.Max(0, _step - 1));
        return back;
    }

    /// <summary>
    /// One half of the connect step: a top-aligned title, the QR, and a hint.
    /// Kept in a fixed-width column so both halves line up even though the phone
    /// half has no status line underneath it.
    /// </summary>
    internal static Control ConnectColumn(string title, string hint, QrView qr, Control? extra)
    {
        var column = Theme.Column(210);
        column.Margin = new Padding(0, 4, 20, 0);
        column.Controls.Add(Theme.Label(title, Theme.Strong));
        column.Controls.Add(qr);
        column.Controls.Add(Theme.Label(hint, Theme.Small, Theme.Muted, 200));
        if (extra is not null) column.Controls.Add(extra);
        return column;
    }

    private void Finish()
    {
        // CompleteWelcome runs before Close, so the tray's FormClosed handler reads the model
        // after it.
        _model.CompleteWelcome();
        Close();
    }
}
