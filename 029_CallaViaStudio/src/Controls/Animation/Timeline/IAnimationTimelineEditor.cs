/*
 * Timeline editing surface: clip-drag commits, key-frame drags, row and key selection, and adding,
 * removing or re-easing keys.
 */
using CallaVia.Studio.ViewModels.Animation;

namespace CallaVia.Studio.Controls.Animation.Timeline;

public interface IAnimationTimelineEditor
{
    void CommitClipDrag(AnimationClipDragCommit commit);

    /// <summary>
    /// The caller owns the returned disposable drag.
    /// </summary>
    IAnimationKeyFrameDrag BeginKeyFrameDrag(AnimationTimelineRow row, int keyFrameIndex);

    void SelectRow(AnimationTimelineRow row);

    void SelectKeyFrame(AnimationTimelineRow row, int keyFrameIndex);

    bool IsKeyFrameSelected(AnimationTimelineRow row, int keyFrameIndex);

    /// <summary>
    /// These edits find a key by its time, while selection uses an index.
    /// </summary>
    bool RemoveKeyFrame(AnimationTimelineRow row, TimeSpan keyTime);

    bool SetKeyFrameEasing(AnimationTimelineRow row, TimeSpan keyTime, Domain.Animations.EasingType easing);

    bool AddKeyFrame(AnimationTimelineRow row, TimeSpan keyTime);
}
