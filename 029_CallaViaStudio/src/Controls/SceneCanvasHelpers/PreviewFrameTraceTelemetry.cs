/*
 * Keeps the latest stage, publish and external-update-completed trace events, each with a copy of
 * up to 64 per-camera contributions. It also keeps running counts of discards, of frames without a
 * specified identity and of frames with incomplete camera traces. All writes and the snapshot run
 * under one lock. Snapshot copies the camera arrays, so callers get data that later records cannot
 * change.
 */
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.Windows.Components;

namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

internal readonly record struct PreviewFrameTraceEvent(
    PreviewFrameIdentity Frame,
    long ImageId,
    long TargetRevision,
    long EventQpc,
    bool CameraTraceComplete);

internal sealed record PreviewFrameTraceSnapshot(
    PreviewFrameTraceEvent Staged,
    PreviewFrameTraceEvent Published,
    PreviewFrameTraceEvent ExternalUpdateCompleted,
    long DiscardedFrames,
    long MissingFrameIdentities,
    long IncompleteCameraTraces,
    CameraFrameTraceContribution[] StagedCameras,
    CameraFrameTraceContribution[] PublishedCameras,
    CameraFrameTraceContribution[] CompletedCameras);

internal sealed class PreviewFrameTraceTelemetry
{
    private readonly Lock _gate = new();
    /// <summary>
    /// Fixed 64-entry buffers are reused by each record, and ValidateCapacity keeps inputs within
    /// their length.
    /// </summary>
    private readonly CameraFrameTraceContribution[] _staged = new CameraFrameTraceContribution[64];
    private readonly CameraFrameTraceContribution[] _published = new CameraFrameTraceContribution[64];
    private readonly CameraFrameTraceContribution[] _completed = new CameraFrameTraceContribution[64];
    private PreviewFrameTraceEvent _stage;
    private PreviewFrameTraceEvent _publish;
    private PreviewFrameTraceEvent _complete;
    private int _stagedCount;
    private int _publishedCount;
    private int _completedCount;
    private long _discarded;
    private long _missing;
    private long _incomplete;

    internal void RecordStage(in PreviewFrameTraceEvent frame, ReadOnlySpan<CameraFrameTraceContribution> cameras)
    {
        // The check runs before the lock is taken, so an oversized span throws and leaves the
        // previous record untouched.
        ValidateCapacity(cameras.Length);
        using (_gate.EnterScope())
        {
            _stage = frame;
            Copy(cameras, _staged, ref _stagedCount);
            // Only stage records feed the missing-identity and incomplete-trace counters; publish
            // and completion records do not.
            if (!frame.Frame.IsSpecified) { _missing++; }
            if (!frame.CameraTraceComplete) { _incomplete++; }
        }
    }

    internal void RecordPublish(in PreviewFrameTraceEvent frame, ReadOnlySpan<CameraFrameTraceContribution> cameras)
    {
        ValidateCapacity(cameras.Length);
        using (_gate.EnterScope())
        {
            _publish = frame;
            Copy(cameras, _published, ref _publishedCount);
        }
    }

    internal void RecordExternalUpdateCompleted(in PreviewFrameTraceEvent frame, ReadOnlySpan<CameraFrameTraceContribution> cameras)
    {
        ValidateCapacity(cameras.Length);
        using (_gate.EnterScope())
        {
            _complete = frame;
            Copy(cameras, _completed, ref _completedCount);
        }
    }

    internal void RecordDiscard()
    {
        using (_gate.EnterScope())
        {
            _discarded++;
        }
    }

    internal PreviewFrameTraceSnapshot Snapshot()
    {
        using (_gate.EnterScope())
        {
            // Each camera buffer is trimmed to its current count and copied with ToArray, so the
            // snapshot does not share the reused buffers.
            return new(
                _stage,
                _publish,
                _complete,
                _discarded,
                _missing,
                _incomplete,
                _staged.AsSpan(0, _stagedCount).ToArray(),
                _published.AsSpan(0, _publishedCount).ToArray(),
                _completed.AsSpan(0, _completedCount).ToArray());
        }
    }

    private static void Copy(
        ReadOnlySpan<CameraFrameTraceContribution> source,
        Span<CameraFrameTraceContribution> destination,
        ref int count)
    {
        source.CopyTo(destination);
        // Clears leftover entries from a longer previous record. For example, with a previous
        // count of 5 and a new length of 3, indices 3 and 4 are cleared, so stale contributions do
        // not linger in the buffer.
        if (count > source.Length)
        {
            int start = source.Length;
            destination.Slice(start, count - start).Clear();
        }

        count = source.Length;
    }

    private static void ValidateCapacity(int count)
    {
        // Throws above 64, the buffer length; exactly 64 is allowed.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(
            count,
            64);
    }
}
