/*
 * Reserves a recording's final file paths by creating an exclusive marker file beside the video,
 * named from the video stem, and holding it open. Acquire checks the paths, creates their parent
 * directories, creates the marker with CreateNew and write-through, and then checks again that no
 * final file has appeared; it deletes the marker if any later step fails. Complete and Abandon
 * each end the lease once. Complete closes and deletes the marker, while Abandon and Dispose only
 * close it, so the marker stays on disk and the stem stays taken.
 */
using System.Security;

namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// Process-local claim on the video artifact and its timeline-derived companions. The
/// marker survives only while writing; an abrupt-exit marker permanently reserves its
/// stem, while a committed marker is removed so the user's stem is reusable.
/// </summary>
internal sealed class RecordingArtifactPathLease : IDisposable
{
    /// <summary>
    /// Replaces the video's extension in the marker name. Because the marker is opened with
    /// CreateNew, an existing file with this name blocks Acquire.
    /// </summary>
    internal const string MarkerSuffix = ".callavia-recording";

    /// <summary>
    /// Held open with FileShare.None while the lease lives; whichever of Complete or Abandon runs
    /// first swaps it to null, so it is disposed at most once.
    /// </summary>
    private FileStream? _markerStream;
    /// <summary>
    /// Is 0 while the lease is live and 1 once Complete or Abandon has run; Interlocked.Exchange
    /// lets the first caller win, and later calls return at once.
    /// </summary>
    private int _terminalState;

    private RecordingArtifactPathLease(
        string videoPath,
        string? separateAudioPath,
        string markerPath,
        FileStream markerStream)
    {
        VideoPath = videoPath;
        SeparateAudioPath = separateAudioPath;
        MarkerPath = markerPath;
        _markerStream = markerStream;
    }

    internal string VideoPath { get; }
    internal string? SeparateAudioPath { get; }
    internal string MarkerPath { get; }

