/*
 * Describes what a preview snapshot request asks for and which rendered frame it came from. A
 * PreviewFrameExpectation is checked against a frame's content identity and frame id. GetMismatch
 * returns a set of flags naming every failed check, and Matches passes only when that set is
 * empty.
 */
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Engine.SceneGraph;

namespace CallaVia.Studio.Engine.Windows.Interfaces;

public sealed record PreviewFrameExpectation(
    string DocumentToken,
    long Revision,
    Guid SlideId,
    long? PlaybackGeneration = null,
    AnimationPhase? Phase = null,
    TimeSpan? Time = null,
    bool AllowTransition = false,
    long? AfterFrameId = null)
{
    public bool Matches(PreviewSnapshotFrame frame) =>
        GetMismatch(frame) == PreviewSnapshotMismatch.None;

    public PreviewSnapshotMismatch GetMismatch(PreviewSnapshotFrame frame)
    {
        var content = frame.Content;
        // Flags are OR-ed together, so one call reports every failed criterion; a frame with the
        // wrong revision that also carries a transition yields Revision | TransitionNotAllowed.
        var mismatch = PreviewSnapshotMismatch.None;
        if (content.DocumentToken != DocumentToken)
        {
            mismatch |= PreviewSnapshotMismatch.DocumentToken;
        }

        if (content.Revision != Revision)
        {
            mismatch |= PreviewSnapshotMismatch.Revision;
        }

        if (content.SlideId != SlideId)
        {
            mismatch |= PreviewSnapshotMismatch.SlideId;
        }

        // Null optional fields are skipped, so an expectation with only token, revision and slide
        // accepts any generation, phase and time.
        if (PlaybackGeneration is { } generation
            && content.PlaybackGeneration != generation)
        {
            mismatch |= PreviewSnapshotMismatch.PlaybackGeneration;
        }

        if (Phase is { } phase
            && content.Phase != phase)
        {
            mismatch |= PreviewSnapshotMismatch.Phase;
        }

        if (Time is { } time
            && content.Time != time)
        {
            mismatch |= PreviewSnapshotMismatch.Time;
        }

        // AllowTransition defaults to false, so a frame with a transition fails unless the caller
        // opts in.
        if (!AllowTransition && content.Transition is not null)
        {
            mismatch |= PreviewSnapshotMismatch.TransitionNotAllowed;
        }

        // The comparison is strict: AfterFrameId 5 rejects frame 5 and accepts frame 6.
        if (AfterFrameId is { } after
            && frame.FrameId <= after)
        {
            mismatch |= PreviewSnapshotMismatch.FrameOrder;
        }

        return mismatch;
    }
}

public readonly record struct PreviewSnapshotFrame(
    long FrameId,
    SceneRenderAudience Audience,
    long RenderStartedQpc,
    long RenderCompletedQpc,
    SceneFrameIdentity Content);

public sealed record PreviewSnapshot(
    byte[] Png,
    PreviewSnapshotFrame? Frame);

public sealed record PreviewSnapshotRequest(
    int Width,
    int Height,
    PreviewFrameExpectation? Expected = null,
    int TimeoutMs = 2000);
