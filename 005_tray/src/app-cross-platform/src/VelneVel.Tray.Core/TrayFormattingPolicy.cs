namespace VelneVel.Tray.Core;

/// <summary>The single headline the tray menu classes the computer into.</summary>
public sealed record StatusView(SharingState State, string Title, string Detail);
