namespace CallaVia.Studio.Engine.Windows.Components.Platform;

/// <summary>
/// A recording write, flush or close that storage refused; the kind says whether the disk was
/// full, access was denied, the target went away, or the I/O itself failed.
/// </summary>
internal sealed class RecordingOutputStorageException : IOException
{
    private RecordingOutputStorageException(
        string operation,
        RecordingOutputStorageErrorDomain domain,
        int nativeError,
        RecordingOutputStorageFailureKind kind,
        string? targetPath,
        string message)
        : base(message, nativeError)
    {
        Operation = operation;
        Domain = domain;
        NativeError = nativeError;
        Kind = kind;
        TargetPath = targetPath;
    }

    internal string Operation { get; }
    internal RecordingOutputStorageErrorDomain Domain { get; }
    internal int NativeError { get; }
    internal RecordingOutputStorageFailureKind Kind { get; }
    internal string? TargetPath { get; }

    /// <summary>FFmpeg reports errno values negated: -28 is a full disk.</summary>
    internal static RecordingOutputStorageException FromFfmpeg(string operation, int error, string? targetPath)
    {
        var kind = -error switch
        {
            WindowsCrtErrno.NoSpace => RecordingOutputStorageFailureKind.DiskFull,
            WindowsCrtErrno.PermissionDenied or WindowsCrtErrno.OperationNotPermitted
                or WindowsCrtErrno.ReadOnlyFileSystem => RecordingOutputStorageFailureKind.PermissionDenied,
            WindowsCrtErrno.NoEntry or WindowsCrtErrno.NoDevice
                or WindowsCrtErrno.NoDeviceOrAddress => RecordingOutputStorageFailureKind.TargetUnavailable,
            WindowsCrtErrno.Io => RecordingOutputStorageFailureKind.IoFailure,
            WindowsCrtErrno.Exists or WindowsCrtErrno.Busy => RecordingOutputStorageFailureKind.Conflict,
            _ => RecordingOutputStorageFailureKind.Unknown,
        };
        return new RecordingOutputStorageException(operation, RecordingOutputStorageErrorDomain.Ffmpeg, error, kind, targetPath,
            $"Recording storage failed during {operation} ({kind}, error {error}) for '{targetPath}'.");
    }
}
