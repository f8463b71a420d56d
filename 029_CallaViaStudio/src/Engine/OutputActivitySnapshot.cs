namespace CallaVia.Studio.Engine;

/// <summary>Counts of running recording and streaming outputs, including those on the shared surface.</summary>
internal readonly record struct OutputActivitySnapshot(
    int RecordingCount,
    int StreamingCount,
    int SharedSurfaceRecordingCount,
    int SharedSurfaceStreamingCount);
