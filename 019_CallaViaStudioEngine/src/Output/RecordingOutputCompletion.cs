/*
 * Validates and records the finished artifacts of a recording output. Create turns the video path
 * and every audio track path into full paths, checks that the tracks are distinct, number at most
 * six and do not reuse the video path. It then accepts the runtime metrics observation only if it
 * belongs to the same output, is a Recording session and has reached the Terminal lifecycle. Each
 * contract failure is raised as a RecordingOutputCompletionContractException carrying a failure
 * code, the output ID, the session ID (0 without an observation) and the offending path.
 * RebindPublishedPath later moves the video path to a remux target and keeps the audio tracks and
 * metrics.
 */
using System.Runtime.InteropServices;
using System.Collections.Immutable;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Engine.Output;

public sealed record RecordingArtifactBundle
{
    internal RecordingArtifactBundle(
        string videoPath,
        string? programAudioPath,
        IEnumerable<string>? audioTrackPaths = null)
    {
        VideoPath = videoPath;
        // An explicit track list takes precedence, and programAudioPath is then ignored. Without
        // one, a single program audio path becomes a one-element array, and null yields an empty
        // array.
        AudioTrackPaths = audioTrackPaths is not null
            ? [.. audioTrackPaths]
            : programAudioPath is null
                ? []
                : ImmutableCollectionsMarshal.AsImmutableArray(new[] { programAudioPath });
    }
    public string VideoPath { get; }
    /// <summary>
    /// Derived rather than stored, so it can never disagree with AudioTrackPaths: it is the first
    /// track, or null when there are none.
    /// </summary>
    public string? ProgramAudioPath =>
        AudioTrackPaths.IsEmpty ? null : AudioTrackPaths[0];
    public ImmutableArray<string> AudioTrackPaths { get; }
}

internal enum RecordingOutputCompletionFailure
{
    InvalidOutputId, InvalidArtifactPath, RuntimeSessionMissing,
    OutputIdMismatch, OutputKindMismatch, RuntimeSessionNotTerminal,
    SeparateAudioPathMatchesVideo,
    SourcePathMismatch, TargetPathMatchesSource, TargetPathMatchesSeparateAudio,
    CallerMissing, CallerMismatch,
    TargetArtifactAlreadyExists, OutputDirectoryAlreadyExists,
    OutputPublicationRollbackFailed, OutputSecurityFailure, UnexpectedFailure,
    Incomplete, MissingArtifactBinding
}

/// <summary>
/// Derives from InvalidOperationException, so handlers for that type also catch it.
/// RuntimeSessionId is 0 when it was built without a metrics observation (see CreateException).
/// </summary>
internal sealed class RecordingOutputCompletionContractException : InvalidOperationException
{
    internal RecordingOutputCompletionContractException(
        RecordingOutputCompletionFailure failure, int outputId, long runtimeSessionId,
        string? artifactPath, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Failure = failure;
        OutputId = outputId;
        RuntimeSessionId = runtimeSessionId;
        ArtifactPath = artifactPath;
    }
    internal RecordingOutputCompletionFailure Failure { get; }
    internal int OutputId { get; }
    internal long RuntimeSessionId { get; }
    internal string? ArtifactPath { get; }
}

internal sealed record RecordingOutputCompletion
{
    /// <summary>
    /// Private, so outside code obtains instances through Create or RebindPublishedPath, both of
    /// which validate first.
    /// </summary>
    RecordingOutputCompletion(
        int outputId,
        RecordingArtifactBundle artifacts,
        OutputRuntimeMetricsObservation runtimeMetrics)
    {
        OutputId = outputId;
        Artifacts = artifacts;
        RuntimeMetrics = runtimeMetrics;
    }
    internal int OutputId { get; }
    internal RecordingArtifactBundle Artifacts { get; }
    internal string Path => Artifacts.VideoPath;
    internal string? SeparateAudioPath => Artifacts.ProgramAudioPath;
    internal OutputRuntimeMetricsObservation RuntimeMetrics { get; }

