/*
 * Builds the three suggested folders to share, which are Documents, Desktop and Downloads, each
 * with its resolved path, whether it exists right now, and whether it starts ticked.
 */
namespace VelneVel.Tray.Core;

public static class DefaultFolders
{
    public static IReadOnlyList<FolderChoice> Choices(
        Func<string, bool>? exists = null,
        string? downloadsPath = null)
    {
        // Both parameters can be injected. A null exists falls back to Directory.Exists, and a
        // null or empty downloadsPath falls back to profile\Downloads.
        exists ??= Directory.Exists;
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

        // GetFolderPath returns an empty string when the folder is not defined, so the profile
        // subfolder is used instead.
        if (string.IsNullOrEmpty(documents))
        {
            documents = System.IO.Path.Combine(profile, "Documents");
        }
        if (string.IsNullOrEmpty(desktop))
        {
            desktop = System.IO.Path.Combine(profile, "Desktop");
        }
        var downloads = string.IsNullOrEmpty(downloadsPath)
            ? System.IO.Path.Combine(profile, "Downloads")
            : downloadsPath;

        // Only Documents is ticked by default. Existence is probed once while the list is built,
        // so it goes stale if folders change later.
        return
        [
            new FolderChoice(Strings.FolderDocuments, documents, exists(documents), true),
            new FolderChoice(Strings.FolderDesktop, desktop, exists(desktop), false),
            new FolderChoice(Strings.FolderDownloads, downloads, exists(downloads), false),
        ];
    }
}
