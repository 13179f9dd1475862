namespace VelneVel.Tray.Core;

/// <summary>
/// The embedded VelneVel service as the tray sees it: something the tray can start,
/// stop and point at folders.
/// </summary>
public interface IOriginHost : IAsyncDisposable
{
    /// <summary>
    /// Failure and FailureDetail say why, once this reads Failed.
    /// </summary>
    OriginRunState State { get; }

    /// <summary>Why the last start failed, in terms that can become a sentence.</summary>
    OriginFailure Failure { get; }

    /// <summary>What went wrong, beyond Failure. Kept beside it rather than inside it, so telling
    /// two failures apart never depends on comparing message text.</summary>
    string? FailureDetail { get; }

    int Port { get; }

    /// <summary>Null until the first export has finished.</summary>
    long? ItemCount { get; }

    /// <summary>
    /// To add a folder, pass this list plus the new one, because SetFoldersAsync replaces the whole
    /// list.
    /// </summary>
    IReadOnlyList<string> Folders { get; }

    Task StartAsync(CancellationToken cancellationToken = default);

    /// <summary>Replaces the whole list.</summary>
    Task SetFoldersAsync(IReadOnlyList<string> folders, CancellationToken cancellationToken = default);

    Task StopAsync();

    OriginInvite CreateInvite();

    /// <summary>The device that answered <paramref name="inviteID"/>, once it has.</summary>
    OriginDevice? PairedWith(string inviteID);

    IReadOnlyList<OriginDevice> Devices();

    bool Disconnect(string deviceID);

    /// <summary>
    /// Carries no data, so handlers re-read the properties they show.
    /// </summary>
    event EventHandler? Changed;
}
