/*
 * Immutable settings and status records: the relay and UPnP option records carry defaults that
 * init-only properties can override, and OriginStatus nests one RelayStatus and one UpnpStatus
 * beside device and index facts.
 */
using System.Net;

namespace VelneVel.Origin;

public sealed record OriginRelayOptions
{
    public const string DefaultRelayUrl = "https://relay.example";

    /// <summary>
    /// Built from DefaultRelayUrl, so the default RelayUrl matches the constant unless an
    /// initializer sets it.
    /// </summary>
    public Uri RelayUrl { get; init; } = new(DefaultRelayUrl);
    public HttpMessageHandler? HttpHandler { get; init; }
    /// <summary>
    /// By default the reconnect delay spans 1 to 60 seconds.
    /// </summary>
    public TimeSpan MinReconnectDelay { get; init; } = TimeSpan.FromSeconds(1);
    public TimeSpan MaxReconnectDelay { get; init; } = TimeSpan.FromSeconds(60);
    public TimeSpan PingInterval { get; init; } = TimeSpan.FromSeconds(25);
    public TimeSpan PongTimeout { get; init; } = TimeSpan.FromSeconds(20);
}

public sealed record OriginUpnpOptions
{
    public TimeSpan FallbackLease { get; init; } = TimeSpan.FromHours(1);
    public int? ExternalPort { get; init; }
    public TimeSpan DiscoveryTimeout { get; init; } = TimeSpan.FromSeconds(3);
    public IPEndPoint? SsdpEndpoint { get; init; }
    public string? InternalClient { get; init; }
}

public sealed record RelayStatus(
    RelayState State,
    string? TunnelID = null,
    string? LastError = null,
    DateTimeOffset? ConnectedSince = null);

/// <summary>
/// Every field but State defaults to null, so a status can be built from State alone.
/// </summary>
public sealed record UpnpStatus(
    UpnpState State,
    string? PublicEndpoint = null,
    string? ExternalAddress = null,
    int? ExternalPort = null,
    DateTimeOffset? LeaseRenewsAt = null,
    string? LastError = null);

public sealed record OriginStatus(
    string DeviceID,
    string DisplayName,
    int Port,
    string CertificateSha256Hex,
    IReadOnlyList<string> Roots,
    bool IndexReady,
    long ItemCount,
    int PairedDeviceCount,
    bool DiskLow,
    RelayStatus Relay,
    UpnpStatus Upnp);
