using System.Net;
using VelneVel.Index;

namespace VelneVel.Origin;

/// <summary>Origin サーバの起動設定。</summary>
public sealed record OriginOptions
{
    /// <summary>公開する提供先</summary>
    public required IReadOnlyList<IndexRoot> Roots { get; init; }

    /// <summary>状態を置くディレクトリ</summary>
    public required string StateDirectory { get; init; }

    /// <summary>待受ポート</summary>
    public int Port { get; init; } = 18784;

    /// <summary>待受アドレス。既定は <see cref="IPAddress.Any"/>。</summary>
    public IPAddress Bind { get; init; } = IPAddress.Any;

    /// <summary>UI と invite に出す表示名（未指定はホスト名）</summary>
    public string? DisplayName { get; init; }

    /// <summary>固定の公開接続先</summary>
    public IReadOnlyList<string> PublicEndpoints { get; init; } = [];

    /// <summary>提供先のファイル変更を watcher で拾う。既定 true。</summary>
    public bool Watch { get; init; } = true;

    /// <summary>再走査の間隔。</summary>
    public TimeSpan RescanPeriod { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>ログの行き先（null で捨てる）</summary>
    public Action<string>? Log { get; init; }

    /// <summary>リレー経由の接続設定（null で使わない）</summary>
    public OriginRelayOptions? Relay { get; init; }

    /// <summary>ルータのポート開放（null で使わない）</summary>
    public OriginUpnpOptions? Upnp { get; init; }

    /// <summary>削除の行き先</summary>
    public IOriginTrash? Trash { get; init; }

    /// <summary>空き容量の照会</summary>
    public IDiskSpace? DiskSpace { get; init; }

    /// <summary>空き容量が少ないとみなす下限（2 GiB）</summary>
    public long DiskLowThresholdBytes { get; init; } = 2L * 1024 * 1024 * 1024;
}
