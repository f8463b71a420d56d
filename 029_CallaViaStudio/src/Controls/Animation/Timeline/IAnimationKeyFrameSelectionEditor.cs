/*
 * Key-frame selection on timeline rows: one key chosen by row and index under a selection mode, or
 * many keys at once with an additive flag.
 */
using CallaVia.Studio.ViewModels.Animation;

namespace CallaVia.Studio.Controls.Animation.Timeline;

public enum KeyFrameSelectionMode
{
    Replace,
    Toggle,
    Range,
    Preserve
}

public interface IAnimationKeyFrameSelectionEditor
{
    void SelectKeyFrame(
        AnimationTimelineRow row,
        int index,
        KeyFrameSelectionMode mode);

    /// <summary>
    /// Each pair names a timeline row and a key-frame index within that row.
    /// </summary>
    void SelectKeyFrames(
        IEnumerable<(AnimationTimelineRow Row, int Index)> keys,
        bool additive);
}
