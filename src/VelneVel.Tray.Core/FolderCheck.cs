namespace VelneVel.Tray.Core;

/// <summary>The outcome of checking a folder before it is shared.</summary>
public enum FolderCheck
{
    /// <summary>
    /// Zero, so an unset FolderCheck reads as passing.
    /// </summary>
    Ok = 0,
    NotFound = 1,
    DriveRoot = 2,
    AlreadyShared = 3,
    InsideShared = 4,
    ContainsShared = 5
}
