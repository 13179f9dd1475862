namespace VelneVel.Tray.Core;

/// <summary>Where the tray's wait for an Android installer has got to. Shown above the code, in
/// words, because the code itself never changes: only what has happened since.</summary>
public enum PairingPhase
{
    /// <summary>The tray is running and the code on the screen is worth scanning.</summary>
    Waiting,
    /// <summary>The installer has answered.</summary>
    Connected,
    /// <summary>The invite ran out.</summary>
    Expired,
    /// <summary>The tray is not running, so no code could be made at all.</summary>
    Unavailable
}

/// <summary>
/// What the tray has to show for pairing: the words behind the wait and the code to show.
/// Kept apart from the window so the UI can be tested without showing one.
/// </summary>
public sealed record PairingView(PairingPhase Phase, string Message, string? QrText);
