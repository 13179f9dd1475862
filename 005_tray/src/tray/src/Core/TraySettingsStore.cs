namespace VelneVel.Tray.Core;

public sealed record TraySettings(int Port, bool PreventSleepOnPower, bool WelcomeCompleted)
{
    public static readonly TraySettings Default =
        new(OriginEngineConstants.DefaultPort, PreventSleepOnPower: true, WelcomeCompleted: false);
}

/// <summary>
/// Persists the few tray-side preferences. Run state and shares live in the origin's own
/// config; this is only the tray shell's memory of how it was last set up.
/// </summary>
public sealed class TraySettingsStore
{
    private readonly string _path;

    public TraySettingsStore(string path) => _path = path;

    public TraySettings Load()
    {
        if (!File.Exists(_path))
        {
            return TraySettings.Default;
        }

        try
        {
            using var stream = File.OpenRead(_path);
            var doc = System.Text.Json.JsonDocument.Parse(stream);
            var root = doc.RootElement;
            return new TraySettings(
                root.TryGetProperty("port", out var port) && port.ValueKind == System.Text.Json.JsonValueKind.Number
                    ? port.GetInt32()
                    : TraySettings.Default.Port,
                root.TryGetProperty("sleepGuard", out var sleep) && sleep.ValueKind is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False
                    ? sleep.GetBoolean()
                    : TraySettings.Default.PreventSleepOnPower,
                // A settings file written before this key existed falls back to the default.
                root.TryGetProperty("welcomeCompleted", out var welcome) && welcome.ValueKind is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False
                    ? welcome.GetBoolean()
                    : TraySettings.Default.WelcomeCompleted);
        }
        catch (Exception ex) when (!(ex is OutOfMemoryException or StackOverflowException or ThreadAbortException))
        {
            return TraySettings.Default;
        }
    }

    public void Save(TraySettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        using var stream = File.Create(_path);
        using var writer = new System.Text.Json.Utf8JsonWriter(stream, new System.Text.Json.JsonWriterOptions { Indented = true });
        writer.WriteStartObject();
        writer.WriteNumber("port", settings.Port);
        writer.WriteBoolean("sleepGuard", settings.PreventSleepOnPower);
        writer.WriteBoolean("welcomeCompleted", settings.WelcomeCompleted);
        writer.WriteEndObject();
    }
}
