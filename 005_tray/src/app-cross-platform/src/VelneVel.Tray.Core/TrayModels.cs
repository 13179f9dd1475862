using VelneVel.Origin;

namespace VelneVel.Tray.Core;

/// <summary>A coarse colour-shaped classification of the computer, shown as the headline of the tray menu.</summary>
public enum SharingState
{
    /// <summary>Sharing switch is off or the computer has not finished setting up.</summary>
    NotSetUp,

    /// <summary>Sharing is on but something a person can fix keeps access from working, such as no trusted peer yet.</summary>
    NeedsAttention,

    /// <summary>Sharing is on, the listener is answering, and trusted peers can connect.</summary>
    Healthy,

    /// <summary>Sharing is off, expired, or otherwise refusing every peer; nothing here is being shared.</summary>
    NotReachable
}

/// <summary>One tray folder row: an origin the local account set up, rendered only with its emulated VELNEVEL path.</summary>
public sealed record FolderRow(string Path, string Name, bool Available);

/// <summary>One trusted peer the tray renders, carrying only a protocol identifier and display wording, never its secret.</summary>
public sealed record DeviceRow(string DeviceID, string Name, string Detail);

/// <summary>A single tray notification line: introduces a pairing attempt, announces a result, or surfaces an error.</summary>
public sealed record Notice(string Message, bool IsError);

/// <summary>The pairing step the tray is currently acting as, which the UI shapes around rather than reimplementing the protocol.</summary>
public enum PairingPhase { None, ShowingCode, EnteringPin, Completed, Failed }

/// <summary>What the tray's pairing panel needs to draw: the step in progress, explanatory text, and an optional qr payload to render.</summary>
public sealed record PairingView(PairingPhase Phase, string Message, string? QrText);
