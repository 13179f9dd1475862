/*
 * Immutable entry for one suggested folder, holding its label, path, existence and default tick.
 */
namespace VelneVel.Tray.Core;

public sealed record FolderChoice(string Label, string Path, bool Exists, bool CheckedByDefault);
