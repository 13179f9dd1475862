using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelneVel.Tray.Core;

/// <summary>
/// Tray preferences that must survive process restarts. This lives outside the origin database because it is a UI choice for this one computer,
/// not data about this computer's identity or an origin.
/// </summary>
public sealed record TraySettings
{
    /// <summary>True after the person finishes the first-run flow. Missing settings mean this has never completed.</summary>
    public bool WelcomeCompleted { get; init; }

    /// <summary>On by default because a computer that shares and then sleeps quietly stops being reachable.</summary>
    public bool PreventSleepOnPower { get; init; } = true;
}

/// <summary>
/// Atomic JSON persistence for the tray settings. A corrupt or unreadable file is not an error: the worst outcome of forgetting these choices is
/// seeing the welcome screen again, so a broken file yields defaults rather than a broken tray.
/// </summary>
public sealed class TraySettingsStore
{
    public const string FileName = "tray-settings.json";

    /// <summary>Camel names and indentation so the file is pleasant to read by hand.</summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never
    };

    private readonly string directory;

    public TraySettingsStore(string directory) => this.directory = directory;

    public string Path => System.IO.Path.Combine(directory, FileName);

    /// <summary>Loads the settings, returning defaults when the file is absent or cannot be parsed.</summary>
    public TraySettings Load()
    {
        try
        {
            if (!File.Exists(Path))
            {
                return new TraySettings();
            }

            // Properties absent from the file keep their initializer values, so an older file
            // without preventSleepOnPower still loads it as true.
            var loaded = JsonSerializer.Deserialize<TraySettings>(File.ReadAllBytes(Path), Json);
            // A file holding only the JSON literal null deserializes to null rather than throwing,
            // so it also falls back to defaults.
            return loaded ?? new TraySettings();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return new TraySettings();
        }
    }

    /// <summary>Writes the settings under a temporary name, then renames, so a crash can never leave a truncated settings file behind.</summary>
    public void Save(TraySettings settings)
    {
        // Lets the very first save succeed; does nothing when the directory exists.
        Directory.CreateDirectory(directory);
        // The random suffix keeps two concurrent saves from sharing a temporary file, and keeping
        // it beside the target keeps the move on one volume.
        var temporary = Path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(settings, Json));
        // Overwrite is needed because every save after the first finds the target already present.
        File.Move(temporary, Path, overwrite: true);
    }
}
