/*
 * Confines recording file work to one directory chosen once. Acquire opens it, refusing a reparse
 * point on Windows and a final link on Unix. Every later child operation names one leaf, which
 * ChildPath validates. On Unix the held descriptor is the base for openat, mkdirat, unlinkat and
 * statx, so opens never follow links, and deletes can first check that the entry still has the
 * device and inode of a handle the caller holds. On Windows the same checks run through paths,
 * attributes and file-index snapshots. Each instance owns its descriptor and releases it in
 * Dispose.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// Holds one opened directory and resolves every child by a single leaf name relative to it, so a
/// directory renamed or swapped for a link after acquisition is never followed. On Unix the *at
/// calls go through the held descriptor; Windows resolves leaves under the acquired path.
/// </summary>
internal sealed partial class RecordingDirectoryAuthority : IDisposable
{
    /// <summary>
    /// These errno values are matched against GetLastPInvokeError in Failure and after flock.
    /// </summary>
    private const int ErrorNoEntry = 2;
    private const int ErrorAccess = 13;
    /// <summary>
    /// Linux and macOS number the would-block error differently, so both count as a lock held
    /// elsewhere.
    /// </summary>
    private const int ErrorWouldBlock = 11;
    private const int MacErrorWouldBlock = 35;
    /// <summary>
    /// For flock, an exclusive lock combined with non-blocking, so a contended lock fails at once
    /// instead of waiting.
    /// </summary>
    private const int LockExclusiveNonBlocking = 2 | 4;
    private const uint OwnerOnlyDirectoryMode = 448;
    private const uint OwnerReadWriteMode = 384;
    /// <summary>
    /// These flags are passed to statx: EmptyPath inspects the descriptor itself, SymlinkNoFollow
    /// reports a link rather than its target.
    /// </summary>
    private const int StatxEmptyPath = 0x1000;
    private const int StatxSymlinkNoFollow = 0x100;
    private const uint StatxBasicStats = 0x7ff;
    /// <summary>
    /// Mode is masked to its file-type bits before being compared with the regular-file or
    /// directory type.
    /// </summary>
    private const int FileTypeMask = 0xF000;
    private const int RegularFileType = 0x8000;
    private const int DirectoryFileType = 0x4000;

    /// <summary>
    /// The open flag bits differ between macOS and Linux, so they are chosen once when the type
    /// loads.
    /// </summary>
    private static readonly bool IsMac = OperatingSystem.IsMacOS();
    private static readonly int ReadOnly = 0;
    private static readonly int ReadWrite = 2;
    private static readonly int Create = IsMac ? 0x200 : 0x40;
    private static readonly int Exclusive = IsMac ? 0x800 : 0x80;
    private static readonly int DirectoryOnly = IsMac ? 0x100000 : 0x10000;
    private static readonly int NoFollow = IsMac ? 0x100 : 0x20000;
    private static readonly int CloseOnExec = IsMac ? 0x1000000 : 0x80000;
    /// <summary>
    /// Passed to unlinkat, this flag makes it remove a directory instead of a file entry.
    /// </summary>
    private static readonly int RemoveDirectory = IsMac ? 0x80 : 0x200;

    /// <summary>
    /// Set by Dispose; ChildPath and TryReadNames throw ObjectDisposedException once it is set.
    /// </summary>
    private bool _disposed;

    private RecordingDirectoryAuthority(string directoryPath, SafeFileHandle? directoryHandle)
    {
        DirectoryPath = directoryPath;
        DirectoryHandle = directoryHandle;
    }

    internal string DirectoryPath { get; }

    /// <summary>Null on Windows, where children resolve under <see cref="DirectoryPath"/>.</summary>
    internal SafeFileHandle? DirectoryHandle { get; }

    /// <summary>
    /// Resolves the path against the current directory first, so the held location cannot change
    /// with a later working-directory change. With createIfMissing, the directory is created before
    /// it is checked and opened.
    /// </summary>
    internal static RecordingDirectoryAuthority Acquire(string? path, bool createIfMissing = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var fullPath = Path.GetFullPath(path);
        if (createIfMissing)
            Directory.CreateDirectory(fullPath);
        if (OperatingSystem.IsWindows())
        {
            // Throws if the path does not exist; a plain file or a reparse point is rejected.
            var attributes = File.GetAttributes(fullPath);
            if ((attributes & FileAttributes.Directory) == 0 || (attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException($"'{RecordingPathDisclosure.GetSafeName(fullPath)}' is not a plain directory.");
            return new RecordingDirectoryAuthority(fullPath, null);
        }
        // NoFollow applies to the final component, and DirectoryOnly rejects anything that is not
        // a directory, so a link or a file at this path fails to open.
        var descriptor = open(fullPath, ReadOnly | DirectoryOnly | NoFollow | CloseOnExec);
        if (descriptor < 0)
            throw Failure("Open directory", fullPath, Marshal.GetLastPInvokeError(), directory: true);
        return new RecordingDirectoryAuthority(fullPath, new SafeFileHandle(descriptor, ownsHandle: true));
    }

    internal FileStream OpenRead(string name)
    {
        var childPath = ChildPath(name);
        if (OperatingSystem.IsWindows())
        {
            RejectWindowsReparse(childPath);
            return new FileStream(childPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
        // Mode 0 is passed because this open never creates a file.
        var handle = OpenChildDescriptor(name, ReadOnly | NoFollow | CloseOnExec, 0, "Open file");
        try
        {
            // The open succeeds on a device, a FIFO or a directory too, so the type is checked
            // before any data is read.
            if ((ReadStat(handle).Mode & FileTypeMask) != RegularFileType)
                throw new IOException($"'{RecordingPathDisclosure.GetSafeName(childPath)}' is not a regular file.");
            // A buffer size of 1 turns off FileStream buffering, so reads go straight to the
            // descriptor.
            return new FileStream(handle, FileAccess.Read, 1, isAsync: false);
        }
        catch
        {
            // The descriptor is owned here until the FileStream takes it, so every failure closes
            // it.
            handle.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Opens a file for reading and writing and takes an exclusive lock on it; a lock held through
    /// another open fails with <see cref="RecordingFileLeaseBusyException"/>.
    /// </summary>
    internal FileStream OpenExclusiveFile(string name, FileMode mode)
    {
        var childPath = ChildPath(name);
        if (OperatingSystem.IsWindows())
        {
            RejectWindowsReparse(childPath);
            // The low 16 bits of HResult hold the Win32 error; a sharing or lock violation means
            // another open holds the file.
            try { return new FileStream(childPath, mode, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException exception) when ((exception.HResult & 0xFFFF) is 32 or 33)
            {
                throw new RecordingFileLeaseBusyException();
            }
        }
        // Only the three listed modes map to open flags; any other mode throws before a descriptor
        // is opened. Example: FileMode.CreateNew adds Create and Exclusive, so the open fails if
        // the name already exists.
        var flags = ReadWrite | NoFollow | CloseOnExec | mode switch
        {
            FileMode.CreateNew => Create | Exclusive,
            FileMode.OpenOrCreate => Create,
            FileMode.Open => 0,
            _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "Only CreateNew, OpenOrCreate and Open are supported."),
        };
        // OwnerReadWriteMode takes effect only when this open creates the file.
        var handle = OpenChildDescriptor(name, flags, OwnerReadWriteMode, "Open exclusive file");
        try
        {
            if ((ReadStat(handle).Mode & FileTypeMask) != RegularFileType)
                throw new IOException($"'{RecordingPathDisclosure.GetSafeName(childPath)}' is not a regular file.");
            // A would-block error means another holder has the lock; any other error means locking
            // itself is unavailable here.
            if (flock(Descriptor(handle), LockExclusiveNonBlocking) != 0)
            {
                var error = Marshal.GetLastPInvokeError();
                if (error is ErrorWouldBlock or MacErrorWouldBlock)
                    throw new RecordingFileLeaseBusyException();
                throw new RecordingFileLockUnavailableException();
            }
            return new FileStream(handle, FileAccess.ReadWrite, 1, isAsync: false);
        }
        catch (Exception failure)
        {
            var created = mode == FileMode.CreateNew;
            handle.Dispose();
            if (created && unlinkat(Descriptor(DirectoryHandle!), name, 0) != 0)
                throw new RecordingFileCreationException(failure, 1);
            throw;
        }
    }

    /// <summary>
    /// The caller owns the returned authority and must dispose it. On Unix the child is opened
    /// relative to the held descriptor; on Windows it is acquired again by path, with the same
    /// reparse check.
    /// </summary>
    internal RecordingDirectoryAuthority OpenChild(string name)
    {
        var childPath = ChildPath(name);
        if (OperatingSystem.IsWindows())
            return Acquire(childPath);
        var handle = OpenChildDescriptor(name, ReadOnly | DirectoryOnly | NoFollow | CloseOnExec, 0, "Open directory");
        return new RecordingDirectoryAuthority(childPath, handle);
    }

    internal void CreateChildDirectory(string name)
    {
        var childPath = ChildPath(name);
        if (OperatingSystem.IsWindows())
        {
            // The existence check is what makes creation fail on an existing name, because
            // CreateDirectory would succeed there.
            if (Path.Exists(childPath))
                throw new IOException($"'{RecordingPathDisclosure.GetSafeName(childPath)}' already exists.");
            Directory.CreateDirectory(childPath);
            return;
        }
        // mkdirat fails on an existing name and creates the directory with owner-only access.
        if (mkdirat(Descriptor(DirectoryHandle!), name, OwnerOnlyDirectoryMode) != 0)
            throw Failure("Create directory", childPath, Marshal.GetLastPInvokeError(), directory: true);
    }

    /// <summary>
    /// Unlinks a non-directory entry without following it. With <paramref name="expected"/>, the
    /// entry is removed only while it still names the file that handle holds open.
    /// </summary>
    internal void DeleteRegularFile(string name, SafeFileHandle? expected = null)
    {
        var childPath = ChildPath(name);
        if (OperatingSystem.IsWindows())
        {
            // The current entry is opened with ReadWrite and Delete sharing so it can sit beside
            // the owner's open handle; identities are compared by volume and file index.
            if (expected is not null)
            {
                using var current = new FileStream(childPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                if (!SameFile(ReadOpenedFileSnapshot(current.SafeFileHandle), ReadOpenedFileSnapshot(expected)))
                    throw new IOException($"'{RecordingPathDisclosure.GetSafeName(childPath)}' no longer names the owned file.");
            }
            File.Delete(childPath);
            return;
        }
        // The entry is read without following links and compared by device and inode with the file
        // the expected handle holds open.
        if (expected is not null && !SameFile(ReadEntryStat(name, childPath), ReadStat(expected)))
            throw new IOException($"'{RecordingPathDisclosure.GetSafeName(childPath)}' no longer names the owned file.");
        // Flag 0 makes unlinkat refuse directories, so only non-directory entries are removed.
        if (unlinkat(Descriptor(DirectoryHandle!), name, 0) != 0)
            throw Failure("Delete file", childPath, Marshal.GetLastPInvokeError(), directory: false);
    }

    /// <summary>Deletes a file if it exists; a missing entry is not an error.</summary>
    internal void DeleteFile(string name)
    {
        // Only FileNotFoundException is swallowed; on Unix a missing entry maps to it because
        // Failure is called with directory false.
        try { DeleteRegularFile(name); }
        catch (FileNotFoundException) { }
    }

    internal void DeleteChildDirectory(string name, RecordingDirectoryAuthority? expected)
    {
        var childPath = ChildPath(name);
        if (OperatingSystem.IsWindows())
        {
            // On Windows the owned directory is matched by path, ignoring case, not by file
            // identity.
            if (expected is not null && !string.Equals(expected.DirectoryPath, childPath, StringComparison.OrdinalIgnoreCase))
                throw new IOException($"'{RecordingPathDisclosure.GetSafeName(childPath)}' no longer names the owned directory.");
            RejectWindowsReparse(childPath);
            // Non-recursive, so a directory that still has entries makes this throw.
            Directory.Delete(childPath, recursive: false);
            return;
        }
        // The entry, not followed, must have the same device and inode as the held child
        // descriptor.
        if (expected is not null && !SameFile(ReadEntryStat(name, childPath), ReadStat(expected.DirectoryHandle!)))
            throw new IOException($"'{RecordingPathDisclosure.GetSafeName(childPath)}' no longer names the owned directory.");
        if (unlinkat(Descriptor(DirectoryHandle!), name, RemoveDirectory) != 0)
            throw Failure("Delete directory", childPath, Marshal.GetLastPInvokeError(), directory: true);
    }

    /// <summary>Lists the entry names; false when there are more than <paramref name="maximum"/>.</summary>
    internal bool TryReadNames(int maximum, out string[] names)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ArgumentOutOfRangeException.ThrowIfNegative(maximum);
        // On Linux the listing goes through the held descriptor's /proc entry, so it reads the
        // acquired directory even if its path now names another one.
        var listed = OperatingSystem.IsLinux()
            ? $"/proc/self/fd/{Descriptor(DirectoryHandle!)}"
            : DirectoryPath;
        var result = new List<string>();
        foreach (var entry in Directory.EnumerateFileSystemEntries(listed))
        {
            // Stops at the first entry beyond the limit. Example: maximum 2 with three entries
            // reaches the third with Count at 2 and returns false. maximum 0 returns true only for
            // an empty directory.
            if (result.Count == maximum)
            {
                names = [];
                return false;
            }
            // Only leaf names are returned; enumeration yields full paths.
            result.Add(Path.GetFileName(entry));
        }
        names = result.ToArray();
        return true;
    }

    internal static RetainedFileSnapshot ReadOpenedFileSnapshot(SafeFileHandle handle)
    {
        ArgumentNullException.ThrowIfNull(handle);
        if (OperatingSystem.IsWindows())
        {
            if (!GetFileInformationByHandle(handle, out var info))
                throw new IOException("Reading the opened file's identity failed.", Marshal.GetHRForLastWin32Error());
            // The write time is in 100-nanosecond ticks. Example: 25,000,000 ticks split into 2
            // seconds and 5,000,000 × 100 = 500,000,000 ns.
            var written = ((long)info.LastWriteHigh << 32) | info.LastWriteLow;
            // Windows supplies no change time here, so the last-write time fills both the modified
            // and the changed fields.
            return new RetainedFileSnapshot(
                info.VolumeSerialNumber,
                ((ulong)info.FileIndexHigh << 32) | info.FileIndexLow,
                ((long)info.FileSizeHigh << 32) | info.FileSizeLow,
                written / 10_000_000, written % 10_000_000 * 100,
                written / 10_000_000, written % 10_000_000 * 100,
                info.NumberOfLinks);
        }
        var stat = ReadStat(handle);
        return new RetainedFileSnapshot(stat.Device, stat.Inode, stat.Size,
            stat.ModifiedSeconds, stat.ModifiedNanoseconds,
            stat.ChangedSeconds, stat.ChangedNanoseconds, stat.Links);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        DirectoryHandle?.Dispose();
    }

    /// <summary>
    /// Every child operation resolves its name here. Example: "clip.wav" passes; "a/b", "..", and a
    /// name holding a NUL are rejected; an empty name throws.
    /// </summary>
    private string ChildPath(string name)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ArgumentException.ThrowIfNullOrEmpty(name);
        // Only one leaf below the held directory can be named; separators and dot entries would
        // leave it.
        if (name is "." or ".." || name.IndexOfAny(['/', '\\', '\0']) >= 0)
            throw new ArgumentException("A single child name is required.", nameof(name));
        return Path.Combine(DirectoryPath, name);
    }

    /// <summary>
    /// Whether DirectoryOnly is set decides if a missing entry is reported as
    /// DirectoryNotFoundException or FileNotFoundException.
    /// </summary>
    private SafeFileHandle OpenChildDescriptor(string name, int flags, uint mode, string operation)
    {
        var descriptor = openat(Descriptor(DirectoryHandle!), name, flags, mode);
        if (descriptor < 0)
            throw Failure(operation, Path.Combine(DirectoryPath, name), Marshal.GetLastPInvokeError(),
                directory: (flags & DirectoryOnly) != 0);
        return new SafeFileHandle(descriptor, ownsHandle: true);
    }

    /// <summary>
    /// A missing path passes, so a later create can go ahead.
    /// </summary>
    private static void RejectWindowsReparse(string path)
    {
        if (File.Exists(path) || Directory.Exists(path))
        {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new IOException($"'{RecordingPathDisclosure.GetSafeName(path)}' is a reparse point.");
        }
    }

    /// <summary>
    /// Example: errno 2 from opening a directory becomes DirectoryNotFoundException; errors that
    /// are neither missing nor access-denied become a native IO exception.
    /// </summary>
    private static Exception Failure(string operation, string path, int error, bool directory) => error switch
    {
        ErrorNoEntry when directory => new DirectoryNotFoundException(
            $"{operation}: '{RecordingPathDisclosure.GetSafeName(path)}' does not exist."),
        ErrorNoEntry => new FileNotFoundException(
            $"{operation}: '{RecordingPathDisclosure.GetSafeName(path)}' does not exist."),
        ErrorAccess => new UnauthorizedAccessException(
            $"{operation}: access to '{RecordingPathDisclosure.GetSafeName(path)}' was denied."),
        _ => RecordingPathDisclosure.CreateNativeIOException(operation, path, "errno", error),
    };

    /// <summary>
    /// Identity is the volume or device together with the file index or inode; size and times are
    /// not compared.
    /// </summary>
    private static bool SameFile(in RetainedFileSnapshot left, in RetainedFileSnapshot right) =>
        left.Device == right.Device && left.File == right.File;

    private static bool SameFile(in UnixStat left, in UnixStat right) =>
        left.Device == right.Device && left.Inode == right.Inode;

    /// <summary>
    /// Reads the entry relative to the held directory without following it, so a link placed at the
    /// name gives the link's own identity and fails any match.
    /// </summary>
    private UnixStat ReadEntryStat(string name, string childPath)
    {
        var stat = TryStat(Descriptor(DirectoryHandle!), name, StatxSymlinkNoFollow, out var error);
        return stat ?? throw Failure("Inspect entry", childPath, error, directory: false);
    }

    /// <summary>
    /// With an empty path and EmptyPath set, statx describes the open descriptor itself.
    /// </summary>
    private static UnixStat ReadStat(SafeFileHandle handle)
    {
        var stat = TryStat(Descriptor(handle), string.Empty, StatxEmptyPath, out var error);
        return stat ?? throw RecordingPathDisclosure.CreateNativeIOException("Inspect opened file", "<handle>", "errno", error);
    }

    private static unsafe UnixStat? TryStat(int directoryDescriptor, string path, int flags, out int error)
    {
        // Only Linux reads identities this way; other non-Windows platforms get
        // PlatformNotSupportedException from every path that reads a stat.
        if (!OperatingSystem.IsLinux())
            throw new PlatformNotSupportedException("File identities are read through statx, which this platform lacks.");
        // struct statx has one layout on every Linux architecture: 256 bytes, the fields read
        // below at their fixed offsets.
        var buffer = stackalloc byte[256];
        if (statx(directoryDescriptor, path, flags, StatxBasicStats, buffer) != 0)
        {
            error = Marshal.GetLastPInvokeError();
            return null;
        }
        error = 0;
        var data = new ReadOnlySpan<byte>(buffer, 256);
        // The device is built from two 32-bit words, the first placed in the upper half.
        return new UnixStat(
            ((ulong)BinaryPrimitives.ReadUInt32LittleEndian(data[136..]) << 32) | BinaryPrimitives.ReadUInt32LittleEndian(data[140..]),
            BinaryPrimitives.ReadUInt64LittleEndian(data[32..]),
            BinaryPrimitives.ReadInt64LittleEndian(data[40..]),
            BinaryPrimitives.ReadUInt16LittleEndian(data[28..]),
            BinaryPrimitives.ReadUInt32LittleEndian(data[16..]),
            BinaryPrimitives.ReadInt64LittleEndian(data[112..]),
            BinaryPrimitives.ReadUInt32LittleEndian(data[120..]),
            BinaryPrimitives.ReadInt64LittleEndian(data[96..]),
            BinaryPrimitives.ReadUInt32LittleEndian(data[104..]));
    }

    /// <summary>
    /// Returns the raw number without holding a reference, so the handle must stay open for as long
    /// as the number is used.
    /// </summary>
    private static int Descriptor(SafeFileHandle handle) => handle.DangerousGetHandle().ToInt32();

    private readonly record struct UnixStat(
        ulong Device, ulong Inode, long Size, ushort Mode, uint Links,
        long ModifiedSeconds, long ModifiedNanoseconds, long ChangedSeconds, long ChangedNanoseconds);

    /// <summary>
    /// The fields follow the native structure in order, with times, size and index each split into
    /// 32-bit halves; reordering them would misread the result.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ByHandleFileInformation
    {
        public uint FileAttributes;
        public uint CreationLow;
        public uint CreationHigh;
        public uint LastAccessLow;
        public uint LastAccessHigh;
        public uint LastWriteLow;
        public uint LastWriteHigh;
        public uint VolumeSerialNumber;
        public uint FileSizeHigh;
        public uint FileSizeLow;
        public uint NumberOfLinks;
        public uint FileIndexHigh;
        public uint FileIndexLow;
    }

    /// <summary>
    /// SetLastError lets GetLastPInvokeError read errno right after each call.
    /// </summary>
    [LibraryImport("libc", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static partial int open(string path, int flags);

    [LibraryImport("libc", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static partial int openat(int directoryDescriptor, string path, int flags, uint mode);

    [LibraryImport("libc", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static partial int mkdirat(int directoryDescriptor, string path, uint mode);

    [LibraryImport("libc", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static partial int unlinkat(int directoryDescriptor, string path, int flags);

    [LibraryImport("libc", SetLastError = true)]
    private static partial int flock(int descriptor, int operation);

    [LibraryImport("libc", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static unsafe partial int statx(int directoryDescriptor, string path, int flags, uint mask, byte* buffer);

    /// <summary>
    /// Supplies the volume serial and file index used as a Windows file identity.
    /// </summary>
    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetFileInformationByHandle(SafeFileHandle file, out ByHandleFileInformation information);
}
