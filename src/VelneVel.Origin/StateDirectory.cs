namespace VelneVel.Origin;

/// <summary>The origin's state folder (identity, devices, settings, relay
/// tokens). Files written here are owner-only where not Windows.</summary>
public sealed class StateDirectory
{
    const UnixFileMode OwnerDirectory = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
    const UnixFileMode OwnerFile = UnixFileMode.UserRead | UnixFileMode.UserWrite;

    public StateDirectory(string path)
    {
        Path = System.IO.Path.GetFullPath(path);
        // The Unix mode applies to a folder this call creates.
        if (OperatingSystem.IsWindows()) Directory.CreateDirectory(Path);
        else Directory.CreateDirectory(Path, OwnerDirectory);
    }

    public string Path { get; }

    /// <summary>Full path of a file in the state folder.</summary>
    public string File(string name) => System.IO.Path.Combine(Path, name);

    /// <summary>Writes a temporary file, then renames it over the target, so a
    /// crash never leaves a truncated file behind.</summary>
    public void WriteAtomic(string name, byte[] bytes)
    {
        string target = File(name);
        // A GUID-named temporary file in the same folder keeps concurrent writers apart and keeps
        // the rename on one file system.
        string temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // CreateNew fails instead of writing into a file that already exists.
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        // Set at creation, so the file is never open to others, even before the rename.
        if (!OperatingSystem.IsWindows()) options.UnixCreateMode = OwnerFile;
        try
        {
            using (var stream = new FileStream(temporary, options))
            {
                stream.Write(bytes);
                // Flushed to disk before the rename, so after a crash the renamed file never lacks
                // its bytes.
                stream.Flush(flushToDisk: true);
            }
            System.IO.File.Move(temporary, target, overwrite: true);
        }
        catch
        {
            // Removes the temporary file; File.Delete ignores a missing one. The target keeps its
            // previous contents.
            System.IO.File.Delete(temporary);
            throw;
        }
    }

    /// <summary>The per-user local application data folder, then VelneVel.</summary>
    public static string DefaultPath() => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelneVel");
}
