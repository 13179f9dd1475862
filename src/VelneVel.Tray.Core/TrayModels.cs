using VelneVel.Origin;

namespace VelneVel.Tray.Core;

/// <summary>A single tray notification line: introduces a pairing attempt, announces a result, or surfaces an error.</summary>
public sealed record Notice(string Message, bool IsError);
