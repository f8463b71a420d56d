/*
 * Defines combinable flags naming why a preview snapshot does not match a request, and the stages
 * a snapshot request moves through.
 */
namespace CallaVia.Studio.Core.Media;

[Flags]
public enum PreviewSnapshotMismatch
{
    None = 0,
    PublicationDisabled = 1 << 0,
    IncompleteFrame = 1 << 1,
    MissingIdentity = 1 << 2,
    Document = 1 << 3,
    Revision = 1 << 4,
    Slide = 1 << 5,
    PlaybackGeneration = 1 << 6,
    Phase = 1 << 7,
    Time = 1 << 8,
    Transition = 1 << 9,
    AfterFrameId = 1 << 10,

    /// <summary>
    /// The aliases reuse existing bits, so Document | DocumentToken is still the single bit 8.
    /// </summary>
    RetainedFrame = PublicationDisabled,
    IncompleteCameraFrame = IncompleteFrame,
    NoSceneFrameIdentity = MissingIdentity,
    DocumentToken = Document,
    SlideId = Slide,
    TransitionNotAllowed = Transition,
    FrameOrder = AfterFrameId,
}

public enum PreviewSnapshotStage
{
    AwaitingFrame,
    Readback,
    Encoding,
    /// <summary>
    /// ReadingBack is stored as Readback's value 1.
    /// </summary>
    ReadingBack = Readback,
}
