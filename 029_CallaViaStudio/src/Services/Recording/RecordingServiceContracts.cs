/*
 * Declares the recording output contracts. Agent and mini recordings each start from settings, the
 * main video configuration, an output path and a display name, and each stop takes the operation
 * that its start returned. A volume reader reports free disk space, and the disk space levels
 * grade it.
 */
using CallaVia.Studio.Engine;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Services.Recording;

internal interface IAgentRecordingServiceOutput {
    Task<RecordingOutputOperation> StartAgentRecordingOutputAsync(
        RecorderSettings settings,
        RecorderConfiguration mainVideoConfiguration,
        string outputPath,
        string displayName,
        CancellationToken cancellationToken,
        Func<CancellationToken, Task> validateDocument);

    Task<RecordingOutputCompletion> StopAgentRecordingOutputAsync(RecordingOutputOperation operation, CancellationToken cancellationToken);
}

internal interface IMiniRecordingServiceOutput {
    Task<RecordingOutputOperation> StartMiniRecordingOutputAsync(
        RecorderSettings settings,
        RecorderConfiguration mainVideoConfiguration,
        string outputPath,
        string displayName,
        CancellationToken cancellationToken,
        RecordedTakeOrigin? origin = null);

    Task<RecordingArtifactBundle> StopMiniRecordingOutputAsync(RecordingOutputOperation operation, CancellationToken cancellationToken);
}

internal interface IRecordingVolumeSpaceReader {
    /// <summary>
    /// Turns a path into a volume identity, which GetAvailableFreeSpace then takes instead of the
    /// path.
    /// </summary>
    string ResolveVolumeIdentity(string path);
    long GetAvailableFreeSpace(string volumeIdentity);
}

/// <summary>
/// Unmonitored is another name for Unknown, the zero value.
/// </summary>
internal enum RecordingDiskSpaceLevel { Unknown, Normal, Warning, Critical, Exhausted, Unmonitored = Unknown }
