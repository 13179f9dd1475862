/*
 * Tests the tray core's rules with no host, using a temporary folder that Dispose deletes. The
 * checks cover the string table, folder checks by path segment, log rollover, auto-start command
 * round trips, the startup-approved flag and settings that cannot be read.
 */
using VelneVel.Tray.Core;

namespace VelneVel.Tests.TrayCore;

/// The tray core's pure rules: text, folder checks, log, auto-start command, settings file.
public sealed class TrayCoreRulesTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("vv-traycore-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void EveryStringKeyResolvesToText()
    {
        foreach (var key in Strings.Keys)
        {
            var text = Strings.Get(key);
            Assert.False(string.IsNullOrWhiteSpace(text), key);
            // Text equal to its own key would mean the lookup fell back to echoing the key.
            Assert.NotEqual(key, text);
            // Formatting with the most arguments any call passes must not throw.
            _ = Strings.Format(key, "a", "b");
        }
        // The formatted port and step numbers must appear in the text.
        Assert.Contains("42", Strings.DetailPortInUse(42));
        Assert.Contains("2", Strings.WelcomeStep(2, 4));
        Assert.Contains("4", Strings.WelcomeStep(2, 4));
    }

    [Theory]
    [InlineData("docs2", FolderCheck.Ok)]          // a shared name as prefix is not "inside"
    [InlineData("docs/", FolderCheck.AlreadyShared)] // a trailing separator names the same folder
    public void FolderCheckUsesWholePathSegments(string candidate, FolderCheck expected)
    {
        Directory.CreateDirectory(Path.Combine(_dir, "docs"));
        Directory.CreateDirectory(Path.Combine(_dir, "docs2"));
        var shared = new[] { Path.Combine(_dir, "docs") };

        // Each candidate is resolved under the temporary folder, next to the shared docs folder.
        Assert.Equal(expected, FolderRules.Check(Path.Combine(_dir, candidate), shared));
    }

    [Fact]
    public void TrayLogRollsOverPastItsSizeKeepingOneOldFile()
    {
        // A 10-byte limit makes the second write roll the first line into tray.1.log, and the
        // third roll the second line over it, so only one old file is kept.
        var log = new TrayLog(Path.Combine(_dir, "logs"), maxBytes: 10);
        log.Write("first line");
        log.Write("second line");
        var old = Path.Combine(_dir, "logs", "tray.1.log");
        Assert.Contains("first line", File.ReadAllText(old));
        Assert.DoesNotContain("first line", File.ReadAllText(log.FilePath));
        Assert.Contains("second line", File.ReadAllText(log.FilePath));

        log.Write("third line");
        Assert.DoesNotContain("first line", File.ReadAllText(old));
        Assert.Contains("second line", File.ReadAllText(old));
        Assert.Contains("third line", File.ReadAllText(log.FilePath));
    }

    [Fact]
    public void AutoStartCommandReadsBackTheExecutableItWrites()
    {
        // The path contains a space, so the round trip must read back a path with a space.
        var exe = @"C:\Program Files\VelneVel\VelneVel.exe";
        var command = AutoStartCommand.For(exe);
        Assert.Contains(AutoStartCommand.BackgroundArgument, command);
        Assert.Equal(exe, AutoStartCommand.ExecutableOf(command));
    }

    /// <summary>
    /// Values written by other tools: a path with an argument, a bare path, an unterminated quote
    /// and blank text; the last two give null.
    /// </summary>
    [Theory]
    [InlineData(@"C:\VelneVel.exe --background", @"C:\VelneVel.exe")]
    [InlineData(@"C:\VelneVel.exe", @"C:\VelneVel.exe")]
    [InlineData("\"C:\\VelneVel.exe", null)] // unterminated quote
    [InlineData("   ", null)]
    public void AutoStartCommandParsesForeignValues(string? value, string? expected) =>
        Assert.Equal(expected, AutoStartCommand.ExecutableOf(value));

    /// <summary>
    /// Only the low bit of the first byte matters: 3 (binary 11) means disabled, 2 (binary 10) does
    /// not, and null is not disabled.
    /// </summary>
    [Theory]
    [InlineData(new byte[] { 3, 0, 0, 0 }, true)]
    [InlineData(new byte[] { 2, 0, 0, 0 }, false)]
    [InlineData(null, false)]
    public void StartupApprovedDisableIsTheLowBit(byte[]? value, bool disabled) =>
        Assert.Equal(disabled, AutoStartCommand.IsApprovedValueDisabled(value));

    /// <summary>
    /// Both truncated JSON and a JSON null fall back to defaults, in which the welcome is not
    /// completed and sleep is prevented on power.
    /// </summary>
    [Theory]
    [InlineData("{ \"welcomeCompleted\": tru")]
    [InlineData("null")]
    public void UnreadableSettingsFileLoadsDefaults(string content)
    {
        var store = new TraySettingsStore(_dir);
        File.WriteAllText(store.Path, content);

        var settings = store.Load();

        Assert.False(settings.WelcomeCompleted);
        Assert.True(settings.PreventSleepOnPower);
    }
}
