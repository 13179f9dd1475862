using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace VelneVel.Index;

/// <summary>
/// A key for a file or folder that survives renames and moves on one volume: the volume serial
/// number and file index on Windows, the device and inode elsewhere.
/// </summary>
public static class FileIdentity
{
    /// <summary>
    /// Chosen once per process; IndexOptions takes this as its default FileIdentity.
    /// </summary>
    public static IFileIdentity Current { get; } =
        OperatingSystem.IsWindows() ? new WindowsFileIdentity() : new UnixFileIdentity();

    private sealed class WindowsFileIdentity : IFileIdentity
    {
        private const uint ShareAll = 0x7; // read | write | delete
        private const uint OpenExisting = 3;
        // Backup semantics opens folders too; the reparse point itself, never its target.
        private const uint Flags = 0x02000000 | 0x00200000;

        /// <summary>
        /// Access 0 asks for neither read nor write rights, because the handle only serves the
        /// information query. A missing path or a refused open surfaces as an IOException that
        /// carries the Win32 error as its HResult.
        /// </summary>
        public string FileKey(string path)
        {
            using var handle = CreateFileW(path, 0, ShareAll, IntPtr.Zero, OpenExisting, Flags, IntPtr.Zero);
            if (handle.IsInvalid || !GetFileInformationByHandle(handle, out var info))
                throw new IOException($"no file identity for {path}", Marshal.GetHRForLastWin32Error());
            // Every part is fixed at 8 hex digits, so the joined index can't be misread. Example:
            // serial 0x1a2b3c4d, high 0x1, low 0xabcd give "1a2b3c4d-000000010000abcd".
            return string.Create(CultureInfo.InvariantCulture,
                $"{info.VolumeSerialNumber:x8}-{info.FileIndexHigh:x8}{info.FileIndexLow:x8}");
        }

        // FILETIMEs are two DWORDs: 4-byte packing keeps the native layout (52 bytes).
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct ByHandleFileInformation
        {
            /// <summary>
            /// Field order and widths must match BY_HANDLE_FILE_INFORMATION. The three times are
            /// never read here; they only hold their place in the layout.
            /// </summary>
            public uint FileAttributes;
            public long CreationTime, LastAccessTime, LastWriteTime;
            public uint VolumeSerialNumber, FileSizeHigh, FileSizeLow, NumberOfLinks, FileIndexHigh, FileIndexLow;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security,
            uint creation, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(SafeFileHandle handle, out ByHandleFileInformation info);
    }

    private sealed class UnixFileIdentity : IFileIdentity
    {
        public string FileKey(string path)
        {
            // struct stat starts with st_dev and has st_ino at offset 8 on Linux (x64, arm64) and on macOS
            // with 64-bit inodes (arm64; its st_dev is 32 bits); 256 bytes hold the whole struct on each.
            var buffer = new byte[256];
            // stat follows a final symbolic link, so a link path yields its target's identity.
            if (stat(path, buffer) != 0)
                throw new IOException($"no file identity for {path}: errno {Marshal.GetLastPInvokeError()}");
            // st_dev is 32 bits on macOS, so reading 64 bits there would pull in the next field.
            var device = OperatingSystem.IsMacOS() ? BitConverter.ToUInt32(buffer, 0) : BitConverter.ToUInt64(buffer, 0);
            var inode = BitConverter.ToUInt64(buffer, 8);
            // Unpadded hex: device 0x803 and inode 0x1f4 give "803-1f4".
            return string.Create(CultureInfo.InvariantCulture, $"{device:x}-{inode:x}");
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int stat(string path, [In, Out] byte[] buffer);
    }
}
