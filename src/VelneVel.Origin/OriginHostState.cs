/*
 * Keeps one OriginServer running at a time over the folders in a persisted settings file. Start,
 * stop, settings updates and disposal all pass through a single semaphore. Settings are read from
 * the state directory at construction and rewritten atomically on every update. If the host was
 * running, an update restarts it through StartAsync so the new settings take effect. Device
 * listing and revocation use the running server's registry, or a registry opened on the state
 * directory while stopped.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using VelneVel.Index;
using VelneVel.Protocol;
using VelneVel.Protocol.Crypto;
using VelneVel.Protocol.Json;
using VelneVel.Protocol.Pairing;

namespace VelneVel.Origin;

/// <summary>
/// Origin サーバの起動・停止と設定の保存をまとめる共有状態。
/// 直近の起動エラーは <see cref="LastStartError"/> に残す。
/// </summary>
public sealed class OriginHost : IAsyncDisposable
{
    public const string SettingsFileName = "settings.json";

    readonly StateDirectory _state;
    readonly Action<string>? _log;
    readonly IPAddress _bind;

    /// <summary>
    /// Null means stopped; IsRunning and Server read this field without taking the gate.
    /// </summary>
    OriginServer? _server;
    /// <summary>
    /// Registry opened on the state directory while no server runs; cleared after a successful
    /// start so later calls go to the server's registry.
    /// </summary>
    DeviceRegistry? _offlineRegistry;
    readonly SemaphoreSlim _gate = new(1, 1);

    public OriginHost(string? stateDirectory = null, Action<string>? log = null,
                      IPAddress? bind = null)
    {
        _state = new StateDirectory(stateDirectory ?? VelneVel.Origin.StateDirectory.DefaultPath());
        _log = log;
        _bind = bind ?? IPAddress.Any;
        // A missing settings file yields default settings rather than an error.
        string f = _state.File(SettingsFileName);
        Settings = File.Exists(f)
            ? OriginHostSettings.FromJson(JsonRead.Object(JsonRead.Parse(File.ReadAllBytes(f))))
            : new OriginHostSettings();
    }

    public string StateDirectory => _state.Path;

    /// <summary>現在の設定。`UpdateSettingsAsync` で差し替える。</summary>
    public OriginHostSettings Settings { get; private set; }

    public OriginServer? Server => _server;

    public bool IsRunning => _server is not null;

    /// <summary>直近の起動エラー。</summary>
    public Exception? LastStartError { get; private set; }

    public event EventHandler? Changed;

    /// <exception cref="InvalidOperationException">提供先がひとつも無い時。</exception>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Any running server is stopped first, so calling StartAsync while running restarts
            // it.
            await StopLockedAsync();
            // Folders missing on disk are skipped silently. The throw for none remaining sits
            // outside the inner try, so it does not set LastStartError.
            var roots = Settings.Folders.Where(Directory.Exists).ToList();
            if (roots.Count == 0)
                throw new InvalidOperationException("no folder to serve");

            try
            {
                // Relay and UPnP option objects are built only when enabled in settings, otherwise
                // null.
                _server = await OriginServer.StartAsync(new OriginOptions
                {
                    Roots = roots.Select(f => new IndexRoot(f)).ToList(),
                    StateDirectory = _state.Path,
                    Port = Settings.Port,
                    Bind = _bind,
                    DisplayName = Settings.DisplayName,
                    PublicEndpoints = Settings.PublicEndpoints,
                    Log = _log,
                    Relay = Settings.RelayEnabled ? new OriginRelayOptions { RelayUrl = new Uri(Settings.RelayUrl!) } : null,
                    Upnp = Settings.UpnpEnabled ? new OriginUpnpOptions() : null,
                }, cancellationToken);
                _offlineRegistry = null;
                LastStartError = null;
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // Every failure except cancellation is recorded before rethrowing; a cancelled
                // start leaves LastStartError as it was.
                LastStartError = e;
                throw;
            }
        }
        finally
        {
            _gate.Release();
            // Fires after the gate is released, on success and failure alike, so handlers may call
            // back into gated methods without blocking on the semaphore.
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    public async Task StopAsync()
    {
        await _gate.WaitAsync();
        try { await StopLockedAsync(); }
        finally { _gate.Release(); Changed?.Invoke(this, EventArgs.Empty); }
    }

    public OriginStatus? Status() => _server?.Status();

    /// <summary>
    /// Throws InvalidOperationException when no server is running.
    /// </summary>
    public IssuedInvitation CreatePairingInvite() =>
        (_server ?? throw new InvalidOperationException("the origin is not running")).IssueInvitation();

    /// <summary>
    /// Returns null while stopped.
    /// </summary>
    public string? PairedDevice(string inviteID) => _server?.Pairing.PairedDevice(inviteID);

    /// <summary>提供先を足す（すでに在れば何もしない）。パスは正規化して持つ。</summary>
    public async Task<bool> AddFolderAsync(string path, CancellationToken cancellationToken = default)
    {
        var full = Path.GetFullPath(path);
        if (!Directory.Exists(full))
            throw new DirectoryNotFoundException(full);
        // Compared with SamePath, so "/data/" and "/data" count as the same folder. On Windows and
        // macOS, differences in case also count as the same folder.
        if (Settings.Folders.Any(f => SamePath(f, full)))
            return false;
        await UpdateSettingsAsync(s => s with
        {
            Folders = [.. s.Folders, full],
        }, cancellationToken);
        return true;
    }

    /// <summary>返すのは実際に外れたかどうか。</summary>
    public async Task<bool> RemoveFolderAsync(string path, CancellationToken cancellationToken = default)
    {
        var full = Path.GetFullPath(path);
        if (!Settings.Folders.Any(f => SamePath(f, full)))
            return false;
        await UpdateSettingsAsync(s => s with
        {
            Folders = [.. s.Folders.Where(f => !SamePath(f, full))],
        }, cancellationToken);
        return true;
    }

    public async Task UpdateSettingsAsync(Func<OriginHostSettings, OriginHostSettings> change,
                                          CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        bool wasRunning;
        try
        {
            // The delegate runs while holding the gate; calling another gated method of this host
            // from it would wait forever, since the semaphore is not reentrant.
            Settings = change(Settings);
            // Saved before any restart, so the new settings persist even if the restart then
            // fails.
            _state.WriteAtomic(SettingsFileName,
                JsonWriter.Write(Settings.ToJson()));
            // 提供先がゼロになったら止める（Start は提供先ゼロで投げるので、
            // 動いたままにはしない）
            wasRunning = _server is not null;
            if (wasRunning && !Settings.Folders.Any(Directory.Exists))
            {
                await StopLockedAsync();
                wasRunning = false;
            }
        }
        finally { _gate.Release(); }
        // StartAsync takes the gate itself, so it must run after the release. It also raises
        // Changed, which is why only the other branch raises it here.
        if (wasRunning)
            await StartAsync(cancellationToken);
        else
            Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>元帳には失効も残る。返すのは失効していないものだけ。</summary>
    public IReadOnlyList<DeviceRecord> Devices() =>
        [.. Registry().All().Where(d => d.RevokedAt is null)];

    public bool RemoveDevice(string deviceID)
    {
        // Revocation is stamped with the current Unix time in seconds; Changed fires only when
        // Revoke reports a change.
        bool r = Registry().Revoke(deviceID, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        if (r) Changed?.Invoke(this, EventArgs.Empty);
        return r;
    }

    public async ValueTask DisposeAsync()
    {
        await _gate.WaitAsync();
        try { await StopLockedAsync(); }
        finally { _gate.Release(); }
        // After this, any gated call throws ObjectDisposedException from the semaphore.
        _gate.Dispose();
    }

    DeviceRegistry Registry() => _server?.Registry
        ?? (_offlineRegistry ??= new DeviceRegistry(_state));

    async Task StopLockedAsync()
    {
        // Caller must hold the gate. The field is cleared before awaiting disposal, so IsRunning
        // reads false while the old server is still shutting down.
        var s = _server;
        if (s is null) return;
        _server = null;
        await s.DisposeAsync();
    }

    /// <summary>
    /// Example: on Windows "C:\Data\" and "c:\data" match; on Linux "/data" and "/Data" do not.
    /// </summary>
    static bool SamePath(string a, string b) =>
        string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar),
                      Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar),
                      OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
                          ? StringComparison.OrdinalIgnoreCase
                          : StringComparison.Ordinal);
}
