/*
 * Exception types raised around a retained recording file: its lease is already held, locking is
 * unavailable, or creation failed and its rollback was incomplete.
 */
namespace CallaVia.Studio.Engine.Output;

internal sealed class RecordingFileLeaseBusyException : IOException
{
    internal RecordingFileLeaseBusyException()
        : base("The retained file lease is already held.") { }
}

internal sealed class RecordingFileLockUnavailableException : IOException
{
    internal RecordingFileLockUnavailableException()
        : base("Retained file locking is unavailable.") { }
}

internal sealed class RecordingFileCreationException : IOException
{
    /// <summary>
    /// Keeps the primary failure as the inner exception and copies its HResult, so callers see the
    /// original error code along with how many cleanup steps failed.
    /// </summary>
    internal RecordingFileCreationException(Exception primaryFailure,
        int cleanupFailureCount)
        : base("Retained file creation failed and rollback was incomplete.", primaryFailure)
    { HResult = primaryFailure.HResult; CleanupFailureCount = cleanupFailureCount; }
    internal int CleanupFailureCount { get; }
}
