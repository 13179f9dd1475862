using VelneVel.Protocol.V3;

namespace VelneVel.Index;

public sealed partial class ItemIndex
{
    private static readonly EnumerationOptions OneLevel = new()
    {
        RecurseSubdirectories = false,
        IgnoreInaccessible = true,
        // Links and reparse points are never followed or served.
        AttributesToSkip = FileAttributes.ReparsePoint,
    };

    /// <summary>
    /// The entries of one folder that the index can serve: no links or reparse points, only names
    /// the naming rules accept. A folder that can't be read yields nothing.
    /// </summary>
    private List<DiskEntry> ListDirectory(string path)
    {
        var entries = new List<DiskEntry>();
        try
        {
            // If a folder vanishes or becomes unreadable partway through enumeration, all of its
            // entries are dropped, even those already listed.
            foreach (var info in new DirectoryInfo(path).EnumerateFileSystemInfos("*", OneLevel))
            {
                var kind = info is DirectoryInfo ? V3ItemKind.Folder : V3ItemKind.File;
                // An entry the rules reject is treated as absent from disk, so a rescan removes
                // any row it had.
                if (WindowsNameRules.Problem(Options.NameRules, info.Name, kind) is not null) continue;

                string? fileKey;
                // Without a key, an entry can only be matched by name under the same parent, and
                // never as a move.
                try { fileKey = Options.FileIdentity.FileKey(info.FullName); }
                catch (IOException) { fileKey = null; }
                catch (UnauthorizedAccessException) { fileKey = null; }

                entries.Add(new DiskEntry(info.Name, kind, info is FileInfo file ? file.Length : 0,
                    new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero).ToUnixTimeSeconds(),
                    fileKey, info.FullName));
            }
        }
        catch (IOException) { return []; }
        catch (UnauthorizedAccessException) { return []; }

        return entries;
    }
}
