/*
 * Writes an output file under a hidden staging identity in the target folder and later either
 * publishes it under its final name or rolls it back, all through open handles. CreateNew acquires
 * the parent directory's authority and opens a Linux O_TMPFILE descriptor, or a named staging file
 * on Windows and macOS, and wraps it in a FileStream. Callers write to Stream, then call Publish
 * or Rollback; Dispose rolls back anything still pending and releases the handles. A lock-guarded
 * state moves from Pending to Published or RolledBack and finally to Disposed.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using System.Security.Cryptography;
using CallaVia.Studio.Core;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Engine.Output;

// Native descriptors and kernel file identities are not representable by the
// managed ACL surface. This type is the narrow, audited advanced API for the retained
// staging owner; active-path queries, final cleanup, and final destinations remain
// separate contracts.
internal sealed partial class RetainedOutputArtifact : IDisposable
{
    /// <summary>
    /// Linux open and link flags passed to openat and linkat; LinuxOpenTemporaryFile is the
    /// O_TMPFILE combination used to create an unnamed file inside the directory.
    /// </summary>
    private const int LinuxAtEmptyPath = 0x1000;
    private const int LinuxAtSymlinkFollow = 0x400;
    private const int LinuxOpenCloseOnExec = 0x80000;
    private const int LinuxOpenReadWrite = 2;
    private const int LinuxOpenTemporaryFile = 0x410000;
    /// <summary>
    /// Native error codes compared against errno or, on Windows, the last Win32 error returned by
    /// the P/Invoke calls below.
    /// </summary>
    private const int UnixErrorFileExists = 17;
    private const int LinuxErrorNoEntry = 2;
    private const int LinuxErrorPermission = 1;
    private const int LinuxErrorIsDirectory = 21;
    private const int LinuxErrorInvalidArgument = 22;
    private const int LinuxErrorOperationNotSupported = 95;
    private const int WindowsErrorFileExists = 80;
    /// <summary>
    /// Result codes returned by the macOS unlink-if-same native helper and handled in
    /// RemoveMacNamedStaging.
    /// </summary>
    private const int MacUnlinkRemoved = 0;
    private const int MacUnlinkAbsent = 1;
    private const int MacUnlinkForeign = 2;
    /// <summary>
    /// 384 decimal is octal 0600, so only the owner may read and write the new file.
    /// </summary>
    private const uint OwnerReadWriteMode = 384;
    private const uint DeleteAccess = 0x00010000;
    private const uint GenericRead = 0x80000000;
    private const uint GenericWrite = 0x40000000;
    private const uint CreationDispositionCreateNew = 1;
    private const uint FileAttributeNormal = 0x00000080;
    private const byte FileDispositionDeleteFile = 1;

    /// <summary>
    /// Owned by this instance and disposed last in Dispose, after the stream, so the directory
    /// stays held while the file is open.
    /// </summary>
    private readonly RecordingDirectoryAuthority _directoryAuthority;
    /// <summary>
    /// Null on Windows, where publication and rollback work on the file handle alone; Unix paths
    /// need the descriptor for openat, linkat, fclonefileat and fsync.
    /// </summary>
    private readonly SafeFileHandle? _directoryHandle;
    private readonly string _finalFileName;
    /// <summary>
    /// False for the Linux anonymous file, which has no directory entry until published, so
    /// macOS-style entry removal is skipped.
    /// </summary>
    private readonly bool _hasNamedStagingIdentity;
    /// <summary>
    /// Serialises Publish, Rollback and Dispose so that a state check and the native call it guards
    /// happen as one step.
    /// </summary>
    private readonly Lock _stateLock = new();
    private ArtifactState _state;

    private RetainedOutputArtifact(
        string finalPath,
        string finalFileName,
        string stagingLeafName,
        string? stagingPath,
        FileStream stream,
        RecordingDirectoryAuthority directoryAuthority,
        bool hasNamedStagingIdentity)
    {
        FinalPath = finalPath;
        _finalFileName = finalFileName;
        StagingLeafName = stagingLeafName;
        StagingPath = stagingPath;
        Stream = stream;
        _directoryAuthority = directoryAuthority;
        // Kept alongside the authority so the descriptor can be read without going back through it
        // on each call.
        _directoryHandle = OperatingSystem.IsWindows() ? null : directoryAuthority.DirectoryHandle;
        _hasNamedStagingIdentity = hasNamedStagingIdentity;
    }

    internal string FinalPath { get; }
    internal string StagingLeafName { get; }
    internal string? StagingPath { get; }
    internal FileStream Stream { get; }

    /// <summary>
    /// Validates the target, acquires (creating if needed) its parent directory, and returns an
    /// artifact whose stream is open for writing. A bufferSize of 1 is the default and makes
    /// FileStream write straight through with no managed buffer.
    /// </summary>
    internal static RetainedOutputArtifact CreateNew(
        string finalPath,
        RetainedOutputArtifactStagingPattern stagingPattern = RetainedOutputArtifactStagingPattern.Recording,
        int bufferSize = 1)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(finalPath);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(bufferSize);

        // Returns the full path that all later steps use; the raw argument is not used again.
        var finalFullPath = RecordingOutputPathPolicy.EnsureSupported(finalPath);
        var directory = Path.GetDirectoryName(finalFullPath) ??
                        throw new NotSupportedException("Recording target has no parent directory.");
        var finalFileName = Path.GetFileName(finalFullPath);
        if (string.IsNullOrWhiteSpace(finalFileName))
        {
            throw new ArgumentException("Recording target must contain a file name.", nameof(finalPath));
        }

        // Acquired before any staging file exists; if anything below throws, the catch releases it
        // so no directory handle leaks.
        var directoryAuthority = RecordingDirectoryAuthority.Acquire(
            directory,
            createIfMissing: true);
        try
        {
            // The final path is checked again now that the directory is held, before any file is
            // created in it.
            RecordingOutputPathPolicy.EnsureSupported(finalFullPath);
            var directoryHandle = OperatingSystem.IsWindows() ? null : directoryAuthority.DirectoryHandle;
            if (OperatingSystem.IsLinux())
            {
                // Linux never creates a directory entry for staging, but the generated name is
                // still stored in StagingLeafName.
                var stagingLeafName = CreateStagingLeafName(stagingPattern, finalFileName);
                // Linux uses only the anonymous path; if it fails there is no named fallback, and
                // the error is raised below.
                if (TryOpenLinuxAnonymousIdentity(
                        directoryHandle,
                        finalFullPath,
                        bufferSize,
                        out var anonymousStream,
                        out var anonymousError))
                {
                    return new RetainedOutputArtifact(
                        finalFullPath,
                        finalFileName,
                        stagingLeafName,
                        stagingPath: null,
                        anonymousStream,
                        directoryAuthority,
                        hasNamedStagingIdentity: false);
                }

                // ENOENT, EISDIR and EOPNOTSUPP are read as the file system lacking O_TMPFILE, so
                // the message tells the user to pick a local folder.
                var operation = IsLinuxAnonymousIdentityUnsupported(anonymousError)
                    ? $"Create anonymous Linux recording staging identity: " +
                      "the target file system does not support O_TMPFILE; choose a folder on a local file system"
                    : "Create anonymous Linux recording staging identity";
                throw RecordingPathDisclosure.CreateNativeIOException(
                    operation,
                    finalFullPath,
                    "errno",
                    anonymousError);
            }

            // Only Windows and macOS reach this point, since Linux always returns or throws above.
            if (!OperatingSystem.IsWindows() && !OperatingSystem.IsLinux() &&
                !OperatingSystem.IsMacOS())
            {
                throw new PlatformNotSupportedException(
                    "Handle-based recording artifact ownership is unavailable on this platform.");
            }

            return CreateNamedIdentity(
                finalFullPath,
                directory,
                finalFileName,
                stagingPattern,
                bufferSize,
                directoryAuthority);
        }
        catch
        {
            // Releases the directory only on failure; on success ownership passes to the new
            // artifact.
            directoryAuthority.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Makes the written data visible under FinalPath. Calling it again after success is a no-op;
    /// after rollback it throws. Each platform's publish step creates the final entry without
    /// replacing an existing file.
    /// </summary>
    internal void Publish()
    {
        using var lockScope = _stateLock.EnterScope();
        ThrowIfDisposed();
        if (_state == ArtifactState.Published)
        {
            return;
        }
        if (_state == ArtifactState.RolledBack)
        {
            throw new InvalidOperationException(
                "A rolled-back recording artifact cannot be published.");
        }

        RecordingOutputPathPolicy.EnsureSupported(FinalPath);
        // Data reaches the disk before the final name appears, so a published file is never seen
        // holding unflushed content.
        Stream.Flush(flushToDisk: true);
        if (OperatingSystem.IsWindows())
        {
            PublishWindows();
        }
        else if (OperatingSystem.IsLinux())
        {
            PublishLinux();
        }
        else if (OperatingSystem.IsMacOS())
        {
            PublishMac();
        }
        else
        {
            throw new PlatformNotSupportedException(
                "Handle-based recording artifact publication is unavailable on this platform.");
        }

        // Set as soon as the final name exists, so later cleanup or directory-sync trouble cannot
        // turn a published file back into a pending one.
        _state = ArtifactState.Published;
        if (OperatingSystem.IsMacOS())
        {
            // macOS publishes by cloning, so the named staging entry is still present and is
            // removed here; failures are logged, not thrown.
            RemoveMacNamedStagingAfterPublication();
        }
        if (!OperatingSystem.IsWindows())
        {
            // Syncs the directory so the new entry itself is durable.
            SyncUnixDirectoryAfterPublication();
        }
    }

    /// <summary>
    /// Failure is logged rather than thrown because the file is already published and Publish must
    /// not report it as failed.
    /// </summary>
    private void SyncUnixDirectoryAfterPublication()
    {
        var result = fsync(GetDescriptor(_directoryHandle ??
            throw new InvalidOperationException(
                "Unix retained output directory handle is unavailable.")));
        if (result == 0)
        {
            return;
        }

        var exception = RecordingPathDisclosure.CreateNativeIOException(
            "Sync retained output directory after publication",
            FinalPath,
            "errno",
            Marshal.GetLastPInvokeError());
        DiagnosticsLogger.Error(
            nameof(RetainedOutputArtifact),
            RecordingPathDisclosure.FormatFailure(
                "Sync retained output directory after publication",
                FinalPath,
                exception));
    }

    /// <summary>
    /// Discards an unpublished artifact; repeated calls are no-ops and a published artifact throws.
    /// The state changes only if RollbackCore succeeds, so a failed rollback leaves the artifact
    /// Pending and can be retried.
    /// </summary>
    internal void Rollback()
    {
        using var lockScope = _stateLock.EnterScope();
        ThrowIfDisposed();
        if (_state == ArtifactState.RolledBack)
        {
            return;
        }
        if (_state == ArtifactState.Published)
        {
            throw new InvalidOperationException(
                "A published recording artifact cannot be rolled back.");
        }

        RollbackCore();
        _state = ArtifactState.RolledBack;
    }

    /// <summary>
    /// Safe to call repeatedly. A Pending artifact is rolled back first, with any error logged so
    /// closing still happens; Published and RolledBack artifacts skip straight to closing.
    /// </summary>
    public void Dispose()
    {
        using var lockScope = _stateLock.EnterScope();
        if (_state == ArtifactState.Disposed)
        {
            return;
        }

        if (_state == ArtifactState.Pending)
        {
            try
            {
                RollbackCore();
                _state = ArtifactState.RolledBack;
            }
            catch (Exception exception)
            {
                DiagnosticsLogger.Error(
                    nameof(RetainedOutputArtifact),
                    RecordingPathDisclosure.FormatFailure(
                        "Roll back unpublished retained output artifact",
                        StagingPath ?? FinalPath,
                        exception));
            }
        }

        // Closing the stream is what removes a Linux anonymous file and completes a Windows delete
        // disposition; the finally releases the directory and marks Disposed even if closing
        // throws.
        try
        {
            Stream.Dispose();
        }
        finally
        {
            _directoryAuthority.Dispose();
            _state = ArtifactState.Disposed;
        }
    }

    /// <summary>
    /// Creates a uniquely named staging file in the directory, retrying with a fresh name on a name
    /// collision. Used on Windows and macOS.
    /// </summary>
    private static RetainedOutputArtifact CreateNamedIdentity(
        string finalPath,
        string directory,
        string finalFileName,
        RetainedOutputArtifactStagingPattern stagingPattern,
        int bufferSize,
        RecordingDirectoryAuthority directoryAuthority)
    {
        var directoryHandle = OperatingSystem.IsWindows() ? null : directoryAuthority.DirectoryHandle;
        // Each pass draws a new GUID, so an "already exists" error (80 on Windows, 17 elsewhere)
        // leads to another attempt; any other error ends the loop with an exception.
        while (true)
        {
            var stagingLeafName = CreateStagingLeafName(stagingPattern, finalFileName);
            var stagingPath = Path.Combine(directory, stagingLeafName);
            // Checked for each generated staging name, since the combined path can differ from the
            // final path that was checked.
            RecordingOutputPathPolicy.EnsureSupported(stagingPath);
            if (TryOpenNamedCreateNewIdentity(
                    directoryHandle,
                    stagingLeafName,
                    stagingPath,
                    bufferSize,
                    out var stream,
                    out var nativeError))
            {
                return new RetainedOutputArtifact(
                    finalPath,
                    finalFileName,
                    stagingLeafName,
                    stagingPath,
                    stream,
                    directoryAuthority,
                    hasNamedStagingIdentity: true);
            }

            if (IsCreateNewCollision(nativeError))
            {
                continue;
            }

            throw RecordingPathDisclosure.CreateNativeIOException(
                "Create retained recording staging identity",
                stagingPath,
                OperatingSystem.IsWindows() ? "Win32" : "errno",
                nativeError);
        }
    }

    /// <summary>
    /// Builds a leading-dot name containing a random GUID; for example, ProgramAudioWave with final
    /// name "mix.wav" yields ".mix.wav.&lt;32 hex digits&gt;.wav-part". CallaViaEnginePid also
    /// embeds the current process id.
    /// </summary>
    private static string CreateStagingLeafName(
        RetainedOutputArtifactStagingPattern stagingPattern,
        string finalFileName)
    {
        return stagingPattern switch
        {
            RetainedOutputArtifactStagingPattern.Recording =>
                $".callavia-{Guid.NewGuid():N}.recording-part",
            RetainedOutputArtifactStagingPattern.ProgramAudioWave =>
                $".{finalFileName}.{Guid.NewGuid():N}.wav-part",
            RetainedOutputArtifactStagingPattern.CallaViaEnginePid =>
                $".callavia-{Environment.ProcessId}-{Guid.NewGuid():N}.recording-part",
            RetainedOutputArtifactStagingPattern.SetAttributesBeforeData =>
                $".{finalFileName}.{Guid.NewGuid():N}.part",
            _ => throw new ArgumentOutOfRangeException(
                nameof(stagingPattern),
                stagingPattern,
                "Unknown retained-output staging pattern."),
        };
    }

    /// <summary>
    /// Opens an unnamed read-write file inside the held directory. On failure the errno is returned
    /// and the stream out value is null.
    /// </summary>
    private static bool TryOpenLinuxAnonymousIdentity(
        SafeFileHandle? directoryHandle,
        string finalPath,
        int bufferSize,
        out FileStream stream,
        out int nativeError)
    {
        // The path "." with O_TMPFILE names the directory itself; the kernel creates the file
        // there with no directory entry.
        var descriptor = openat(GetDescriptor(directoryHandle!), ".",
            LinuxOpenCloseOnExec | LinuxOpenReadWrite | LinuxOpenTemporaryFile,
            OwnerReadWriteMode);
        if (descriptor < 0)
        {
            nativeError = Marshal.GetLastPInvokeError();
            stream = null!;
            return false;
        }

        // The final path is passed only for diagnostics, since the anonymous file has no path of
        // its own.
        stream = CreateFileStream(descriptor, bufferSize, finalPath);
        nativeError = 0;
        return true;
    }

    /// <summary>
    /// Creates the named staging file with create-new semantics: CreateFileW on Windows, the native
    /// helper relative to the directory descriptor on macOS. A collision is reported through
    /// nativeError, not thrown.
    /// </summary>
    private static bool TryOpenNamedCreateNewIdentity(
        SafeFileHandle? directoryHandle,
        string stagingLeafName,
        string stagingPath,
        int bufferSize,
        out FileStream stream,
        out int nativeError)
    {
        if (OperatingSystem.IsWindows())
        {
            // Share mode 0 opens the file exclusively; DeleteAccess is what later allows the
            // rename and delete-disposition calls on this handle.
            var handle = CreateFileW(
                WindowsLocalFilePath.ForNativeCall(stagingPath),
                GenericRead | GenericWrite | DeleteAccess,
                0,
                nint.Zero,
                CreationDispositionCreateNew,
                FileAttributeNormal,
                nint.Zero);
            // The invalid handle is disposed after the error is captured, so its release cannot
            // overwrite the error code.
            if (handle.IsInvalid)
            {
                nativeError = Marshal.GetLastPInvokeError();
                handle.Dispose();
                stream = null!;
                return false;
            }

            // If FileStream construction throws, the handle is closed here because the stream
            // never took ownership of it.
            try
            {
                stream = new FileStream(
                    handle,
                    FileAccess.ReadWrite,
                    bufferSize,
                    isAsync: false);
                nativeError = 0;
                return true;
            }
            catch
            {
                handle.Dispose();
                throw;
            }
        }

        // Linux never reaches this method; it uses the anonymous identity.
        if (!OperatingSystem.IsMacOS())
        {
            throw new PlatformNotSupportedException(
                "Named retained staging is used only on Windows and macOS.");
        }
        var descriptor = CreateMacRetainedOutputIdentity(
            GetDescriptor(directoryHandle ?? throw new InvalidOperationException(
                "macOS retained output directory handle is unavailable.")),
            stagingLeafName);
        if (descriptor < 0)
        {
            nativeError = Marshal.GetLastPInvokeError();
            stream = null!;
            return false;
        }

        stream = CreateFileStream(descriptor, bufferSize, stagingPath);
        nativeError = 0;
        return true;
    }

    /// <summary>
    /// Wraps a raw descriptor in an owning SafeFileHandle and a FileStream; if the stream cannot be
    /// built, the handle is disposed so the descriptor is closed.
    /// </summary>
    private static FileStream CreateFileStream(int descriptor, int bufferSize, string diagnosticPath)
    {
        var handle = new SafeFileHandle(new(descriptor), ownsHandle: true);
        try
        {
            return new FileStream(
                handle,
                FileAccess.ReadWrite,
                bufferSize,
                isAsync: false);
        }
        catch
        {
            handle.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Internal so other code can classify the same errno as "file system lacks O_TMPFILE".
    /// </summary>
    internal static bool IsLinuxAnonymousIdentityUnsupported(int nativeError)
    {
        return nativeError is LinuxErrorNoEntry or LinuxErrorIsDirectory or
            LinuxErrorOperationNotSupported;
    }

    /// <summary>
    /// Picks the exists-code for the current platform, since Windows and Unix report collisions
    /// with different numbers.
    /// </summary>
    private static bool IsCreateNewCollision(int nativeError)
    {
        return OperatingSystem.IsWindows()
            ? nativeError == WindowsErrorFileExists
            : nativeError == UnixErrorFileExists;
    }

    [LibraryImport("kernel32.dll", SetLastError = true,
        StringMarshalling = StringMarshalling.Utf16)]
    private static partial SafeFileHandle CreateFileW(
        string lpFileName,
        uint dwDesiredAccess,
        uint dwShareMode,
        nint lpSecurityAttributes,
        uint dwCreationDisposition,
        uint dwFlagsAndAttributes,
        nint hTemplateFile);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    private static unsafe partial int SetFileInformationByHandle(
        SafeFileHandle hFile,
        FileInfoByHandleClass fileInformationClass,
        void* lpFileInformation,
        uint dwBufferSize);

    [LibraryImport("libc", SetLastError = true)]
    private static partial int fsync(int descriptor);

    /// <summary>
    /// Renames the open staging file to FinalPath with SetFileInformationByHandle(FileRenameInfo).
    /// Flags is zero, so no replace-if-exists is requested and an existing final file makes the
    /// call fail.
    /// </summary>
    private unsafe void PublishWindows()
    {
        var destination = Encoding.Unicode.GetBytes(
            WindowsLocalFilePath.ForNativeCall(FinalPath));
        var fileNameOffset = Marshal.OffsetOf<FileRenameInfoHeader>(
            nameof(FileRenameInfoHeader.FileName)).ToInt32();
        // The variable-length name starts at the FileName field; one extra char adds a terminator.
        // On 64-bit, FileName sits at offset 20, so a 10-char path (20 bytes) gives 20 + 20 + 2 =
        // 42 bytes.
        var bufferSize = fileNameOffset + destination.Length + sizeof(char);
        var buffer = Marshal.AllocHGlobal(bufferSize);
        try
        {
            // Zeroing the whole block leaves the padding and the trailing terminator zero.
            new Span<byte>(buffer.ToPointer(), bufferSize).Clear();
            Marshal.WriteInt32(
                buffer,
                Marshal.OffsetOf<FileRenameInfoHeader>(nameof(FileRenameInfoHeader.Flags)).ToInt32(),
                0);
            Marshal.WriteIntPtr(
                buffer,
                Marshal.OffsetOf<FileRenameInfoHeader>(nameof(FileRenameInfoHeader.RootDirectory)).ToInt32(),
                nint.Zero);
            // FileNameLength is in bytes and excludes the terminator.
            Marshal.WriteInt32(
                buffer,
                Marshal.OffsetOf<FileRenameInfoHeader>(
                    nameof(FileRenameInfoHeader.FileNameLength)).ToInt32(),
                destination.Length);
            Marshal.Copy(destination, 0, buffer + fileNameOffset, destination.Length);

            if (SetFileInformationByHandle(
                    Stream.SafeFileHandle,
                    FileInfoByHandleClass.FileRenameInfo,
                    buffer.ToPointer(),
                    (uint)bufferSize) == 0)
            {
                throw RecordingPathDisclosure.CreateNativeIOException(
                    "Publish retained Windows output artifact",
                    FinalPath,
                    "Win32",
                    Marshal.GetLastPInvokeError());
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Managed mirror of the fixed header of FILE_RENAME_INFO; FileName marks where the name bytes
    /// begin, and its offset is read with Marshal.OffsetOf.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FileRenameInfoHeader
    {
        public uint Flags;
        public nint RootDirectory;
        public uint FileNameLength;
        public char FileName;
    }

    [LibraryImport("libc", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static partial int linkat(
        int oldDirectoryDescriptor,
        string oldPath,
        int newDirectoryDescriptor,
        string newPath,
        int flags);

    [LibraryImport("libc", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static partial int openat(
        int directoryDescriptor,
        string path,
        int flags,
        uint mode);

    /// <summary>
    /// Native helper that creates a new named file relative to a directory descriptor and returns a
    /// descriptor, or a negative value with errno set.
    /// </summary>
    [LibraryImport("callavia-retained-output", EntryPoint = "vl_retained_output_create_new",
        SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static partial int CreateMacRetainedOutputIdentity(
        int directoryDescriptor,
        string leafName);

    /// <summary>
    /// Native helper whose return codes are the MacUnlink constants; any other value is treated as
    /// an error carrying errno.
    /// </summary>
    [LibraryImport("callavia-retained-output", EntryPoint = "vl_retained_output_unlink_if_same",
        SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static partial int RemoveMacRetainedOutputIdentityIfSame(
        int directoryDescriptor,
        string leafName,
        int retainedDescriptor);

    /// <summary>
    /// Gives the anonymous file its final name with linkat on the open descriptor. It tries
    /// AT_EMPTY_PATH first and, for ENOENT, EPERM or EINVAL, retries through the /proc/self/fd link
    /// of the same descriptor.
    /// </summary>
    private void PublishLinux()
    {
        var sourceDescriptor = GetDescriptor(Stream.SafeFileHandle);
        var directoryDescriptor = GetDescriptor(_directoryHandle ??
            throw new InvalidOperationException(
                "Linux retained output directory handle is unavailable."));
        // An empty path with AT_EMPTY_PATH links the file the descriptor refers to; the new name
        // is relative to the held directory.
        if (linkat(sourceDescriptor, string.Empty, directoryDescriptor,
                _finalFileName,
                LinuxAtEmptyPath) ==
            0)
        {
            return;
        }

        var error = Marshal.GetLastPInvokeError();
        if (!ShouldRetryLinuxPublicationThroughProc(error))
        {
            throw RecordingPathDisclosure.CreateNativeIOException(
                "Publish retained Linux output artifact",
                FinalPath,
                "errno",
                error);
        }

        // The descriptor's /proc entry is a symbolic link to the open file, and AT_SYMLINK_FOLLOW
        // makes linkat link its target instead of the link.
        var procSourcePath = $"/proc/self/fd/{sourceDescriptor}";
        if (linkat(-100, procSourcePath, directoryDescriptor,
                _finalFileName,
                LinuxAtSymlinkFollow) == 0)
        {
            return;
        }

        var procError = Marshal.GetLastPInvokeError();
        // The message keeps the first errno while the exception carries the /proc attempt's errno,
        // so both failures are reported.
        throw RecordingPathDisclosure.CreateNativeIOException(
            $"Publish retained Linux output artifact " +
            $"(AT_EMPTY_PATH errno={error})",
            FinalPath,
            "errno",
            procError);
    }

    private static bool ShouldRetryLinuxPublicationThroughProc(int error)
    {
        return error is LinuxErrorNoEntry or LinuxErrorPermission or
            LinuxErrorInvalidArgument;
    }

    [LibraryImport("libSystem.B.dylib", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static partial int fclonefileat(
        int sourceDescriptor,
        int destinationDirectoryDescriptor,
        string destinationPath,
        int flags);

    /// <summary>
    /// Clones the staging file's contents into a new entry named _finalFileName in the held
    /// directory; a clone fails if that name already exists. The staging entry stays until
    /// RemoveMacNamedStaging runs.
    /// </summary>
    private void PublishMac()
    {
        if (fclonefileat(
                GetDescriptor(Stream.SafeFileHandle),
                GetDescriptor(_directoryHandle ?? throw new InvalidOperationException(
                    "macOS retained output directory handle is unavailable.")),
                _finalFileName,
                0) != 0)
        {
            throw RecordingPathDisclosure.CreateNativeIOException(
                "Publish retained macOS output artifact",
                FinalPath,
                "errno",
                Marshal.GetLastPInvokeError());
        }
    }

    /// <summary>
    /// Linux needs no action: the unnamed file disappears when Dispose closes its descriptor.
    /// Windows marks the file for deletion on close, and macOS removes the staging entry.
    /// </summary>
    private void RollbackCore()
    {
        if (OperatingSystem.IsWindows())
        {
            ApplyWindowsDeleteDisposition();
        }
        else if (OperatingSystem.IsMacOS())
        {
            RemoveMacNamedStaging("Roll back retained output artifact");
        }
    }

    /// <summary>
    /// Wraps the macOS staging removal after publication so an IOException is logged and Publish
    /// still succeeds.
    /// </summary>
    private void RemoveMacNamedStagingAfterPublication()
    {
        try
        {
            RemoveMacNamedStaging("Publish retained output artifact");
        }
        catch (IOException exception)
        {
            DiagnosticsLogger.Error(
                nameof(RetainedOutputArtifact),
                RecordingPathDisclosure.FormatFailure(
                    "Remove macOS staging entry after publication",
                    StagingPath ?? FinalPath,
                    exception));
        }
    }

    /// <summary>
    /// Removes the staging entry only when the helper finds it still refers to this stream's file.
    /// Already absent counts as success; a different file under the name is left alone and logged
    /// as retained.
    /// </summary>
    private void RemoveMacNamedStaging(string operation)
    {
        if (!_hasNamedStagingIdentity)
        {
            return;
        }

        var result = RemoveMacRetainedOutputIdentityIfSame(
            GetDescriptor(_directoryHandle ?? throw new InvalidOperationException(
                "macOS retained output directory handle is unavailable.")),
            StagingLeafName,
            GetDescriptor(Stream.SafeFileHandle));
        switch (result)
        {
            case MacUnlinkRemoved or MacUnlinkAbsent:
                return;
            case MacUnlinkForeign:
                LogRetainedNamedStaging(operation);
                return;
        }

        // Any result other than the three known codes becomes an IOException built from errno.
        throw RecordingPathDisclosure.CreateNativeIOException(
            operation + ": remove staging entry",
            StagingPath ?? FinalPath,
            "errno",
            Marshal.GetLastPInvokeError());
    }

    /// <summary>
    /// Sets FileDispositionInfo with DeleteFile = 1, so Windows deletes the staging file once the
    /// last handle, the stream's, is closed in Dispose.
    /// </summary>
    private unsafe void ApplyWindowsDeleteDisposition()
    {
        byte disposition = FileDispositionDeleteFile;
        if (SetFileInformationByHandle(
                Stream.SafeFileHandle,
                FileInfoByHandleClass.FileDispositionInfo,
                &disposition,
                1) == 0)
        {
            throw RecordingPathDisclosure.CreateNativeIOException(
                "Roll back retained Windows output artifact",
                StagingPath ?? FinalPath,
                "Win32",
                Marshal.GetLastPInvokeError());
        }
    }

    /// <summary>
    /// Values match the Win32 FILE_INFO_BY_HANDLE_CLASS members used by SetFileInformationByHandle.
    /// </summary>
    private enum FileInfoByHandleClass
    {
        FileRenameInfo = 3,
        FileDispositionInfo = 4
    }

    /// <summary>
    /// Logs, as information rather than an error, that a staging entry was left in place.
    /// </summary>
    private void LogRetainedNamedStaging(string operation)
    {
        DiagnosticsLogger.Log(
            nameof(RetainedOutputArtifact),
            RecordingPathDisclosure.FormatRetention(
                operation,
                StagingPath ?? FinalPath));
    }

    /// <summary>
    /// On Unix the SafeFileHandle value is the file descriptor number, read as an int for the libc
    /// calls.
    /// </summary>
    private static int GetDescriptor(SafeFileHandle handle)
    {
        return handle.DangerousGetHandle().ToInt32();
    }

    /// <summary>
    /// Publish and Rollback call this; Dispose instead checks the Disposed state itself and returns
    /// early.
    /// </summary>
    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_state == ArtifactState.Disposed, this);
    }

    /// <summary>
    /// Pending is the only state Publish and Rollback act on; Disposed is final and set only by
    /// Dispose.
    /// </summary>
    private enum ArtifactState
    {
        Pending,
        RolledBack,
        Published,
        Disposed
    }
}
