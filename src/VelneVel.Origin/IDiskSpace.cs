namespace VelneVel.Origin;

/// <summary>
/// Free space on the volume of a path (spec 012), resolved to the volume's root directory: disk quota is a
/// capability of the volume, not of the path. Best effort: null when it cannot be read.
/// </summary>
public interface IDiskSpace
{
    long? FreeBytes(string path);

    public static IDiskSpace Current { get; } = new DriveDiskSpace();
}

public sealed class DriveDiskSpace : IDiskSpace
{
    public long? FreeBytes(string path)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            // AvailableFreeSpace is the space open to the current user, so a disk quota shows up
            // here rather than the volume's raw free space.
            return root is null ? null : new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Null means the space is unknown, not zero.
            return null;
        }
    }
}
