namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

/// <summary>
/// Immutable diagnostics for the imported preview image ring. Callers compare a
/// target raster dimension with the last published raster dimension; publish does
/// not require their equality.
///
/// Design intent:
/// - Snapshot lets the UI diagnostics monitor poll bounded state without joining
///   producer/render locks.
/// - Keeping a small immutable snapshot avoids leaking mutable producer state.
/// - Stage telemetry is kept as nested snapshots with the same immutability
///   contract so diagnostics can be copied into one composite value.
/// </summary>
internal readonly record struct PreviewSwapchainTelemetrySnapshot(
    int TargetWidth,
    int TargetHeight,
    int LastPublishedWidth,
    int LastPublishedHeight,
    long TargetRevision,
    long ImageCreateCount,
    int PendingImageCount,
    int StagedImageCount,
    int RetiringImageCount,
    long RetiringBytes,
    long RetainedBytes,
    long ImageDisposeCompletionCount,
    long ImageDisposeFailureCount,
    long PoolBackpressureDrops,
    long KeyedMutexTimeoutDrops,
    long ExternalPresentDeadlineDrops,
    PreviewProducerStageTelemetrySnapshot ProducerStage,
    PreviewExternalImageWaitTelemetrySnapshot ExternalPresent,
    PreviewImportedImageDisposeTelemetrySnapshot ImportedImageDispose)
{
    /// <summary>
    /// Frame tracing is optional and stays null unless a producer sets it during initialization, so
    /// consumers must handle its absence.
    /// </summary>
    public PreviewFrameTraceSnapshot? FrameTrace { get; init; } = null;
}