    internal static RecordingOutputCompletion Create(
        int outputId,
        string artifactPath,
        OutputRuntimeMetricsObservation? runtimeMetrics,
        string? separateAudioArtifactPath = null,
        IReadOnlyList<string>? audioTrackPaths = null)
    {
        // Zero or negative IDs are rejected before any path work is done.
        if (outputId <= 0)
            throw CreateException(RecordingOutputCompletionFailure.InvalidOutputId, outputId,
                runtimeMetrics, artifactPath,
                "Recording completion output ID must be positive.");

        // Relative paths are resolved by GetFullPath against the current directory. Null, blank or
        // malformed paths surface as InvalidArtifactPath.
        var canonicalPath = CanonicalizePath(outputId, runtimeMetrics, artifactPath);
        var canonicalAudioPath = CanonicalizeOptionalPath(
            outputId, runtimeMetrics, separateAudioArtifactPath);
        IReadOnlyList<string>? requestedAudioPaths = audioTrackPaths;
        // With no track list, the optional separate audio path becomes the list. For example,
        // separate path "a.wav" with tracks null gives one track, the full path of a.wav.
        if (audioTrackPaths == null)
        {
            if (canonicalAudioPath != null)
                requestedAudioPaths = [canonicalAudioPath];
            else
                requestedAudioPaths = [];
        }

        var canonicalAudioPaths = requestedAudioPaths
            .Select(path => CanonicalizePath(outputId, runtimeMetrics, path))
            .ToImmutableArray();
        // Any track equal to the video path fails. PathEquals ignores case on Windows and compares
        // ordinally elsewhere.
        if (canonicalAudioPaths.Any(path => PathEquals(canonicalPath, path)))
            throw CreateException(RecordingOutputCompletionFailure.SeparateAudioPathMatchesVideo,
                outputId, runtimeMetrics, canonicalAudioPath,
                "Separate program audio artifact must not reuse the video artifact path.");
        // Duplicates use the same platform rule. On Windows, "C:\a.wav" and "c:\A.WAV" collapse to
        // one entry, so Distinct counts 1 against a length of 2 and a plain ArgumentException is
        // thrown rather than a contract exception.
        if (canonicalAudioPaths.Distinct(
            OperatingSystem.IsWindows()
                ? StringComparer.OrdinalIgnoreCase
                : StringComparer.Ordinal).Count() != canonicalAudioPaths.Length)
            throw new ArgumentException("Audio artifact paths must be distinct.", nameof(audioTrackPaths));
        // Six tracks pass, and a seventh throws.
        if (canonicalAudioPaths.Length > 6)
            throw new ArgumentException(
                "Too many separate audio artifacts.", nameof(audioTrackPaths));
        // When both a separate audio path and a track list are given, the separate path must equal
        // the first track. A separate path with an empty list also fails here.
        if (canonicalAudioPath != null
            && (canonicalAudioPaths.IsEmpty
                || !PathEquals(canonicalAudioPath, canonicalAudioPaths[0])))
            throw new ArgumentException(
                "Primary audio path must match the first track artifact.", nameof(audioTrackPaths));
        // From here the primary audio path is the first track or null, matching what the bundle
        // derives from the list it receives.
        canonicalAudioPath = canonicalAudioPaths.IsEmpty ? null : canonicalAudioPaths[0];

        // Metrics are checked only after all paths, so a bad path is reported as
        // InvalidArtifactPath even when metrics are also missing. The session ID must be positive.
        if (!runtimeMetrics.HasValue || runtimeMetrics.Value.SessionId <= 0)
            throw CreateException(RecordingOutputCompletionFailure.RuntimeSessionMissing,
                outputId, runtimeMetrics, canonicalPath,
                "Recording completion requires a retained runtime metrics session.");
        var observation = runtimeMetrics.Value;
        // The checks run in order: output ID, then kind, then lifecycle. For example, completion
        // output 3 with metrics for output 4 fails with OutputIdMismatch before kind or lifecycle
        // are examined.
        if (observation.OutputId != outputId)
            throw CreateException(RecordingOutputCompletionFailure.OutputIdMismatch, outputId,
                observation, canonicalPath,
                $"Runtime metrics output {observation.OutputId} does not match completion " +
                $"output {outputId}.");
        if (observation.Kind != OutputSessionKind.Recording)
            throw CreateException(RecordingOutputCompletionFailure.OutputKindMismatch, outputId,
                observation, canonicalPath,
                $"Runtime metrics kind {observation.Kind} cannot certify a recording artifact.");
        if (observation.Snapshot.Lifecycle != OutputRuntimeMetricsLifecycle.Terminal)
            throw CreateException(
                RecordingOutputCompletionFailure.RuntimeSessionNotTerminal, outputId, observation,
                canonicalPath, $"Runtime metrics session {observation.SessionId} is " +
                $"{observation.Snapshot.Lifecycle}, not Terminal.");

        return new RecordingOutputCompletion(outputId,
            new RecordingArtifactBundle(
                canonicalPath, canonicalAudioPath, canonicalAudioPaths),
            observation);
    }

