/*
 * Drives TrayViewModel over a real OriginServerHost that keeps its state in a temporary folder and
 * listens on loopback. OpenAsync builds a host on a free or given port and a model over it, and
 * records the host for disposal. RunningAsync also shares the docs folder and checks that the host
 * runs. A settable clock lets a test jump ahead, and two fakes record auto-start and sleep calls
 * instead of changing the machine.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using VelneVel.Tests.Origin;
using VelneVel.Tray.Core;

namespace VelneVel.Tests.TrayCore;

/// TrayViewModel over the real OriginServerHost: state in a temporary folder, loopback, free ports.
public sealed class TrayViewModelTests : IAsyncLifetime
{
    private readonly string _dir = Directory.CreateTempSubdirectory("vv-traytest-").FullName;
    /// <summary>
    /// Every host made by OpenAsync is recorded here so DisposeAsync can dispose each one before
    /// deleting the folder.
    /// </summary>
    private readonly List<OriginServerHost> _hosts = [];
    /// <summary>
    /// When set, this replaces the model's clock; null means the real current time.
    /// </summary>
    private DateTimeOffset? _now;

    private string State => Path.Combine(_dir, "state");
    private string Docs => Path.Combine(_dir, "docs");
    private string Photos => Path.Combine(_dir, "photos");

    public Task InitializeAsync()
    {
        // Docs holds a.txt and sub/b.txt, and photos holds c.jpg, so three files back the item
        // count check.
        Directory.CreateDirectory(Path.Combine(Docs, "sub"));
        Directory.CreateDirectory(Photos);
        File.WriteAllText(Path.Combine(Docs, "a.txt"), "a");
        File.WriteAllText(Path.Combine(Docs, "sub", "b.txt"), "b");
        File.WriteAllText(Path.Combine(Photos, "c.jpg"), "c");
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        foreach (var host in _hosts)
        {
            await host.DisposeAsync();
        }
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task FirstRunSharesTheChosenFoldersAndRunsWithTheItemCount()
    {
        var (model, host) = await OpenAsync();
        Assert.True(model.ShouldShowWelcome);
        // Starting the model before any folder is chosen leaves the host stopped.
        await model.StartAsync();
        Assert.Equal(OriginRunState.Stopped, host.State); // nothing runs before a folder is chosen

        // A missing folder and a repeated Docs are included: only the missing one is reported, and
        // the duplicate is dropped.
        var problems = await model.CompleteFolderStepAsync([Docs, Photos, Path.Combine(_dir, "gone"), Docs]);

        Assert.Equal(Strings.FolderNotFound("gone"), Assert.Single(problems).Message);
        Assert.Equal(new[] { Docs, Photos }, model.Folders.Select(f => f.Path));
        // Polls up to 300 times at 100 ms, about 30 s, until the host runs and has counted its
        // items.
        var status = await UntilAsync(() => model.Status, s => s.State == SharingState.Running && host.ItemCount is not null);
        Assert.True(host.ItemCount >= 3, $"item count {host.ItemCount}");
        // The count is formatted with N0 in the current culture, as the model's detail text is.
        Assert.Equal(Strings.DetailRunning(host.ItemCount!.Value.ToString("N0", CultureInfo.CurrentCulture)), status.Detail);
        Assert.Equal(Strings.TrayTooltipSharing, model.TrayTooltip);
    }

    [Fact]
    public async Task PhonePairsWithTheCodeIsListedAndCanBeDisconnected()
    {
        var (model, host) = await RunningAsync();

        var view = model.NewPairingCode();
        Assert.Equal(PairingPhase.Waiting, view.Phase);
        Assert.NotNull(view.QrText);
        Assert.Equal(view.QrText, model.CurrentPairingText);
        // Eleven minutes on, the code reports expired; _now is then cleared so pairing uses real
        // time.
        _now = DateTimeOffset.Now.AddMinutes(11);
        Assert.Equal(PairingPhase.Expired, model.PairingStatus().Phase);
        _now = null;

        using var phone = new Phone(view.QrText!);
        Assert.Equal((200, (string?)null), await phone.PairAsync());

        // After pairing, the status names the phone and carries no QR text.
        Assert.Equal(new PairingView(PairingPhase.Connected, Strings.PairingConnected("Test iPhone"), null), model.PairingStatus());
        var device = Assert.Single(model.Devices);
        Assert.Equal("Test iPhone", device.Name);
        // Disconnecting returns a non-error notice and removes the device from both the model and
        // the host.
        var notice = model.Disconnect(device);
        Assert.Equal(new Notice(Strings.DeviceDisconnected("Test iPhone"), false), notice);
        Assert.Empty(model.Devices);
        Assert.Empty(host.Devices());
    }

    /// <summary>
    /// Cases: a subfolder of a shared folder, its parent, the same folder, the drive root and a
    /// missing folder. A null name means the temporary folder's own name.
    /// </summary>
    [Theory]
    [InlineData("docs/sub", "FolderInsideShared", "sub")]
    [InlineData(".", "FolderContainsShared", null)]
    [InlineData("docs", "FolderAlreadyShared", "docs")]
    [InlineData("<root>", "FolderDriveRoot", "")]
    [InlineData("gone", "FolderNotFound", "gone")]
    public async Task AddingAnOverlappingRootOrMissingFolderIsRefused(string relative, string key, string? name)
    {
        var (model, host) = await OpenAsync();
        await host.Host.UpdateSettingsAsync(s => s with { Folders = [Docs] });
        // "<root>" stands for the root of the drive that holds the temporary folder.
        var path = relative == "<root>" ? Path.GetPathRoot(_dir)! : Path.GetFullPath(Path.Combine(_dir, relative));

        var notice = await model.AddFolderAsync(path);

        Assert.True(notice.IsError);
        Assert.Equal(Strings.Format(key, name ?? Path.GetFileName(_dir)), notice.Message);
        // A refused folder leaves the shared list as it was and the host stopped.
        Assert.Equal(new[] { Docs }, host.Folders);
        Assert.Equal(OriginRunState.Stopped, host.State);
    }

    [Fact]
    public async Task RemovingTheLastFolderStopsSharing()
    {
        var (model, host) = await RunningAsync();
        // The port is read before removal so the test can show afterwards that nothing listens on
        // it.
        var port = host.Port;

        var notice = await model.RemoveFolderAsync(Docs);

        Assert.Equal(Strings.FolderRemoved("docs"), notice.Message);
        Assert.Empty(model.Folders);
        Assert.Equal(OriginRunState.Stopped, host.State);
        Assert.Equal(new StatusView(SharingState.NeedsAttention, Strings.StateNeedsAttention, Strings.DetailNoFolders), model.Status);
        Assert.Equal(PairingPhase.Unavailable, model.NewPairingCode().Phase);
        using var client = new TcpClient();
        // With sharing stopped, connecting to the old port throws a SocketException.
        await Assert.ThrowsAnyAsync<SocketException>(() => client.ConnectAsync(IPAddress.Loopback, port));
    }

    [Fact]
    public async Task PortAlreadyInUseNeedsAttentionWithThePortMessage()
    {
        // This listener holds the port for the whole test, so the host cannot bind it.
        using var blocker = new TcpListener(IPAddress.Loopback, 0);
        blocker.Start();
        var port = ((IPEndPoint)blocker.LocalEndpoint).Port;
        var (model, host) = await OpenAsync(port);

        await model.CompleteFolderStepAsync([Docs]);

        Assert.Equal(OriginFailure.PortInUse, host.Failure);
        Assert.Equal(new StatusView(SharingState.NeedsAttention, Strings.StateNeedsAttention, Strings.DetailPortInUse(port)), model.Status);
        Assert.Equal(Strings.TrayTooltipAttention, model.TrayTooltip);
    }

    [Fact]
    public async Task WelcomeAndSleepChoicesPersistAcrossANewViewModel()
    {
        var (model, host) = await OpenAsync();
        // Both choices are written through a settings store in State, which the second model reads
        // at start.
        model.CompleteWelcome();
        model.SetPreventSleep(false);

        var sleep = new FakeSleep();
        // The second model shares the host and the settings folder but gets a fresh sleep fake, so
        // only its own start can set Last.
        var again = new TrayViewModel(host, new TraySettingsStore(State), new FakeAutoStart(), sleep);
        await again.StartAsync();

        Assert.False(again.ShouldShowWelcome);
        Assert.False(again.Settings.PreventSleepOnPower);
        Assert.False(sleep.Last); // the persisted choice is applied at start
    }

    private async Task<(TrayViewModel Model, OriginServerHost Host)> OpenAsync(int? port = null)
    {
        var host = new OriginServerHost(State, null, IPAddress.Loopback);
        _hosts.Add(host);
        var chosen = port ?? FreePort();
        // The port is stored in the host's settings before the model is built over it.
        await host.Host.UpdateSettingsAsync(s => s with { Port = chosen });
        // The clock reads _now on every call, so tests can set and clear it at any time.
        var model = new TrayViewModel(host, new TraySettingsStore(State), new FakeAutoStart(), new FakeSleep(),
            () => _now ?? DateTimeOffset.Now);
        return (model, host);
    }

    private async Task<(TrayViewModel Model, OriginServerHost Host)> RunningAsync()
    {
        var (model, host) = await OpenAsync();
        Assert.Empty(await model.CompleteFolderStepAsync([Docs]));
        Assert.Equal(OriginRunState.Running, host.State);
        return (model, host);
    }

    /// <summary>
    /// Lets the system pick a free loopback port, then releases it and returns the number.
    /// </summary>
    private static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    /// <summary>
    /// Returns the first value that passes done, or a final read after about 30 s, so the caller's
    /// assertions report the last value seen.
    /// </summary>
    private static async Task<T> UntilAsync<T>(Func<T> read, Func<T, bool> done)
    {
        for (var i = 0; i < 300; i++)
        {
            var value = read();
            if (done(value))
            {
                return value;
            }
            await Task.Delay(100);
        }
        return read();
    }

    /// <summary>
    /// Keeps the enabled flag in memory only and never reports a Task Manager disable.
    /// </summary>
    private sealed class FakeAutoStart : IAutoStart
    {
        public bool IsEnabled { get; private set; }
        public bool DisabledInTaskManager => false;
        public void SetEnabled(bool enabled) => IsEnabled = enabled;
    }

    /// <summary>
    /// Last stays null until Update is called and then holds the latest value.
    /// </summary>
    private sealed class FakeSleep : ISleepGuard
    {
        public bool? Last { get; private set; }
        public void Update(bool enabled) => Last = enabled;
    }
}
