using System.Globalization;
using System.Runtime.InteropServices;

namespace VelneVel.Origin;

/// <summary>
/// Disposal on deletion (spec 012). The default is a portable trash folder under the data root; on Windows the
/// Recycle Bin is used instead. The backend is chosen once, when the origin starts.
/// </summary>
public interface IOriginTrash
{
    public const string Trashed = "trashed";
    public const string Removed = "removed";

    /// <summary>
    /// Returns Trashed when the path can be recovered, and Removed when it was deleted for good.
    /// </summary>
    public string Dispose(string path, string rootPath);

    public static IOriginTrash Current { get; } =
        OperatingSystem.IsWindows() ? new WindowsRecycleBin() : new PortableTrash();
}

/// <summary>
/// The portable backend (spec 012): the chosen path keeps its name and children under a generated folder
/// inside the .trash folder at the data root.
/// </summary>
public sealed class PortableTrash : IOriginTrash
{
    public const string FolderName = ".trash";

    public string Dispose(string path, string rootPath)
    {
        // A UTC timestamp plus eight hex characters of a GUID, so two disposals of same-named
        // paths in the same second still land in separate folders.
        var location = Path.Combine(
            rootPath, FolderName,
            DateTimeOffset.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture)
            + "-" + Guid.NewGuid().ToString("N")[..8]);
        // Created first because neither move creates missing parent directories.
        Directory.CreateDirectory(location);

        var destination = Path.Combine(location, Path.GetFileName(path));
        // Checked first because File.Move cannot move a directory.
        if (Directory.Exists(path)) Directory.Move(path, destination);
        else File.Move(path, destination);
        return IOriginTrash.Trashed;
    }
}

/// <summary>
/// The Windows backend (spec 012): the Recycle Bin of the drive the target lives on. Used only when the target
/// is on a fixed drive; everywhere else the target is deleted permanently. Shell paths cap at 260 characters
/// including the terminator; a longer path falls back to a permanent delete with a log line.
/// </summary>
public sealed partial class WindowsRecycleBin(Action<string>? log = null) : IOriginTrash
{
    /// <summary>
    /// 260 minus the terminator: a full path of 259 characters still fits, 260 does not.
    /// </summary>
    public const int MaxShellPathLength = 259;

    private const uint FoDelete = 3;                                 // SHFILEOPSTRUCTW.wFunc
    private const ushort FofSilent = 0x0004;                         // no progress dialog
    private const ushort FofNoConfirmation = 0x0010;                 // no "are you sure" prompts
    private const ushort FofAllowUndo = 0x0040;                      // the actual point of the exercise
    private const ushort FofNoErrorUI = 0x0400;                      // failures surface as the return value, not a dialog

    public string Dispose(string path, string rootPath)
    {
        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full);

        // Only a fixed local drive gets the Recycle Bin; every other drive, or a path without a root, is
        // deleted permanently.
        if (root is null || new DriveInfo(root).DriveType != DriveType.Fixed)
            return DeletePermanently(full);

        if (full.Length > MaxShellPathLength)
        {
            log?.Invoke($"trash: path of {full.Length} characters is too long for the Recycle Bin; deleted permanently");
            return DeletePermanently(full);
        }

        // SHFILEOPSTRUCT.pFrom is a double-null-terminated list of paths; one path, two terminators.
        var from = Marshal.StringToHGlobalUni(full + "\0");
        try
        {
            var op = new ShFileOpStruct
            {
                Func = FoDelete,
                From = from,
                Flags = FofAllowUndo | FofNoConfirmation | FofSilent | FofNoErrorUI,
            };

            var rc = SHFileOperation(ref op);
            // A zero return code alone is not enough; an aborted operation also counts as a
            // failure.
            if (rc != 0 || op.AnyOperationsAborted != 0)
                throw new IOException($"SHFileOperation failed ({rc})",
                    rc is > 0 and < 0x10000 ? unchecked((int)(0x80070000u | (uint)rc)) : 0);
        }
        finally
        {
            Marshal.FreeHGlobal(from);
        }

        return IOriginTrash.Trashed;
    }

    private static string DeletePermanently(string full)
    {
        if (Directory.Exists(full)) Directory.Delete(full, recursive: true);
        else File.Delete(full);
        return IOriginTrash.Removed;
    }

    /// <summary>
    /// Field order must match SHFILEOPSTRUCTW exactly, since the struct is passed by reference to
    /// native code.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShFileOpStruct
    {
        public nint Hwnd;
        public uint Func;
        public nint From;
        public nint To;
        public ushort Flags;
        public int AnyOperationsAborted;
        public nint NameMappings;
        public nint ProgressTitle;
    }

    [LibraryImport("shell32.dll", EntryPoint = "SHFileOperationW")]
    private static partial int SHFileOperation(ref ShFileOpStruct operation);
}
