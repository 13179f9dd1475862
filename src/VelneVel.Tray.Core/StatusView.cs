namespace VelneVel.Tray.Core;

/// <summary>
/// What the tray menu says at a glance.
/// </summary>
public sealed record StatusView(SharingState State, string Headline, string Detail);
