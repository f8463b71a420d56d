/*
 * Immutable data for SlideNavigator.SlideChanged that pairs both indices with their slides. Either
 * slide may be null, for example when the earlier index is -1.
 */
namespace CallaVia.Studio.Domain.Presentation;

/// <summary>
/// Аргументы события навигации по слайдам
/// </summary>
public class SlideNavigationEventArgs : EventArgs
{
    public int PreviousIndex { get; }
    public int CurrentIndex { get; }
    public Slide? PreviousSlide { get; }
    public Slide? CurrentSlide { get; }

    public SlideNavigationEventArgs(int previousIndex, int currentIndex, Slide? previousSlide, Slide? currentSlide)
    {
        PreviousIndex = previousIndex;
        CurrentIndex = currentIndex;
        PreviousSlide = previousSlide;
        CurrentSlide = currentSlide;
    }
}
