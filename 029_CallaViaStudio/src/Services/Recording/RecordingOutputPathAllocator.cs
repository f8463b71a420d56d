/*
 * Picks a video file path in an output directory whose name, and the names of every companion file
 * the settings imply, are not yet taken. Each route first builds a base name from the injected
 * clock: seconds for primary recordings, or a caller's name plus milliseconds for named ones.
 * Allocate then tries that base name and numbered variants in turn until HasPlannedPathCollision
 * finds none of the planned files. Every path passes through RecordingOutputPathPolicy, and
 * BuildPath rejects names that land outside the directory. The clock and existence check can be
 * injected, and default to system time and the file system.
 */
using System.Globalization;
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Services.Recording;

internal sealed class RecordingOutputPathAllocator
{
    private readonly Func<DateTimeOffset> _utcNow;
    private readonly Func<string, bool> _pathExists;

    internal RecordingOutputPathAllocator()
        : this(GetSystemUtcNow, PathExistsOnDisk)
    {
    }

    internal RecordingOutputPathAllocator(Func<DateTimeOffset> utcNow)
        : this(utcNow, PathExistsOnDisk)
    {
    }

    internal RecordingOutputPathAllocator(
        Func<DateTimeOffset> utcNow,
        Func<string, bool> pathExists)
    {
        ArgumentNullException.ThrowIfNull(utcNow);
        ArgumentNullException.ThrowIfNull(pathExists);
        _utcNow = utcNow;
        _pathExists = pathExists;
    }

    /// <summary>
    /// The plan variants wrap the allocated video path with RecordingOutputArtifactPlan.Create,
    /// using the same settings.
    /// </summary>
    internal RecordingOutputArtifactPlan AllocatePrimaryPlan(
        string outputDirectory,
        RecorderSettings settings,
        bool includeSubtitleSidecar) =>
        RecordingOutputArtifactPlan.Create(
            AllocatePrimary(outputDirectory, settings, includeSubtitleSidecar),
            settings);

    internal string AllocatePrimary(
        string outputDirectory,
        RecorderSettings settings,
        bool includeSubtitleSidecar)
    {
        // The time is converted to UTC first, so the clock's offset does not change the name. With
        // one-second resolution, two primary takes started in the same second get the same base
        // name, and the numeric suffix in Allocate separates them.
        var utcNow = _utcNow().UtcDateTime;
        // Invariant culture keeps the digits and separators of the name fixed whatever the current
        // culture is.
        var baseName = string.Create(
            CultureInfo.InvariantCulture,
            $"recording_{utcNow:yyyy-MM-dd_HH-mm-ss}");
        return Allocate(outputDirectory, baseName, settings, includeSubtitleSidecar);
    }

    internal RecordingOutputArtifactPlan AllocateNamedPlan(
        string outputDirectory,
        string safeBaseName,
        RecorderSettings settings) =>
        RecordingOutputArtifactPlan.Create(
            AllocateNamed(outputDirectory, safeBaseName, settings),
            settings);

    internal string AllocateNamed(
        string outputDirectory,
        string safeBaseName,
        RecorderSettings settings)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(safeBaseName);
        var utcNow = _utcNow().UtcDateTime;
        // The safe base name is inserted as given; BuildPath later throws if it escapes the
        // directory. Named allocations never check for a subtitle sidecar.
        var baseName = string.Create(
            CultureInfo.InvariantCulture,
            $"{safeBaseName}_{utcNow:yyyy-MM-dd_HH-mm-ss-fff}");
        return Allocate(outputDirectory, baseName, settings, includeSubtitleSidecar: false);
    }

    private string Allocate(
        string outputDirectory,
        string baseName,
        RecorderSettings settings,
        bool includeSubtitleSidecar)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputDirectory);
        ArgumentNullException.ThrowIfNull(settings);
        // The trailing separator is trimmed so the directory matches Path.GetDirectoryName output
        // in BuildPath.
        var canonicalDirectory = Path.TrimEndingDirectorySeparator(
            RecordingOutputPathPolicy.EnsureSupported(outputDirectory));
        // Suffix 0 uses the bare base name, and 1 and 2 append "-001" and "-002". From 1000 on,
        // the suffix widens to four or more digits, such as "-1000".
        for (var suffix = 0; ; suffix++)
        {
            var candidateBaseName = BuildCandidateBaseName(baseName, suffix);
            var videoPath = BuildPath(
                canonicalDirectory,
                candidateBaseName,
                "." + settings.GetFileExtension());
            if (!HasPlannedPathCollision(
                    canonicalDirectory,
                    candidateBaseName,
                    videoPath,
                    settings,
                    includeSubtitleSidecar)) return videoPath;
            // Stopping at int.MaxValue keeps the suffix from overflowing into negative numbers.
            if (suffix == int.MaxValue) throw new IOException(
                $"No collision-free recording output path is available for '{baseName}'.");
        }
    }

    private static string BuildCandidateBaseName(string baseName, int suffix) =>
        suffix == 0
            ? baseName
            : string.Create(CultureInfo.InvariantCulture,
                $"{baseName}-{suffix:D3}");

    private bool HasPlannedPathCollision(
        string canonicalDirectory,
        string candidateBaseName,
        string videoPath,
        RecorderSettings settings,
        bool includeSubtitleSidecar)
    {
        // A candidate is rejected if any one of its planned files exists, so all files of a take
        // share one candidate base name.
        if (PathExists(videoPath)) return true;
        if (settings.SaveSeparateAudioTrack)
        {
            // Six fixed track names are checked, from .audio_1.wav through .audio_6.wav.
            for (var track = 1;
                 track <= 6;
                 track++)
            {
                if (PathExists(BuildPath(
                        canonicalDirectory,
                        candidateBaseName,
                        $".audio_{track}.wav"))) return true;
            }
        }

        // The remux target, with the settings' target extension, is checked only when the settings
        // need a post-recording remux.
        if (settings.NeedsPostRecordingRemux && PathExists(BuildPath(
                canonicalDirectory,
                candidateBaseName,
                "." + settings.GetTargetExtension()))) return true;
        if (includeSubtitleSidecar && PathExists(BuildPath(
                canonicalDirectory,
                candidateBaseName,
                ".srt"))) return true;
        // The marker path is derived from the video path by RecordingArtifactPathLease and is
        // checked in every case.
        return PathExists(RecordingArtifactPathLease.GetMarkerPath(videoPath));
    }

    private static string BuildPath(
        string canonicalDirectory,
        string candidateBaseName,
        string extension)
    {
        // GetFullPath resolves ".." segments. A base name such as "../x" therefore lands in the
        // parent directory and fails the comparison below.
        var path = Path.GetFullPath(
            Path.Combine(canonicalDirectory, candidateBaseName + extension));
        // Windows paths are compared case-insensitively, and paths on other systems exactly.
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        if (!string.Equals(
                Path.GetDirectoryName(path),
                canonicalDirectory,
                comparison))
            throw new InvalidOperationException(
                "Recording output base name escaped the configured directory.");
        return path;
    }

    private bool PathExists(string path)
    {
        // Each probed path goes through the policy before the existence check, and that call can
        // throw.
        var validated = RecordingOutputPathPolicy.EnsureSupported(path);
        return _pathExists(validated);
    }

    /// <summary>
    /// A directory with the candidate name also counts as taken.
    /// </summary>
    private static bool PathExistsOnDisk(string path) =>
        File.Exists(path) || Directory.Exists(path);

    private static DateTimeOffset GetSystemUtcNow() => DateTimeOffset.UtcNow;
}