    /// <summary>Atomically validates and reserves paths; callers must still CreateNew each file.</summary>
    internal static RecordingArtifactPathLease Acquire(string videoOutputPath, string? separateAudioOutputPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(videoOutputPath);
        // Reject never-openable roots before first-use containment resolves paths,
        // catches, or disposes them. Keep the original path spelling so a disclosure
        // cannot accidentally resolve a purely lexical operator input first.
        RecordingOutputPathPolicy.EnsureLexicallySupported(videoOutputPath);
        if (!string.IsNullOrWhiteSpace(separateAudioOutputPath))
            RecordingOutputPathPolicy.EnsureLexicallySupported(separateAudioOutputPath);
        string videoPath = RecordingOutputPathPolicy.EnsureSupported(videoOutputPath);
        string? separatePath = string.IsNullOrWhiteSpace(separateAudioOutputPath)
            ? null
            : RecordingOutputPathPolicy.EnsureSupported(separateAudioOutputPath);
        // Compares the strings returned by EnsureSupported, not the raw inputs. The comparison
        // ignores case only on Windows.
        if (separatePath is not null && PathsEqual(videoPath, separatePath))
        {
            throw new ArgumentException(
                "Video and separate-audio artifacts must have different final paths.",
                nameof(separateAudioOutputPath));
        }

        string directory = Path.GetDirectoryName(videoPath)
            ?? throw new ArgumentException("Recording video output path must contain a parent directory.", nameof(videoOutputPath));
        if (separatePath is not null)
        {
            _ = Path.GetDirectoryName(separatePath) ?? throw new ArgumentException(
                "Recording separate-audio output path must contain a parent directory.",
                nameof(separateAudioOutputPath));
            // The separate-audio parent is checked on its own because it may differ from the video
            // directory.
            RecordingOutputPathPolicy.EnsureSupported(Path.GetDirectoryName(separatePath));
        }
        // The marker is keyed on the video stem only, so "take.mp4" and "take.mkv" share the
        // marker "take.callavia-recording".
        string markerPath = GetMarkerPath(videoPath);
        RecordingOutputPathPolicy.EnsureSupported(directory);
        RecordingOutputPathPolicy.EnsureSupported(markerPath);
        // Directories are created before the marker so that the marker's parent exists;
        // Directory.CreateDirectory does not fail when the directory already exists.
        CreateDirectory(directory, "Create recording video directory");
        if (separatePath is not null)
        {
            CreateDirectory(Path.GetDirectoryName(separatePath)!, "Create recording separate-audio directory");
        }

        // Section 1: reject unsupported/final-existing namespaces before the first
        // durable marker so ordinary preflight cannot poison a reusable stem.
        RecordingOutputPathPolicy.EnsureSupported(videoPath);
        if (separatePath is not null) RecordingOutputPathPolicy.EnsureSupported(separatePath);
        RecordingOutputPathPolicy.EnsureSupported(markerPath);

        // Section 2: an exact durable reservation with no adjacent final artifacts.
        FileStream? markerStream = null;
        // Records whether the constructor succeeded, so the catch deletes only a marker this call
        // created, not an existing one that made CreateNew fail.
        bool markerCreated = false;
        try
        {
            markerStream = new FileStream(
                markerPath,
                new FileStreamOptions
                {
                    Mode = FileMode.CreateNew,
                    Access = FileAccess.Write,
                    Share = FileShare.None,
                    BufferSize = 4096,
                    Options = FileOptions.WriteThrough,
                });
            markerCreated = true;
            // Forces the empty marker to disk before the final paths are checked again, so the
            // reservation is durable before the lease is handed out.
            markerStream.Flush(flushToDisk: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            try
            {
                DisposeMarkerStream(markerStream);
            }
            catch (Exception)
            {
                // Best effort only. Prefer the original filesystem failure.
            }
            if (markerCreated) TryDeleteUncommittedMarker(markerPath);

            // The operation label shows whether the failure came before or after the marker file
            // existed.
            throw RecordingPathDisclosure.CreateIOException(
                markerCreated ? "Durably reserve recording artifact namespace" : "Reserve recording artifact namespace",
                markerPath,
                ex);
        }

        try
        {
            // Section 3: guard the reservation claim race. Another process may have
            // created an artifact or changed final components after section 1.
            EnsureFinalPathAvailable(videoPath, "video");
            if (separatePath is not null) EnsureFinalPathAvailable(separatePath, "separate audio");

            // Ownership of markerStream passes to the lease here; the catch below runs only if a
            // check throws before this point.
            return new RecordingArtifactPathLease(videoPath, separatePath, markerPath, markerStream);
        }
        catch (Exception ex)
        {
            try
            {
                DisposeMarkerStream(markerStream);
            }
            catch (Exception closeEx)
            {
                CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Warn(
                    nameof(RecordingArtifactPathLease),
                    RecordingPathDisclosure.FormatFailure("Close rejected recording marker", markerPath, closeEx));
            }
            TryDeleteUncommittedMarker(markerPath);
            // Rethrows the original exception with its stack trace intact; the bare throw after it
            // is never reached and only lets the catch block end in a throw.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex).Throw();
            throw;
        }
    }

    /// <summary>
    /// For example, C:\rec\take.mp4 gives C:\rec\take.callavia-recording, and a relative path is
    /// first resolved against the current directory. C:\rec\.mp4 has an empty stem and throws
    /// ArgumentException, while errors from resolving the path become InvalidOperationException.
    /// </summary>
    internal static string GetMarkerPath(string videoOutputPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(videoOutputPath);
        string fullPath;
        try
        {
            fullPath = Path.GetFullPath(videoOutputPath);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or SecurityException)
        {
            throw new InvalidOperationException(
                RecordingPathDisclosure.FormatFailure("Resolve recording marker path", videoOutputPath, ex));
        }
        string? directory = Path.GetDirectoryName(fullPath);
        string fileStem = Path.GetFileNameWithoutExtension(fullPath);
        if (string.IsNullOrWhiteSpace(directory) || string.IsNullOrWhiteSpace(fileStem))
            throw new ArgumentException("Recording output path must contain a parent directory and file name.", nameof(videoOutputPath));
        return Path.Combine(directory, fileStem + MarkerSuffix);
    }

    /// <summary>Release the process claim and remove a committed marker (best effort).</summary>
    internal void Complete()
    {
        // The stream is closed before the delete because it was opened with FileShare.None. A
        // failed close or delete is only logged, which leaves the marker on disk and the stem
        // reserved.
        if (Interlocked.Exchange(ref _terminalState, 1) != 0) return;
        FileStream? markerStream = Interlocked.Exchange(ref _markerStream, null);
        try
        {
            DisposeMarkerStream(markerStream);
            RecordingOutputPathPolicy.EnsureSupported(MarkerPath);
            File.Delete(MarkerPath);
        }
        catch (Exception ex)
        {
            CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Warn(
                nameof(RecordingArtifactPathLease),
                RecordingPathDisclosure.FormatFailure(
                    "Remove committed recording marker; future takes will use a suffix",
                    MarkerPath,
                    ex));
        }
    }

    /// <summary>Release only the process claim: leave all user media and the stem permanently occupied.</summary>
    internal void Abandon()
    {
        if (Interlocked.Exchange(ref _terminalState, 1) != 0) return;
        FileStream? markerStream = Interlocked.Exchange(ref _markerStream, null);
        // Only the handle is closed, so the marker file stays on disk and keeps blocking CreateNew
        // for this stem. A close failure propagates from here, unlike in Complete.
        DisposeMarkerStream(markerStream);
    }

    /// <summary>
    /// Disposing without calling Complete is treated as an abandoned take, so a using block alone
    /// leaves the stem reserved.
    /// </summary>
    public void Dispose() => Abandon();

    private static void EnsureFinalPathAvailable(string path, string artifactName)
    {
        RecordingOutputPathPolicy.EnsureSupported(path);
        // A directory with the final name also counts as taken, since the artifact file could not
        // be created there.
        if (File.Exists(path) || Directory.Exists(path))
        {
            throw new IOException(
                $"Recording {artifactName} final path " +
                $"'{RecordingPathDisclosure.GetSafeName(path)}' already exists.");
        }
    }

    private static void CreateDirectory(string directory, string operation)
    {
        try
        {
            Directory.CreateDirectory(directory);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or SecurityException)
        {
            throw RecordingPathDisclosure.CreateIOException(operation, directory, ex);
        }
    }

    private static void DisposeMarkerStream(FileStream? markerStream)
    {
        if (markerStream is null) return;
        try
        {
            markerStream.Dispose();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access failures are wrapped with the marker path; other exceptions pass
            // through unchanged.
            throw RecordingPathDisclosure.CreateIOException("Close recording marker", markerStream.Name, ex);
        }
    }

    private static bool PathsEqual(string left, string right)
    {
        // With this rule, C:\A.mp4 and c:\a.mp4 count as one path on Windows but as two paths
        // elsewhere.
        StringComparison comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        return string.Equals(left, right, comparison);
    }

    /// <summary>
    /// Called only on failure paths. Any error is logged instead of thrown, so the exception that
    /// caused the cleanup is the one the caller sees.
    /// </summary>
    private static void TryDeleteUncommittedMarker(string markerPath)
    {
        try
        {
            RecordingOutputPathPolicy.EnsureSupported(markerPath);
            File.Delete(markerPath);
        }
        catch (Exception ex)
        {
            CallaVia.Studio.Engine.Diagnostics.DiagnosticsLogger.Warn(
                nameof(RecordingArtifactPathLease),
                RecordingPathDisclosure.FormatFailure("Remove unused recording marker", markerPath, ex));
        }
    }
}
