using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
namespace CallaVia.Studio.Engine.Diagnostics;
/// <summary>NV12 conversion outcome counts for diagnostics.</summary>
public readonly record struct Nv12ConversionMetrics(
    long Attempted,
    long Ready,
    long DeviceUnavailable,
    long Exception,
    long SkippedNoDemand,
    long NotReady);

/// <summary>Submission result counts for diagnostics.</summary>
public readonly record struct GpuOutputSubmissionMetrics(
    long Offered,
    long Accepted,
    long NotReady,
    long Backpressure,
    long SurfaceUnavailable,
    long DeviceUnavailable);

/// <summary>
/// Atomically replaces the diagnostics snapshot. On Windows the staging file is created,
/// written and then renamed over the destination through the same handle; other platforms
/// write the staging file and move it over the destination.
/// </summary>
internal static partial class MetricsSnapshotPublisher
{
    private const uint GenericWrite = 0x40000000; private const uint DeleteAccess = 0x00010000; // Windows FILE_SHARE_* constants.
    private const uint FileShareRead = 0x00000001; private const uint FileShareDelete = 0x00000004;
    private const uint CreateNew = 1; private const uint FileAttributeNormal = 0x00000080;
    private const int FileRenameInfo = 3; private const int FileRenameInfoEx = 22; // Win32 ERROR_INVALID_PARAMETER and ERROR_NOT_SUPPORTED.
    private const int ErrorInvalidParameter = 87; private const int ErrorNotSupported = 50;
    // Win32 FILE_RENAME_INFO.Flags values.
    private const int FileRenameReplaceIfExists = 1; private const int FileRenamePosixSemantics = 2;

    [System.Runtime.InteropServices.LibraryImport("kernel32.dll", EntryPoint = "CreateFileW", SetLastError = true, StringMarshalling = System.Runtime.InteropServices.StringMarshalling.Utf16)]
    private static partial Microsoft.Win32.SafeHandles.SafeFileHandle CreateFileW(string fileName, uint desiredAccess, uint shareMode, nint securityAttributes, uint creationDisposition, uint flagsAndAttributes, nint templateFile);
    [System.Runtime.InteropServices.LibraryImport("kernel32.dll", SetLastError = true)]
    private static unsafe partial int SetFileInformationByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle handle, int fileInformationClass, void* information, uint bufferSize);

    internal static void Publish(string temporary, string destination, string json)
    {
        // Non-Windows uses a plain write followed by an overwriting move.
        if (!OperatingSystem.IsWindows()) { File.WriteAllText(temporary, json); File.Move(temporary, destination, overwrite: true); return; }
        // CreateNew fails if a staging file is left over at this path. Delete access is required
        // for SetFileInformationByHandle to rename through this handle.
        using var source = CreateFileW(temporary, GenericWrite | DeleteAccess, FileShareRead | FileShareDelete, nint.Zero, CreateNew, FileAttributeNormal, nint.Zero);
        if (source.IsInvalid) { throw NativeFailure("Create metrics staging file"); }
        // The rename runs after Flush and while the stream still holds the handle, so the renamed
        // file already holds the full JSON.
        using (var stream = new FileStream(source, FileAccess.Write)) { stream.Write(Encoding.UTF8.GetBytes(json)); stream.Flush(); RenameByHandle(source, Path.GetFullPath(destination)); }
    }

    private static void RenameByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle handle, string destination)
    {
        // The source handle's identity travels in the rename itself; there is no blind path overwrite.
        if (TryRenameByHandle(handle, destination, FileRenameInfoEx, FileRenamePosixSemantics | FileRenameReplaceIfExists, out var error)) { return; }
        // Only "not supported" and "invalid parameter" lead to the classic rename; any other error
        // is reported as is.
        if (error is not ErrorNotSupported and not ErrorInvalidParameter) { throw NativeFailure("Publish atomic metrics snapshot", error); }
        // FILE_RENAME_POSIX_SEMANTICS is not supported by every file system or Windows build;
        // fall back to the classic rename, and report its error when it also fails.
        if (!TryRenameByHandle(handle, destination, FileRenameInfo, FileRenameReplaceIfExists, out error))
        { throw NativeFailure("Publish metrics snapshot (classic rename)", error); }
    }

    private static unsafe bool TryRenameByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle handle,
        string destination, int infoClass, int flags, out int error)
    {
        var name = Encoding.Unicode.GetBytes(destination);
        var fileName = (int)Marshal.OffsetOf<FileRenameInfoHeader>(nameof(FileRenameInfoHeader.FileName));
        // Size is the header up to FileName, plus the UTF-16 name, plus 2 bytes for a terminator.
        // On x64 FileName sits at offset 20, so an 18-byte name gives 20 + 18 + 2 = 40.
        var size = checked(fileName + name.Length + 2);
        var info = Marshal.AllocHGlobal(size);
        try
        {
            // Zeroing clears the struct padding and leaves the trailing 2 bytes as the null
            // terminator.
            new Span<byte>((void*)info, size).Clear();
            // For the classic FileRenameInfo class, the first field is the ReplaceIfExists
            // boolean. Writing 1 as an Int32 sets it.
            Marshal.WriteInt32(info, (int)Marshal.OffsetOf<FileRenameInfoHeader>(nameof(FileRenameInfoHeader.Flags)), flags);
            // A zero RootDirectory makes Windows read FileName as a full path, which is why
            // Publish passes Path.GetFullPath.
            Marshal.WriteIntPtr(info, (int)Marshal.OffsetOf<FileRenameInfoHeader>(nameof(FileRenameInfoHeader.RootDirectory)), 0);
            // FileNameLength is in bytes and excludes the terminator.
            Marshal.WriteInt32(info, (int)Marshal.OffsetOf<FileRenameInfoHeader>(nameof(FileRenameInfoHeader.FileNameLength)), name.Length);
            Marshal.Copy(name, 0, info + fileName, name.Length);
            var accepted = SetFileInformationByHandle(handle, infoClass, (void*)info, checked((uint)size)) != 0;
            // The last error is read straight after the call, before any other interop can
            // overwrite it.
            error = accepted ? 0 : Marshal.GetLastPInvokeError();
            return accepted;
        }
        finally { Marshal.FreeHGlobal(info); }
    }

    /// <summary>
    /// This overload must run directly after the failing native call, so the last error still
    /// belongs to it.
    /// </summary>
    private static IOException NativeFailure(string operation) => NativeFailure(operation, Marshal.GetLastPInvokeError());

    private static IOException NativeFailure(string operation, int error)
        => new($"{operation} failed (Win32 {error}).", new System.ComponentModel.Win32Exception(error));

    /// <summary>
    /// Sequential layout mirrors FILE_RENAME_INFO, so Marshal.OffsetOf gives the native field
    /// offsets, padding included.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FileRenameInfoHeader { public uint Flags; public nint RootDirectory; public uint FileNameLength; public char FileName; }
}