    /// <summary>
    /// Returns a new completion and leaves this one unchanged. The expected source must equal the
    /// current video path, and the target must differ from it and from every audio track.
    /// </summary>
    internal RecordingOutputCompletion RebindPublishedPath(
        string expectedSourcePath,
        string targetPath)
    {
        var canonicalExpected = CanonicalizePath(
            OutputId, RuntimeMetrics, expectedSourcePath);
        if (!PathEquals(Path, canonicalExpected))
            throw CreateException(RecordingOutputCompletionFailure.SourcePathMismatch, OutputId,
                RuntimeMetrics, canonicalExpected,
                $"Engine-published artifact '{Path}' does not match remux source " +
                $"'{canonicalExpected}'.");
        var canonicalTarget = CanonicalizePath(OutputId, RuntimeMetrics, targetPath);
        if (PathEquals(Path, canonicalTarget))
            throw CreateException(RecordingOutputCompletionFailure.TargetPathMatchesSource,
                OutputId, RuntimeMetrics, canonicalTarget,
                "Remux target must be a distinct published artifact path.");
        if (Artifacts.AudioTrackPaths.Any(path => PathEquals(path, canonicalTarget)))
            throw CreateException(RecordingOutputCompletionFailure.TargetPathMatchesSeparateAudio,
                OutputId, RuntimeMetrics, canonicalTarget,
                "Remux target must not replace the published separate audio artifact.");
        // Audio tracks and metrics carry over as-is. Because a track list is passed, the bundle
        // constructor takes its audio from that list, not from SeparateAudioPath.
        return new RecordingOutputCompletion(
            OutputId,
            new RecordingArtifactBundle(
                canonicalTarget,
                SeparateAudioPath,
                Artifacts.AudioTrackPaths),
            RuntimeMetrics);
    }

    static string? CanonicalizeOptionalPath(
        int outputId,
        OutputRuntimeMetricsObservation? runtimeMetrics,
        string? artifactPath)
        => artifactPath is null
            ? null
            : CanonicalizePath(outputId, runtimeMetrics, artifactPath);

    /// <summary>
    /// ThrowIfNullOrWhiteSpace and GetFullPath failures of the listed types are rewrapped as
    /// InvalidArtifactPath, with the original as inner exception. Any other exception type
    /// propagates unchanged.
    /// </summary>
    static string CanonicalizePath(
        int outputId, OutputRuntimeMetricsObservation? runtimeMetrics, string? artifactPath)
    {
        try
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(artifactPath);
            return System.IO.Path.GetFullPath(artifactPath);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or
            PathTooLongException)
        {
            throw CreateException(RecordingOutputCompletionFailure.InvalidArtifactPath, outputId,
                runtimeMetrics, artifactPath,
                "Recording completion artifact path is invalid.", ex);
        }
    }

    /// <summary>
    /// Compares the path strings only, so two spellings of one file that GetFullPath does not unify
    /// count as different.
    /// </summary>
    static bool PathEquals(string left, string right)
        => string.Equals(left, right,
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal);

    /// <summary>
    /// A null observation is reported with session ID 0.
    /// </summary>
    static RecordingOutputCompletionContractException CreateException(
        RecordingOutputCompletionFailure failure, int outputId,
        OutputRuntimeMetricsObservation? runtimeMetrics, string? artifactPath,
        string message, Exception? innerException = null)
        => new(failure, outputId, runtimeMetrics?.SessionId ?? 0, artifactPath,
            message, innerException);
}

/// <summary>
/// As a record struct it has value equality, so two snapshots are equal only when every field
/// matches.
/// </summary>
internal readonly record struct RetainedFileSnapshot(
    ulong Device,
    ulong File,
    long Length,
    long Modified,
    long ModifiedSubseconds,
    long Changed,
    long ChangedSubseconds,
    uint Links);
