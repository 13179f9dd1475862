/*
 * Wraps an Origin host for the tray UI. It tracks a run state, a failure kind and a detail
 * message, and re-raises the inner host's Changed event as its own. StartAsync refuses to start
 * when no shared folder exists. Otherwise it starts the inner host on a thread-pool task and maps
 * failures to a kind, with address-in-use picked out separately. SetFoldersAsync stops the host,
 * stores the new folder list and restarts. Timestamps from the inner host are Unix seconds and are
 * converted to DateTimeOffset.
 */
using System.Net.Sockets;
using VelneVel.Origin;

namespace VelneVel.Tray.Core;

/// VelneVel.Origin 호스트의 UI 측 표현. 원본 호스트를 감싸 실행 상태, 실패 사유,
/// 페어링 초대장과 연결된 기기 목록을 화면에 넘겨 준다.
///
/// 원본 서버 시작은 백그라운드 스레드에서 돌린다.
public sealed class OriginServerHost : IOriginHost, IAsyncDisposable
{
    private readonly VelneVel.Origin.OriginHost _host;

    public OriginServerHost(
        string? stateDirectory = null,
        Action<string>? log = null,
        System.Net.IPAddress? bind = null)
    {
        _host = new VelneVel.Origin.OriginHost(stateDirectory, log, bind);
        // Inner notifications are forwarded with this wrapper as sender. Set also raises Changed,
        // so subscribers can see both kinds of event.
        _host.Changed += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
    }

    public VelneVel.Origin.OriginHost Host => _host;

    public OriginRunState State { get; private set; }
    public OriginFailure Failure { get; private set; }
    public string? FailureDetail { get; private set; }

    /// <summary>
    /// Prefers the port from live status and falls back to the configured port when Status()
    /// returns null.
    /// </summary>
    public int Port => _host.Status()?.Port ?? _host.Settings.Port;
    /// <summary>
    /// Stays null until the index reports ready.
    /// </summary>
    public long? ItemCount => _host.Status() is { IndexReady: true } status ? status.ItemCount : null;
    public IReadOnlyList<string> Folders => _host.Settings.Folders;

    public event EventHandler? Changed;

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        // 살아 있는 폴더가 하나도 없으면 연결을 받지 않는다.
        if (!Folders.Any(Directory.Exists))
        {
            // The host is stopped even if it is not running, so an earlier instance goes down once
            // every folder has vanished.
            await _host.StopAsync();
            // An empty list counts as a plain stop. A non-empty list of folders that are all
            // missing is reported as NoFolder.
            if (Folders.Count == 0)
            {
                Set(OriginRunState.Stopped, OriginFailure.None, null);
            }
            else
            {
                Set(OriginRunState.Failed, OriginFailure.NoFolder, null);
            }
            return;
        }

        // Starting is published before the await so the UI can show progress.
        Set(OriginRunState.Starting, OriginFailure.None, null);
        try
        {
            // Cancellation is not caught here and propagates to the caller.
            await Task.Run(() => _host.StartAsync(cancellationToken), cancellationToken);
            Set(OriginRunState.Running, OriginFailure.None, null);
        }
        catch (Exception ex) when (IsAddressInUse(ex))
        {
            // 포트가 이미 쓰이고 있으면 실패를 삼키지 않고 사용자에게 보일 사유로 올린다.
            Set(OriginRunState.Failed, OriginFailure.PortInUse, ex.Message);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Set(OriginRunState.Failed, OriginFailure.Other, ex.Message);
        }
    }

    /// 공유 폴더 집합을 바꾸고, 서버를 내린 뒤 다시 시작한다.
    public async Task SetFoldersAsync(IReadOnlyList<string> folders, CancellationToken cancellationToken = default)
    {
        // The host is stopped first and the folder list is copied into the settings. StartAsync
        // then re-checks that the folders exist and sets State.
        await _host.StopAsync();
        await _host.UpdateSettingsAsync(
            s => s with { Folders = folders.ToList() },
            cancellationToken);
        await StartAsync(cancellationToken);
    }

    public async Task StopAsync()
    {
        await _host.StopAsync();
        Set(OriginRunState.Stopped, OriginFailure.None, null);
    }

    public OriginInvite CreateInvite()
    {
        var issued = _host.CreatePairingInvite();
        // ExpiresAtUnix is in seconds.
        return new OriginInvite(issued.InviteID, issued.QrText, DateTimeOffset.FromUnixTimeSeconds(issued.ExpiresAtUnix));
    }

    public OriginDevice? PairedWith(string inviteID)
    {
        var id = _host.PairedDevice(inviteID);
        // Returns null when the invite has no paired device yet, or when that device is no longer
        // in the current list.
        return id is null ? null : Devices().FirstOrDefault(d => d.DeviceID == id);
    }

    public IReadOnlyList<OriginDevice> Devices() =>
        _host.Devices().Select(d => new OriginDevice(d.DeviceID, d.DisplayName, d.Platform,
            DateTimeOffset.FromUnixTimeSeconds(d.PairedAt))).ToList();

    public bool Disconnect(string deviceID) => _host.RemoveDevice(deviceID);

    public ValueTask DisposeAsync() => _host.DisposeAsync();

    /// <summary>
    /// All three fields are replaced together, so the detail is cleared on every transition that is
    /// not a failure.
    /// </summary>
    private void Set(OriginRunState state, OriginFailure failure, string? detail)
    {
        State = state;
        Failure = failure;
        FailureDetail = detail;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private static bool IsAddressInUse(Exception ex)
    {
        // Walks the InnerException chain. For example, an IOException wrapping a SocketException
        // with AddressAlreadyInUse matches on the second step.
        for (var e = ex; e is not null; e = e.InnerException)
        {
            if (e is SocketException { SocketErrorCode: SocketError.AddressAlreadyInUse })
            {
                return true;
            }
            if (e is IOException && e.Message.Contains("address already in use", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }
}
