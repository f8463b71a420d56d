namespace CallaVia.Studio.Core.Media;

/// <summary>Last preview observation recorded before a snapshot timeout.</summary>
public sealed record PreviewSnapshotTimeoutDiagnostics(
    PreviewSnapshotStage Stage,
    int ObservedFrameBoundaries,
    long? LastFrameId,
    PreviewSnapshotMismatch LastMismatch);

/// <summary>Reports the last preview observation when no matching snapshot completes before the deadline.</summary>
public sealed class PreviewSnapshotTimeoutException(PreviewSnapshotTimeoutDiagnostics diagnostics)
    : TimeoutException("No matching preview snapshot completed before the deadline.")
{
    /// <summary>
    /// Stage, frame boundary count, last frame id and mismatch as last seen before the deadline
    /// expired.
    /// </summary>
    public PreviewSnapshotTimeoutDiagnostics Diagnostics { get; } = diagnostics;
}
