/*
 * Checks a candidate folder before it is shared. Check normalizes it, then rejects a missing
 * folder, a drive root and any overlap with folders already shared. All comparisons ignore case.
 * DisplayName gives a short label.
 */
namespace VelneVel.Tray.Core;

public static class FolderRules
{
    /// <summary>
    /// Resolves the path to an absolute one with no trailing separator, so "C:\docs\" and "C:\docs"
    /// compare equal. A relative path resolves against the current directory.
    /// </summary>
    public static string Normalize(string path) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    public static FolderCheck Check(
        string candidate,
        IEnumerable<string> shared,
        Func<string, bool>? exists = null)
    {
        exists ??= Directory.Exists;
        var full = Normalize(candidate);

        if (!exists(full))
        {
            return FolderCheck.NotFound;
        }
        // The root goes through the same normalization as the full path, so a candidate such as
        // C:\ equals its own root and is rejected.
        var root = Path.GetPathRoot(full);
        if (root is not null && string.Equals(Normalize(root), full, StringComparison.OrdinalIgnoreCase))
        {
            return FolderCheck.DriveRoot;
        }

        // The first shared entry that overlaps decides the result, so the order of the list
        // matters when several overlap. An empty list yields Ok.
        foreach (var existing in shared.Select(Normalize))
        {
            if (string.Equals(existing, full, StringComparison.OrdinalIgnoreCase))
            {
                return FolderCheck.AlreadyShared;
            }
            if (IsInside(full, existing))
            {
                return FolderCheck.InsideShared;
            }
            if (IsInside(existing, full))
            {
                return FolderCheck.ContainsShared;
            }
        }
        return FolderCheck.Ok;
    }

    public static string DisplayName(string path)
    {
        var normalized = Normalize(path);
        var name = Path.GetFileName(normalized);
        // A drive root has no last segment, so the caller's original string is returned unchanged.
        return string.IsNullOrEmpty(name) ? path : name;
    }

    /// 자식이 부모 안에 정확히 경계를 두고 있는지(= "docs2" 가 "docs" 와 섞이지 않게)
    /// 디렉터리 구분자 한 칸을 경계로 판단한다.
    private static bool IsInside(string child, string parent) =>
        child.Length > parent.Length + 1
        && child.StartsWith(parent, StringComparison.OrdinalIgnoreCase)
        && (child[parent.Length] == Path.DirectorySeparatorChar
            || child[parent.Length] == Path.AltDirectorySeparatorChar);
}
