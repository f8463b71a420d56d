using CallaVia.Studio.Engine;

namespace CallaVia.Studio.Services.Recording;

/// <summary>
/// An immutable disk reservation plan for every file that one normal recording
/// can become. It derives names from the engine's canonical header paths, so
/// the cap and UI preparation never assume that MKV becomes MP4 by replacing
/// the last characters of a file name.
/// </summary>
internal sealed class RecordingOutputArtifactPlan
{
    private RecordingOutputArtifactPlan(
        string videoPath,
        string? remuxTargetPath,
        string? separateAudioPath)
    {
        VideoPath = videoPath;
        RemuxTargetPath = remuxTargetPath;
        SeparateAudioPath = separateAudioPath;
    }

    internal string VideoPath { get; }
    internal string? RemuxTargetPath { get; }
    internal string? SeparateAudioPath { get; }

    internal static RecordingOutputArtifactPlan Create(string videoPath, RecorderSettings settings)
    {
        // The extension check needs the canonical path, so a relative path cannot slip a different
        // extension past the comparison.
        ArgumentException.ThrowIfNullOrWhiteSpace(videoPath);
        ArgumentNullException.ThrowIfNull(settings);

        var canonicalVideoPath = Path.GetFullPath(videoPath);
        var promisedExtension = "." + settings.GetFileExtension();
        // The comparison ignores case, so ".MKV" matches a promised ".mkv".
        if (!string.Equals(
                Path.GetExtension(canonicalVideoPath),
                promisedExtension,
                StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException(
                "Prepared video path does not match the recorder container plan.",
                nameof(videoPath));

        // The engine derives its remux destination from its already proven
        // video file name. Do not substitute only the trailing three/four
        // letters of the display path: a deliberately named file must not gain
        // or lose anything before its proven extension.
        var remuxTarget = settings.NeedsPostRecordingRemux
            ? Path.ChangeExtension(canonicalVideoPath, "." + settings.GetTargetExtension())
            : null;
        // The audio path comes from the engine's own helper, so the plan names the same file the
        // engine writes.
        var separateAudio = settings.SaveSeparateAudioTrack
            ? SceneGraphCaptureEngine.CreateSeparateAudioOutputPath(canonicalVideoPath)
            : null;
        return new RecordingOutputArtifactPlan(canonicalVideoPath, remuxTarget, separateAudio);
    }
}
