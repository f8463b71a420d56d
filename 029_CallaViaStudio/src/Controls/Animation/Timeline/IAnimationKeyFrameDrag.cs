/*
 * Disposable key-frame drag: Move takes each new key time and returns an int, and Cancel abandons
 * the drag.
 */
namespace CallaVia.Studio.Controls.Animation.Timeline;

public interface IAnimationKeyFrameDrag : IDisposable
{
    int Move(TimeSpan keyTime);

    void Cancel();
}
