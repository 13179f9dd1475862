// The tray's own log.

using System;
using System.Globalization;
using System.IO;
using System.Threading;

namespace VelneVel.Tray.Core;

public sealed class TrayLog
{
    private readonly Lock _lock = new();
    /// <summary>
    /// Rotation threshold in bytes, 1 MiB by default. It is checked before appending, so the file
    /// can exceed it by one message.
    /// </summary>
    private readonly long _maxBytes;

    public TrayLog(string directory, long maxBytes = 1_048_576)
    {
        Directory = directory;
        _maxBytes = maxBytes;
    }

    public string Directory { get; }
    public string FilePath => Path.Combine(Directory, "tray.log");

    public void Write(string message)
    {
        // The lock orders writes only among threads that share this instance. Separate instances
        // or processes writing to the same directory are not coordinated.
        lock (_lock)
        {
            try
            {
                System.IO.Directory.CreateDirectory(Directory);
                var file = new FileInfo(FilePath);
                // With the default limit, a 1,048,577-byte file is moved to tray.1.log, replacing
                // any earlier copy, and this message starts a fresh tray.log.
                if (file.Exists && file.Length > _maxBytes)
                {
                    // Keep only one old file.
                    File.Move(FilePath, Path.Combine(Directory, "tray.1.log"), overwrite: true);
                }
                File.AppendAllText(
                    FilePath,
                    DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + message + Environment.NewLine);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Logging must never be able to take the tray down.
            }
        }
    }
}
