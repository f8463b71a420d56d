using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace CallaVia.Studio.Services.ProjectSync.Integration;

/// <summary>
/// The file-system identity of a file (volume and file index on Windows, device and inode on
/// Linux), which survives a rename: a staging file installed by rename keeps its identity, while a
/// file written in its place by someone else gets another.
/// </summary>
internal static partial class ProjectSyncNativeFileIdentity
{
    internal static string Read(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (OperatingSystem.IsWindows())
        {
            using SafeFileHandle handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (!GetFileInformationByHandle(handle, out var info))
                throw new IOException("The file identity cannot be read.", Marshal.GetHRForLastWin32Error());
            return $"win:{info.VolumeSerialNumber:x8}:{((ulong)info.FileIndexHigh << 32) | info.FileIndexLow:x16}";
        }
        if (OperatingSystem.IsLinux())
        {
            Span<byte> buffer = stackalloc byte[256];
            // AT_FDCWD, no flags, STATX_INO.
            if (Statx(-100, path, 0, 0x100, ref MemoryMarshal.GetReference(buffer)) != 0)
                throw new IOException($"The file identity cannot be read (errno {Marshal.GetLastPInvokeError()}).");
            ulong inode = BitConverter.ToUInt64(buffer[32..]);
            uint major = BitConverter.ToUInt32(buffer[136..]), minor = BitConverter.ToUInt32(buffer[140..]);
            return $"unix:{major:x}:{minor:x}:{inode:x}";
        }
        throw new PlatformNotSupportedException("File identities are read on Windows and Linux only.");
    }

    /// <summary>
    /// False when the file is missing, unreadable or another file.
    /// </summary>
    internal static bool Matches(string path, string identity)
    {
        try
        {
            return File.Exists(path) && string.Equals(Read(path), identity, StringComparison.Ordinal);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            return false;
        }
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct ByHandleFileInformation
    {
        public uint FileAttributes;
        public long CreationTime, LastAccessTime, LastWriteTime;
        public uint VolumeSerialNumber, FileSizeHigh, FileSizeLow, NumberOfLinks, FileIndexHigh, FileIndexLow;
    }

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetFileInformationByHandle(SafeFileHandle file, out ByHandleFileInformation information);

    [LibraryImport("libc", EntryPoint = "statx", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static partial int Statx(int directory, string path, int flags, uint mask, ref byte buffer);
}
