using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Project;

namespace CallaVia.Studio.ViewModels.Animation;

/// <summary>
/// The end of a clip drag on the timeline: the entry's timing before the drag and after it,
/// committed as one history step.
/// </summary>
public sealed record AnimationClipDragCommit(
    Scene Scene,
    AnimationEntry Entry,
    TimeSpan OriginalDelay,
    TimeSpan OriginalDuration,
    TimeSpan FinalDelay,
    TimeSpan FinalDuration);
