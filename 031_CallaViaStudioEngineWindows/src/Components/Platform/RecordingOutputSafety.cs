/*
 * Classifies recording-output storage failures by error domain (FFmpeg, Win32 or managed) and by
 * failure kind, and names the Windows CRT errno codes as constants.
 */
using System.Collections.Concurrent;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;
using CallaVia.Studio.Engine.FFmpeg;
using CallaVia.Studio.Engine.Windows.Components.Streaming;

namespace CallaVia.Studio.Engine.Windows.Components.Platform;

internal enum RecordingOutputStorageErrorDomain
{
    Ffmpeg,
    Win32,
    Managed,
}

internal enum RecordingOutputStorageFailureKind
{
    Unknown,
    DiskFull,
    PermissionDenied,
    TargetUnavailable,
    IoFailure,
    Conflict,
}

/// <summary>
/// These are the positive errno.h codes. FFmpeg's AVERROR macro negates such codes, so an FFmpeg
/// result of -28 corresponds to NoSpace.
/// </summary>
internal static class WindowsCrtErrno
{
    internal const int OperationNotPermitted = 1;
    internal const int NoEntry = 2;
    internal const int Io = 5;
    internal const int NoDeviceOrAddress = 6;
    internal const int PermissionDenied = 13;
    internal const int Busy = 16;
    internal const int Exists = 17;
    internal const int NoDevice = 19;
    internal const int InvalidArgument = 22;
    internal const int NoSpace = 28;
    internal const int ReadOnlyFileSystem = 30;
}
