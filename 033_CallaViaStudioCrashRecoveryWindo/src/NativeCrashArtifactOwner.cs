/*
 * Reserves a per-run pending dump file and holds its open stream until a clean shutdown closes and
 * deletes it. Reserve creates both the file and the owner. Stream hands out the handle only while
 * the reservation is live. CompleteCleanShutdown, which Dispose also reaches, ends the reservation
 * once, under the same lock that Stream uses. Failures in reserving, accessing or cleaning up
 * surface as NativeCrashArtifactException, which carries the operation, a diagnostic code and the
 * file path.
 */
using System.Globalization;

namespace CallaVia.Studio.CrashRecovery.Windows;

internal sealed class NativeCrashArtifactException : Exception
{
    public NativeCrashArtifactException(
        NativeCrashArtifactOperation operation,
        string diagnosticCode,
        string artifactPath,
        Exception? innerException = null)
        : base($"Native crash artifact operation '{operation}' failed: {diagnosticCode}; path='{artifactPath}'.", innerException)
    {
        Operation = operation;
        DiagnosticCode = diagnosticCode;
        ArtifactPath = artifactPath;
    }

    public NativeCrashArtifactOperation Operation { get; }
    public string DiagnosticCode { get; }
    public string ArtifactPath { get; }
}

/// <summary>Owns the pending dump handle until one clean shutdown barrier succeeds.</summary>
internal sealed class NativeCrashArtifactOwner : IDisposable
{
    /// <summary>
    /// Guards _stream and _cleaned together, so Stream cannot return a handle while cleanup is
    /// disposing it.
    /// </summary>
    private readonly object _sync = new();
    private FileStream? _stream;
    /// <summary>
    /// Set only after the pending file is gone; it stays false when cleanup throws, so a later call
    /// tries again.
    /// </summary>
    private bool _cleaned;

    private NativeCrashArtifactOwner(string reservedPath, string publishedPath, FileStream stream)
    {
        ReservedPath = reservedPath;
        PublishedPath = publishedPath;
        _stream = stream;
    }

    public string ReservedPath { get; }
    public string PublishedPath { get; }

    public FileStream Stream
    {
        get
        {
            lock (_sync)
            {
                // After a failed cleanup, _stream is already null while _cleaned is still false,
                // so this check also rejects that state.
                if (_cleaned || _stream is null)
                {
                    throw CreateLifecycleException(
                        NativeCrashArtifactOperation.AccessReservation,
                        "native_crash_artifact_closed");
                }
                return _stream;
            }
        }
    }

    public static NativeCrashArtifactOwner Reserve(string directoryPath, Guid runId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directoryPath);
        if (runId == Guid.Empty) throw new ArgumentException("Run ID must be non-empty.", nameof(runId));
        // With format N the ID is 32 hex digits without hyphens, giving native_<id>.dmp.pending
        // and the matching .dmp name that recovery also builds.
        var pending = Path.Combine(
            directoryPath,
            "native_" + runId.ToString("N", CultureInfo.InvariantCulture) + ".dmp.pending");
        var final = Path.Combine(
            directoryPath,
            "native_" + runId.ToString("N", CultureInfo.InvariantCulture) + ".dmp");
        try
        {
            Directory.CreateDirectory(directoryPath);
            // CreateNew fails if the pending file already exists, so reserving the same run ID
            // twice ends in the wrapped reservation error. The sharing flags let other handles
            // read, write or delete the file while this one stays open.
            var stream = new FileStream(
                pending,
                FileMode.CreateNew,
                FileAccess.ReadWrite,
                FileShare.ReadWrite | FileShare.Delete,
                bufferSize: 4096,
                FileOptions.WriteThrough);
            return new NativeCrashArtifactOwner(pending, final, stream);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            throw new NativeCrashArtifactException(
                NativeCrashArtifactOperation.Reserve,
                "native_crash_artifact_reservation_failed",
                pending,
                ex);
        }
    }

    /// <summary>Closes and deletes only this invocation's reservation after a proven clean shutdown intent.</summary>
    public void CompleteCleanShutdown()
    {
        lock (_sync)
        {
            // Makes repeated calls a no-op, including Dispose after an explicit shutdown.
            if (_cleaned) return;
            try
            {
                _stream?.Dispose();
                _stream = null;
                if (File.Exists(ReservedPath)) File.Delete(ReservedPath);
                _cleaned = true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                throw new NativeCrashArtifactException(
                    NativeCrashArtifactOperation.CompleteCleanShutdown,
                    "native_crash_artifact_cleanup_failed",
                    ReservedPath,
                    ex);
            }
        }
    }

    /// <summary>
    /// Disposing also deletes the pending file, exactly as a clean shutdown does.
    /// </summary>
    public void Dispose() => CompleteCleanShutdown();

    private NativeCrashArtifactException CreateLifecycleException(
        NativeCrashArtifactOperation operation,
        string diagnosticCode)
        => new(operation, diagnosticCode, ReservedPath);
}
